using System;
namespace RalvoVia.ThinkGear.Algorithms
{
    public class TargetHeartRate
    {
        private int maxHeartRate;
        private double lowerBound;
        private double upperBound;
        private string restingState;

        /**
         * Constuctor
         * */
        public TargetHeartRate() { }

        /* This calculates the maximum heart rate and outputs a 
         * corresponding target heart rate zone based on input.
         * 
         * age: Age (in years) to use for age-based calculation of max heart rate
         * gender: "Male" or "Female", used for calculation of max heart rate
         * zone: Target heart zone to use for calculation of target heart rate
         */
        public int[] getTargetHeartRate(int age, string gender, string zone)
        {
            //Calculate the max heart rate
            if (string.Equals(gender, "Male"))
            {
                maxHeartRate = 220 - age;
            }
            else if (string.Equals(gender, "Female"))
            {
                maxHeartRate = 226 - age;
            }
            else {
                return new int[]{-1,-1};
            }

            //Switch statement to set upper and lower limits for target zone
            switch (zone)
            {
                case "Light Exercise":
                    lowerBound = 0.5 * maxHeartRate;
                    upperBound = 0.6 * maxHeartRate;
                    break;
                case "Weight Loss":
                    lowerBound = 0.6 * maxHeartRate;
                    upperBound = 0.7 * maxHeartRate;
                    break;
                case "Aerobic":
                    lowerBound = 0.7 * maxHeartRate;
                    upperBound = 0.8 * maxHeartRate;
                    break;
                case "Conditioning":
                    lowerBound = 0.8 * maxHeartRate;
                    upperBound = 0.9 * maxHeartRate;
                    break;
                case "Athletic":
                    lowerBound = 0.9 * maxHeartRate;
                    upperBound = 1.0 * maxHeartRate;
                    break;
                default:
                    lowerBound = -1;
                    upperBound = -1;
                    break;
            }

            return new int[] { (int)Math.Floor(lowerBound + 0.5), (int)Math.Floor(upperBound + 0.5) };
        }
    }
}

/*
 * Classifies a resting heart rate into one of seven labels (Athlete, Excelent, Good, Above
 * Average, Average, Below Average, Poor) from a fixed table keyed by age band and gender. The
 * bands are 18 to 25, 26 to 35, 36 to 45, 46 to 55, 56 to 65 and 66 or older, each with separate
 * Male and Female thresholds. Within a band the tests run from the lowest rate upward, the integer
 * ranges meet without gaps, and anything above the last range falls through to Poor. The label is
 * stored in the restingState field and returned, and each valid call overwrites it.
 */
using System;


namespace RalvoVia.ThinkGear.Algorithms
{
    public class HeartFitnessLevel
    {
        private int maxHeartRate;
        private double lowerBound;
        private double upperBound;
        private String restingState;

        public HeartFitnessLevel()
        {
        }

        /// <summary>
        /// Returns an empty string for ages under 18 or for any gender other than exactly Male or
        /// Female; otherwise returns the label for heartrate. Labels are returned exactly as
        /// written in the table, including Excelent, so callers comparing strings must match that
        /// spelling.
        /// </summary>
        public String getHeartFitnessLevel(int age, String gender, int heartrate)
        {
            // String.Equals with two strings compares ordinally, so male, MALE or a null gender
            // all give the empty string.
            if (!(String.Equals(gender, "Male") || String.Equals(gender, "Female")) || (age < 18))
            {
                return "";
            }
            // Ages 18 through 25. Because the guard above admits only Male and Female, every else
            // branch below on gender handles Female.
            if ((age >= 18) && (age <= 25))
            {
                // Male 18 to 25 upper bounds: 55 Athlete, 61 Excelent, 65 Good, 69 Above Average,
                // 73 Average, 81 Below Average; 82 or more is Poor. E.g. 64 bpm is Good.
                if (String.Equals(gender, "Male"))
                {
                    // There is no lower bound, so any rate at or below the first threshold,
                    // including zero or a negative value, is Athlete; the same holds in every
                    // table below.
                    if (heartrate <= 55)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 56) && (heartrate <= 61))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 62) && (heartrate <= 65))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 66) && (heartrate <= 69))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 70) && (heartrate <= 73))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 74) && (heartrate <= 81))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
                else
                {
                    // Female 18 to 25 upper bounds: 60, 65, 69, 73, 78 and 84 for the six labels
                    // from Athlete to Below Average; 85 or more is Poor. E.g. 64 bpm is Excelent.
                    if (heartrate <= 60)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 61) && (heartrate <= 65))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 66) && (heartrate <= 69))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 70) && (heartrate <= 73))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 74) && (heartrate <= 78))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 79) && (heartrate <= 84))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
            }
            else if ((age >= 26) && (age <= 35))
            {
                // Male 26 to 35 upper bounds: 54, 61, 65, 70, 74, 81; 82 or more is Poor. E.g. 70
                // bpm is Above Average here but Average in the 18 to 25 band.
                if (String.Equals(gender, "Male"))
                {
                    if (heartrate <= 54)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 55) && (heartrate <= 61))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 62) && (heartrate <= 65))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 66) && (heartrate <= 70))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 71) && (heartrate <= 74))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 75) && (heartrate <= 81))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
                else
                {
                    // Female 26 to 35 upper bounds: 59, 64, 68, 72, 76, 82; 83 or more is Poor.
                    // E.g. 60 bpm is Excelent, while 83 is Poor here but Below Average for ages 18
                    // to 25.
                    if (heartrate <= 59)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 60) && (heartrate <= 64))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 65) && (heartrate <= 68))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 69) && (heartrate <= 72))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 73) && (heartrate <= 76))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 77) && (heartrate <= 82))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
            }
            else if ((age >= 36) && (age <= 45))
            {
                // Male 36 to 45 upper bounds: 56, 62, 66, 70, 75, 82; 83 or more is Poor. E.g. 75
                // bpm is Average and 56 is still Athlete.
                if (String.Equals(gender, "Male"))
                {
                    if (heartrate <= 56)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 57) && (heartrate <= 62))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 63) && (heartrate <= 66))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 67) && (heartrate <= 70))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 71) && (heartrate <= 75))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 76) && (heartrate <= 82))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
                else
                {
                    // Female 36 to 45 upper bounds: 59, 64, 69, 73, 78, 84; 85 or more is Poor.
                    // E.g. 69 bpm is Good.
                    if (heartrate <= 59)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 60) && (heartrate <= 64))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 65) && (heartrate <= 69))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 70) && (heartrate <= 73))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 74) && (heartrate <= 78))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 79) && (heartrate <= 84))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
            }
            else if ((age >= 46) && (age <= 55))
            {
                // Male 46 to 55 upper bounds: 57, 63, 67, 71, 76, 83; 84 or more is Poor. E.g. 58
                // bpm is Excelent and 83 is Below Average.
                if (String.Equals(gender, "Male"))
                {
                    if (heartrate <= 57)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 58) && (heartrate <= 63))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 64) && (heartrate <= 67))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 68) && (heartrate <= 71))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 72) && (heartrate <= 76))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 77) && (heartrate <= 83))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
                else
                {
                    // Female 46 to 55 upper bounds: 60, 65, 69, 73, 77, 83; 84 or more is Poor.
                    // E.g. 78 bpm is Below Average here but Average for ages 36 to 45.
                    if (heartrate <= 60)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 61) && (heartrate <= 65))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 66) && (heartrate <= 69))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 70) && (heartrate <= 73))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 74) && (heartrate <= 77))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 78) && (heartrate <= 83))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
            }
            else if ((age >= 56) && (age <= 65))
            {
                // Male 56 to 65 upper bounds: 56, 61, 67, 71, 75, 81; 82 or more is Poor. E.g. 67
                // bpm is Good, where the 46 to 55 band also says Good.
                if (String.Equals(gender, "Male"))
                {
                    if (heartrate <= 56)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 57) && (heartrate <= 61))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 62) && (heartrate <= 67))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 68) && (heartrate <= 71))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 72) && (heartrate <= 75))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 76) && (heartrate <= 81))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
                else
                {
                    // Female 56 to 65 upper bounds: 59, 64, 68, 73, 77, 83; 84 or more is Poor.
                    // E.g. 73 bpm is Above Average.
                    if (heartrate <= 59)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 60) && (heartrate <= 64))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 65) && (heartrate <= 68))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 69) && (heartrate <= 73))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 74) && (heartrate <= 77))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 78) && (heartrate <= 83))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
            }
            else
            {
                // Reached for ages 66 and above. Male upper bounds: 55, 61, 65, 69, 73, 79; 80 or
                // more is Poor. E.g. 80 bpm is Poor here but Below Average in the 18 to 25 band.
                if (String.Equals(gender, "Male"))
                {
                    if (heartrate <= 55)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 56) && (heartrate <= 61))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 62) && (heartrate <= 65))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 66) && (heartrate <= 69))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 70) && (heartrate <= 73))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 74) && (heartrate <= 79))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
                else
                {
                    // Female 66 and over upper bounds: 59, 64, 68, 72, 76, 84; 85 or more is Poor.
                    // E.g. 77 bpm is Below Average.
                    if (heartrate <= 59)
                    {
                        restingState = "Athlete";
                    }
                    else if ((heartrate >= 60) && (heartrate <= 64))
                    {
                        restingState = "Excelent";
                    }
                    else if ((heartrate >= 65) && (heartrate <= 68))
                    {
                        restingState = "Good";
                    }
                    else if ((heartrate >= 69) && (heartrate <= 72))
                    {
                        restingState = "Above Average";
                    }
                    else if ((heartrate >= 73) && (heartrate <= 76))
                    {
                        restingState = "Average";
                    }
                    else if ((heartrate >= 77) && (heartrate <= 84))
                    {
                        restingState = "Below Average";
                    }
                    else
                    {
                        restingState = "Poor";
                    }
                }
            }
            // Every branch past the guard assigns restingState, so the label returned was set by
            // this call.
            return restingState;
        }
    }
}

/*
 * Tracks how fast a per-minute rate changes, fed one reading per call. Each reading with signal
 * code 200 is stamped with its seconds since start; once the newest stamp reaches
 * windowLengthInSeconds, the rate over the window is computed and compared with the previous
 * window's rate. The window then slides forward by updateTimeInSeconds: early samples are dropped,
 * the remaining stamps are shifted down and start advances. Any other signal code clears
 * everything, so the next result counts as a first measurement.
 */
using System;
using System.Collections.Generic;

namespace RalvoVia.ThinkGear.Algorithms
{
    public class HeartRateAcceleration
    {
        private List<int> heartRateBuffer = new List<int>();
        private List<double> heartRateTime = new List<double>();
        private DateTime start;
        private double averageHeartRate;
        private double acceleration;
        private int windowLengthInSeconds;
        private int updateTimeInSeconds;
        private int startHR;
        private int endHR;
        private int counter;
        private int temp;

        double[] negativeOne =   new double[] { -1, -1 };
        double[] zeros =   new double[] { 0, 0 };
        double[] result = new double[2];

        private int[] medianArray = new int[7];

        public HeartRateAcceleration()
        {
            windowLengthInSeconds = 30;
            updateTimeInSeconds = 10;
            start = System.DateTime.Now;
        }

        /// <summary>
        /// Accepts a window of 5 to 60 s and an update of 5 to 30 s that is shorter than the
        /// window; any other pair falls back to 30 and 10.
        /// </summary>
        public HeartRateAcceleration(int windowLength, int updateTime)
        {
            if (5 <= windowLength && windowLength <= 60 && 5 <= updateTime && updateTime <= 30 && updateTime < windowLength)
            {
                windowLengthInSeconds = windowLength;
                updateTimeInSeconds = updateTime;
            }
            else
            {
                windowLengthInSeconds = 30;
                updateTimeInSeconds = 10;
            }
            start = System.DateTime.Now;

        }

        public double[] getAcceleration(int heartRate, byte poorSignal)
        {
            if (200 == poorSignal)
            {
                heartRateBuffer.Add(heartRate);
                heartRateTime.Add(System.DateTime.Now.Subtract(start).TotalSeconds);

                // The rate is the number of gaps between stored readings over the time they span,
                // per minute, rounded to one decimal; the heartRate values themselves do not enter
                // it. E.g. 31 readings spanning 30 s give 30 / 30 * 60 = 60.0.
                if (heartRateTime[heartRateTime.Count - 1] >= windowLengthInSeconds)
                {
                    //Find heart rate average
                    averageHeartRate = ((heartRateBuffer.Count - 1) / (heartRateTime[heartRateTime.Count - 1] - heartRateTime[0]));
                    averageHeartRate = averageHeartRate * 60;
                    averageHeartRate = Math.Floor((averageHeartRate * 10) + .5) / 10;

                    // Change per update period scaled to per minute: a previous 60.0 and a new
                    // 66.0 with a 10 s update give 6 / 10 * 60 = 36.0.
                    acceleration = ((averageHeartRate - result[0]) / updateTimeInSeconds);
                    acceleration = acceleration * 60;

                    // result[0] is 0 before the first window and after a reset, so that window
                    // reports acceleration 0.
                    if (result[0] == 0)
                    {
                        acceleration = 0;  // this is our first acceleration measurement
                    }
                    
                    result[0] = averageHeartRate;
                    result[1] = Math.Floor((acceleration * 10) + .5) / 10; // 1 decimal place

                    //remove everything before the update time
                    counter = 0;
                    // Stops in range because the newest stamp is at least the window length, which
                    // is larger than the update time.
                    while (heartRateTime[counter] < updateTimeInSeconds)
                    {
                        counter++;
                    }

                    heartRateBuffer.RemoveRange(0, counter);//HR data so far
                    heartRateTime.RemoveRange(0, counter);//times so far

                    //reset times
                    for (int i = 0; i < heartRateTime.Count; i++)
                    {
                        heartRateTime[i] = heartRateTime[i] - updateTimeInSeconds;
                    }
                    //update what our new start time is
                    start = start.AddSeconds(updateTimeInSeconds);

                    // The same array instance is returned each time, so a later call overwrites
                    // the values a caller holds.
                    return result;
                }

                //mark invalid until we have enough data
                return negativeOne;
            }

            //invalid data, reset algorithm
            heartRateBuffer.Clear();
            heartRateTime.Clear();
            start = System.DateTime.Now;
            // A fresh copy of zeros, so the next window is treated as the first.
            result = (double[])zeros.Clone();
            return negativeOne;
        }
        
    }
}

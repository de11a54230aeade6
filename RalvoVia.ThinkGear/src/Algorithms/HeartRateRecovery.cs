/*
 * Measures how far a heart rate falls during a fixed period started by enableHeartRateRecovery.
 * Until 61 seconds have passed, each call adds the reading when the signal code is 200 and returns
 * -501, the same value given when recovery is not enabled. The first call after that computes the
 * drop once and disables recovery, so enableHeartRateRecovery must be called again for a new
 * measurement.
 */
using System;
using System.Collections.Generic;

namespace RalvoVia.ThinkGear.Algorithms
{
    public class HeartRateRecovery
    {
        private List<int> heartRateBuffer;
        private int recoveryTime = 61;
        private Boolean heartRateRecoveryEnabled;
        private DateTime start;
        private int maxHR;
        private int minHR;
        private int diff;

        public HeartRateRecovery()
        {
            heartRateBuffer = new List<int>();
        }

        public void enableHeartRateRecovery()
        {
            heartRateRecoveryEnabled = true;
            start = System.DateTime.Now;
        }

        public int getHeartRateRecovery(int heartRate, byte poorSignal)
        {
            if (heartRateRecoveryEnabled)
            {
                if (DateTime.Now.Subtract(start).TotalSeconds >= recoveryTime)
                {
                    // With fewer than 20 readings it returns 501 and stays enabled, and since
                    // readings are no longer added once time is up, later calls keep returning
                    // 501.
                    if (heartRateBuffer.Count < 20)
                    {
                        return 501;
                    }

                    //remove the first 5 heart rates
                    heartRateBuffer.RemoveRange(0, 5);

                    //find the max HR in the first 10
                    maxHR = heartRateBuffer[0];
                    // After the first 5 are dropped, the peak comes from the next 10 readings and
                    // the floor is the median of the last 5; with the minimum of 20 readings these
                    // two groups do not overlap.
                    for (int i = 0; i < 10; i++)
                    {
                        if (heartRateBuffer[i] > maxHR)
                        {
                            maxHR = heartRateBuffer[i];
                        }
                    }

                    //sort the final 5 and get the middle value - median
                    int[] minHRArray = new int[5];
                    Array.Copy(heartRateBuffer.ToArray(), heartRateBuffer.Count - 5, minHRArray, 0, 5);
                    Array.Sort(minHRArray);
                    minHR = minHRArray[2];

                    //clear buffer, diff could be negative
                    heartRateBuffer.Clear();
                    heartRateRecoveryEnabled = false;
                    // Positive when the rate fell, e.g. a peak of 150 and a median of 120 give 30;
                    // clamping to plus or minus 500 keeps it apart from the 501 codes.
                    diff = maxHR - minHR;
                    if (diff > 500) //boundry condition
                    {
                        return 500;
                    }
                    else if (diff < -500) //boundry condition
                    {
                        return -500;
                    }
                    return diff;
                }
                
                //append the current HR to list if valid
                if (poorSignal == 200)
                    heartRateBuffer.Add(heartRate);
                
                //mark invalid until result is ready
                return -501;
            }
            return -501;
        }
    }
}

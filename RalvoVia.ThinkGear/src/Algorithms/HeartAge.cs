/*
 * Turns a stream of RR intervals into a smoothed heart-age estimate and keeps a history of past
 * estimates per name in a text file under a RalvoVia folder in the user's Personal folder.
 * addInterval buffers intervals while the signal code is 200 and, once about 64 seconds of
 * intervals have built up, passes them to calculateHeartAge and clears the buffer; any other
 * signal code throws the buffer away. calculateHeartAge maps the standard deviation of the
 * intervals to an age, appends that age to the file and blends the average of the whole history
 * with the caller's age. resetHeartAge deletes a history and progressHeartAge reports how many
 * entries it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace RalvoVia.ThinkGear.Algorithms
{
    public class HeartAge
    {
        private int age;
        private string fileName;
        private string filePath;
        private string homeDirectory;
        private string line;
        private short[] heartAgeArray;
        private int lineCounter;
        private double average;
        private double sumsq;
        private double variance;
        private double SDActual;
        private double heartAgeUncorrected;
        private double averageHeartAge;
        private double ageDifference;
        private double modifier;
        private double finalHeartAge;
	    
        /// <summary>
        /// Intervals of the current collection run; cleared after each calculation and on any
        /// signal code other than 200.
        /// </summary>
        private List<int> RRBufferInMS;
        /// <summary>
        /// Milliseconds summed from the second buffered interval onward, compared with 64000.
        /// </summary>
        private int heartAgeTime;
        StreamWriter writeStream;

        public HeartAge()
        {
            RRBufferInMS = new List<int>();
            heartAgeTime = 0;
            homeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RalvoVia");
        }

         /// <summary>
         /// Returns -1 for an empty interval array. Otherwise it creates &lt;fileName&gt;.txt empty
         /// if missing, reads its lines as past ages before appending the new one, and rounds the
         /// result to one decimal.
         /// </summary>
         public double calculateHeartAge(int[] rrIntervalInMS, int age, String fileName)
        {
            if (rrIntervalInMS.Length == 0)
            {
                return -1;  //in case we can't get the right answer this should do it...
            }

            this.age = age;
            this.fileName = fileName + ".txt";

            this.homeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RalvoVia");

            filePath = Path.Combine(homeDirectory, this.fileName);

            if (!System.IO.File.Exists(filePath))
            {
                try
                {
                    // Determine whether the directory exists.
                    if (!Directory.Exists(homeDirectory))
                    {                        // Create the directory it does not exist.
                        Directory.CreateDirectory(homeDirectory);
                    }
                    // Opening in append mode and closing at once creates an empty file, so the
                    // read below finds zero past entries.
                    writeStream = new StreamWriter(filePath, true);
                    writeStream.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating folder: " + homeDirectory + " err msg: " +
                        ex.Message);
                }

            }

            // The array is sized by one full read and filled by a second; if a line fails
            // Convert.ToInt16, the rest of the array stays 0 and those zeros still count in the
            // average below.
            heartAgeArray = new short[System.IO.File.ReadAllLines(filePath).Length];
            lineCounter = 0;
            try
            {
                using (StreamReader sr = new StreamReader(filePath))
                {

                    while ((line = sr.ReadLine()) != null)
                    {

                        heartAgeArray[lineCounter] = System.Convert.ToInt16(line);
                        lineCounter++;
                    }
                }
            }
            catch (Exception e)
            {
                // Let the user know what went wrong.
                Console.WriteLine("The file could not be read: " + filePath + " err msg: " + e.Message);
            }

            average = 0;
            for (int i = 0; i < rrIntervalInMS.Length; i++)
            {
                average = average + rrIntervalInMS[i];
            }
            average = average / (double)rrIntervalInMS.Length;

            sumsq = 0;
            for (int i = 0; i < rrIntervalInMS.Length; i++)
            {
                sumsq = sumsq + (rrIntervalInMS[i] - average) * (rrIntervalInMS[i] - average);
            }

            // Sample variance, with divisor n - 1, of the interval lengths in milliseconds.
            variance = sumsq / (double)(rrIntervalInMS.Length - 1);

            SDActual = Math.Sqrt(variance);
            
            // E.g. an SD of 50 ms gives (85 - 50) / 0.57 = 61.4; an SD under about 28.57 would
            // give more than 99 and one over about 79.3 less than 10, so both are clamped.
            heartAgeUncorrected = (85 - SDActual) / (.57);
            
            if (heartAgeUncorrected > 99) { heartAgeUncorrected = 99; } //upper limit
            if (heartAgeUncorrected < 10) { heartAgeUncorrected = 10; } //lower limit
            
            writeStream = new StreamWriter(filePath, true);

            
            // The file stores the age truncated to an integer, while the average below uses the
            // unrounded value.
            writeStream.WriteLine((int)heartAgeUncorrected);

            writeStream.Close();

            averageHeartAge = 0;
            for (int i = 0; i < heartAgeArray.Length; i++)
            {
                 averageHeartAge = averageHeartAge + heartAgeArray[i];
            }
            averageHeartAge = averageHeartAge + heartAgeUncorrected;
            averageHeartAge = (averageHeartAge) / (double)(heartAgeArray.Length + 1);
            
            ageDifference = age - averageHeartAge;  //negative means younger, positive means older

            // Weight that divides the gap between the caller's age and the average: 7 with an
            // empty history, one less for each stored entry, and held at 1 once six or more exist,
            // where the result equals the average.
            modifier = 8 - (heartAgeArray.Length + 1);
            if (modifier < 1)
                modifier = 1;
            
            // E.g. age 40, empty history, SD 50: average 61.40, ageDifference -21.40, divided by 7
            // gives -3.06, so 40 + 3.06 = 43.06 rounds to 43.1.
            return (Math.Floor(((age - ageDifference / modifier) * 10) + .5) / 10);
        }

        /// <summary>
        /// After deletion the next calculateHeartAge starts from an empty file again, with the
        /// weight back at 7.
        /// </summary>
        public int resetHeartAge(String fileName)
         {
            this.fileName = fileName + ".txt";
            filePath = Path.Combine(this.homeDirectory, this.fileName);

            try
            {
                // Determine whether the file exists.
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
                else
                {
                    return -1;  //file doesn't exist
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not delete file: " + filePath + " err msg: " +
                    ex.Message);
                return -2; // couldnt delete file
            }

            return 1;  //success!
         }

         /// <summary>
         /// The line count is the number of stored results, which sets the weight used by the next
         /// calculateHeartAge; -1 when no file exists.
         /// </summary>
         public int progressHeartAge(String fileName)
         {
            this.fileName = fileName + ".txt";
            filePath = Path.Combine(this.homeDirectory, this.fileName);

            if (System.IO.File.Exists(filePath))
            {
                return System.IO.File.ReadAllLines(filePath).Length; // Working parameter
            }
            return -1;
         }

         /// <summary>
         /// A poorSignal of 200 is the only value that keeps collecting. The first interval adds no
         /// time, so with 1000 ms intervals the sum reaches 64000 on the 65th call, which returns
         /// the heart age; the other calls return -1.
         /// </summary>
         public double addInterval(int rrInterval, byte poorSignal, int age, String filename)
         {
            if (200 == poorSignal)
            {
                RRBufferInMS.Add(rrInterval);

                if (RRBufferInMS.Count > 1)
                {
                    heartAgeTime = heartAgeTime + RRBufferInMS[RRBufferInMS.Count - 1];
                }

                if (heartAgeTime >= 64000) // 64 seconds (in MS)  
                {
                    finalHeartAge = calculateHeartAge(RRBufferInMS.ToArray(), age, filename);
                    RRBufferInMS.Clear();
                    heartAgeTime = 0;
                    return finalHeartAge;
                }
            }
            else
            {
                RRBufferInMS.Clear();
                heartAgeTime = 0;
                finalHeartAge = 0;  // zero out final heart age so that J file will show the age calculation return was invalid
                return -1; // return a dummy value   
            }
            return -1; // return a dummy value
         }
    }
}

/*
 * Reads the stored heart-age history for a name, using the same <name>.txt file in the RalvoVia
 * folder under the Personal folder that HeartAge writes, and turns it into a risk level from 0 to
 * 3. Each stored age is mapped back to an SD value with the inverse of HeartAge's formula, the SD
 * values are averaged, and the mean falls into one of four bands.
 */
using System;
using System.IO;

namespace RalvoVia.ThinkGear.Algorithms
{
    public class HeartRiskAware
    {
        private string fileName;
        private string filePath;
        private string homeDirectory;
        private string line;
        private short[] heartAgeArray;
        private double[] SDArray;
        private int risk;
        private int lineCounter;
        private double meanSD;

        public HeartRiskAware()
        {
        }

        public double calculateHeartRiskAware(String fileName)
        {
            this.fileName = fileName + ".txt";
            homeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RalvoVia");
            filePath = Path.Combine(homeDirectory, this.fileName);

            // -1 covers a missing file, an empty file and, below, a read or parse failure, so
            // callers cannot tell these cases apart.
            if (!System.IO.File.Exists(filePath) || System.IO.File.ReadAllLines(filePath).Length == 0)
            {
                return -1;  //heartAgeFile doesn't exist, or it has no content
            }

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
                return -1;  //heartAgeFile could not be read, or has a line that is no heart age
            }

            SDArray = new double[heartAgeArray.Length];
            meanSD = 0;

            for (int i = 0; i < heartAgeArray.Length; i++)
            {
                // E.g. a stored 61 gives 85 - 34.77 = 50.23, and 99 gives 28.57.
                SDArray[i] = 85 - (.57 * heartAgeArray[i]);
                meanSD = meanSD + (SDArray[i] / heartAgeArray.Length);
            }

            // A mean SD of 30 or more is 0, 20 to under 30 is 1, 10 to under 20 is 2, and below 10
            // is 3. E.g. stored ages 61 and 99 average (50.23 + 28.57) / 2 = 39.4, which is risk
            // 0.
            if (meanSD >= 30)
            {
                risk = 0;
            }
            else if (meanSD >= 20)
            {
                risk = 1;
            }
            else if (meanSD >= 10.0)
            {
                risk = 2;
            }
            else
            {
                risk = 3;
            }

            return risk;
        }
    }
}

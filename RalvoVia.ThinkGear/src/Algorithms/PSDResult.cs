namespace RalvoVia.ThinkGear.Algorithms{
	/// <summary>
	/// Class to store results from power spectral density algorithms.
	/// Holds power and respective frequency vectors.
	/// </summary>
	public class PSDResult{
		protected double[] power;
		protected double[] frequency;

        /// <summary>
        /// PSDResult Constructor
        /// </summary>
        /// <param name="freq">freq data</param>
        /// <param name="pwr">power data</param>
		public PSDResult(double[] freq, double[] pwr){
			power = pwr;
			frequency = freq;
		}

        /// <summary>
        /// Gets power.
        /// </summary>
        /// <returns>power</returns>
		public double[] getPower() {
			return power;
		}

        /// <summary>
        /// Gets frequency.
        /// </summary>
        /// <returns>frequency</returns>
		public double[] getFrequency() {
			return frequency;
		}
	}
}

using System;

namespace RalvoVia.ThinkGear.Algorithms{
	/// <summary>
	/// This class implements Hanning window algorithm.
	/// </summary>
	public class HanningWindow{
		private double[] coeffs;
		private double[] postHanning;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="length">Length of the dat.</param>
		public HanningWindow(int length){
			coeffs = generateCoeffs(length);
		}
		
		/// <summary>
		/// Generates coefficients.
		/// </summary>
        /// <param name="length">Length of the dat.</param>
		/// <returns>calculated coefficients based on data length.</returns>
		public double[] generateCoeffs(int length){
			double[] coefficients = new double[length];
			
			for(int i = 0; i < length; i++){
				coefficients[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (length - 1));
			}
			
			return coefficients;
		}

        /// <summary>
        /// Apply hanning coefficients to input data.
        /// </summary>
        /// <param name="data">Input data.</param>
        /// <returns>ouput of the hanning window.</returns>
		public double[] applyCoeffs(double[] data){
			postHanning = new double[data.Length];
			
			for(int i = 0; i < data.Length; i++){
				postHanning[i] = data[i] * coeffs[i];
			}
			
			return postHanning;
		}
	}
}

using System;

namespace RalvoVia.ThinkGear.Algorithms{
	/// <summary>
	/// This class implements Hamming window algorithm.
	/// </summary>
	public class HammingWindow{
		private double[] coeffs;
		private double[] postHamming;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="length">Length of the dat.</param>
		public HammingWindow(int length){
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
				coefficients[i] = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (length - 1));
			}
			
			return coefficients;
		}

        /// <summary>
        /// Apply hamming coefficients to input data.
        /// </summary>
        /// <param name="data">Input data.</param>
        /// <returns>ouput of the hamming window.</returns>
		public double[] applyCoeffs(double[] data){
			postHamming = new double[data.Length];
			
			for(int i = 0; i < data.Length; i++){
				postHamming[i] = data[i] * coeffs[i];
			}
			
			return postHamming;
		}
		
	}
}

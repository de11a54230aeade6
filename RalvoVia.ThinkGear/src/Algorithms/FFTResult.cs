using System;

namespace RalvoVia.ThinkGear.Algorithms{
	/// <summary>
    /// Class holds results from DFT. It's primarily used as return from DFT algorithms.
    /// It also calculates the instances of power spectral densities.
	/// </summary>
	public class FFTResult{
		protected double[] real;
		protected double[] imaginary;
		protected double[] power;
		protected double[] power_p;
		
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="re">real part</param>
		/// <param name="im">imaginary part</param>
		public FFTResult(double[] re, double[] im){
			real = re;
			imaginary = im;
			power = calculatePower();
			power_p = calculatePower_p();
		}

		/// <summary>
		/// Getter for real part.
		/// </summary>
		/// <returns>real part.</returns>
		public double[] getReal() { return real; }
		
		/// <summary>
		/// Getter for imaginary part.
		/// </summary>
		/// <returns>imaginary part.</returns>
		public double[] getImaginary() { return imaginary; }

		/// <summary>
		/// Getter for power.
		/// </summary>
		/// <returns>power.</returns>
		public double[] getPower() { return power; }


		/// <summary>
		/// Getter for power_p.
		/// </summary>
		/// <returns>power_p.</returns>
		public double[] getPower_p() { return power_p; }

		/// <summary>
		/// Algorithm to calculate power.
		/// </summary>
		/// <returns>double array of power.</returns>
		private double[] calculatePower() {
			double[] pow = new double[real.Length];

			for(int i=0; i < pow.Length; i++){
				pow[i] = Math.Pow(Math.Pow(Math.Abs(real[i]), 2) + Math.Pow(Math.Abs(imaginary[i]), 2), 0.5);
			}

			return pow;
		}

        /// <summary>
        /// Algorithm to calculate power_p.
        /// </summary>
        /// <returns>double array of power_p.</returns>
		private double[] calculatePower_p() {
			double[] pow_p = new double[real.Length];

			for(int i=1; i < pow_p.Length/2; i++){
				pow_p[i] = (Math.Pow(Math.Abs(real[i]), 2) + Math.Pow(Math.Abs(imaginary[i]), 2))/(512);
			}

			return pow_p;
		}
	}
}

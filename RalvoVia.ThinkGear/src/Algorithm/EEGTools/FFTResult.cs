/*
 * Holds the real and imaginary parts of a transform and derives per-bin magnitudes at
 * construction, so imaginary must be at least as long as real when the constructor runs. The power
 * values are magnitudes, the square root of re² + im²; for example, 3 and 4 give 5. The PSD
 * squares them itself.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
	public class FFTResult
	{
		/// <summary>
		/// Stored value for the real component of the FFT result.
		/// </summary>
		protected double[] real;

		/// <summary>
		/// Stored value for the complex component of the FFT result.
		/// </summary>
		protected double[] imaginary;

		/// <summary>
		/// Stored value for calculating the power of the FFT output.
		/// </summary>
		protected double[] power;
		/// <summary>
		/// Holds the same magnitudes but only for bins 1 up to Length/2 - 1; bin 0 and the upper
		/// half stay zero.
		/// </summary>
		protected double[] powerhalf;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="re">The real component of the FFT result.</param>
		/// <param name="im">The complex component of the FFT result.</param>
		public FFTResult(double[] re, double[] im)
		{
			real = re;
			imaginary = im;
			power = calculatePower();
			powerhalf = calculatePowerhalf();
		}

		/// <summary>
		/// Allows the real component of the FFT result to be accessed.
		/// </summary>
		/// <returns>The real component of the FFT result.</returns>
		public double[] getReal()
		{
			return real;
		}

		/// <summary>
		/// Allows the complex component of the FFT result to be accessed.
		/// </summary>
		/// <returns>The complex component of the FFT result.</returns>
		public double[] getImaginary()
		{
			return imaginary;
		}

		/// <summary>
		/// Allows the power component of the FFT result to be accessed.
		/// </summary>
		/// <returns>The power component of the FFT result.</returns>
		public double[] getPower()
		{
			return power;
		}

		/// <summary>
		/// Provides the power spectrum
		/// </summary>
		public double[] getPower_p()
		{
			// Returns the same array as getPower, not a separate one-sided spectrum.
			return power;
		}

		/// <summary>
		/// Calculates the power of the FFT result using the real and complex 
		/// components.
		/// </summary>
		/// <returns>The power of the FFT result.</returns>
		private double[] calculatePower()
		{
			double[] power = new double[real.Length];
			for (int i = 0; i < power.Length; i++)
				power[i] = System.Math.Pow(System.Math.Pow(System.Math.Abs(real[i]), 2) + System.Math.Pow(System.Math.Abs(imaginary[i]), 2), 0.5);

			return power;
		}

		private double[] calculatePowerhalf()
		{
			double[] powerhalf = new double[real.Length];
			for (int i = 1; i < powerhalf.Length / 2; i++)
				powerhalf[i] = System.Math.Pow(System.Math.Pow(System.Math.Abs(real[i]), 2) + System.Math.Pow(System.Math.Abs(imaginary[i]), 2), 0.5);

			return powerhalf;
		}
	}
}

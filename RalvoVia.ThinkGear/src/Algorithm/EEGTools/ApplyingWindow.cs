/*
 * Multiplies a block of samples by Hann or Hamming window coefficients and caches the coefficients
 * of the window used last. The coefficient array is sized once in the constructor. Each window
 * method regenerates it only when the requested type differs from current_type, so alternating
 * calls recompute every time while repeated calls reuse it. Input blocks must not be longer than
 * the constructor length.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
	public class ApplyingWindow
	{
		private enum WindowType { HANNING, HAMMING, UNDEFINED }; 
		double[] coeffs;
		double[] postwindowed;
		int windowlength;
		WindowType current_type;

		public ApplyingWindow(int length)
		{
			coeffs = new double[length];
			current_type = WindowType.UNDEFINED;
			this.windowlength = length;
		}

		public double[] generateHanningCoeffs(int length)
		{
			for (int i = 0; i < length; i++)
				coeffs[i] = 0.5 - 0.5 * System.Math.Cos(2*System.Math.PI*i / (length-1));

			return coeffs;
		}

		public double[] generateHammingCoeffs(int length)
		{
			for (int i = 0; i < length; i++)
				coeffs[i] = 0.54 - 0.46 * System.Math.Cos(2*System.Math.PI*i / (length-1));
			return coeffs;
		}

		public double[] HammingWindow(double[] data)
		{
			// A new output array on each call leaves the caller's data untouched.
			postwindowed = new double[data.Length];
			switch (current_type)
			{
				case WindowType.HANNING: 
					coeffs = generateHammingCoeffs(this.windowlength);
					current_type = WindowType.HAMMING;
					for (int i = 0; i < data.Length; i++)
						postwindowed[i] = data[i] * coeffs[i];
					break;
				case WindowType.HAMMING:
					for (int i = 0; i < data.Length; i++)
						postwindowed[i] = data[i] * coeffs[i];
					break;
				default:
					coeffs = this.generateHammingCoeffs(this.windowlength);
					current_type = WindowType.HAMMING;
					for (int i = 0; i < data.Length; i++)
						postwindowed[i] = data[i] * coeffs[i];
					break;
			}

			return postwindowed;
		}

		public double[] HanningWindow(double[] data)
		{
			postwindowed = new double[data.Length];

			switch (current_type)
			{
				case WindowType.HAMMING: 
					coeffs = generateHanningCoeffs(this.windowlength);
					current_type = WindowType.HANNING;
					for (int i = 0; i < data.Length; i++)
						postwindowed[i] = data[i] * coeffs[i];
					break;
				case WindowType.HANNING:
					for (int i = 0; i < data.Length; i++)
						postwindowed[i] = data[i] * coeffs[i];
					break;
				default:
					coeffs = this.generateHanningCoeffs(this.windowlength);
					current_type = WindowType.HANNING;
					for (int i = 0; i < data.Length; i++)
						postwindowed[i] = data[i] * coeffs[i];
					break;
			}

			return postwindowed;

		}
	}
}

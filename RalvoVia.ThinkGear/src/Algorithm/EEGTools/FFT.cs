/*
 * Computes discrete Fourier transforms with an in-place iterative radix-2 algorithm. Inputs are
 * zero-padded or truncated into fftLength-sized arrays and permuted into bit-reversed order. Then
 * log2 stages of butterflies merge pairs of ever larger sub-transforms. calculateFFT takes real
 * samples and uses the negative exponent. calculateIFFT takes real and imaginary parts, uses the
 * positive exponent and divides by the length, so it recovers the input from a forward result.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
	/// <summary>
	/// This class provides the functionality of a Fast Fourier Transform.
	/// </summary>
	public class FFT
	{
		/// <summary>
		/// This method calculates the FFT of the input array provided. Each FFT
		/// result is an array of doubles that has been zero padded to the length 
		/// of the fftlength variable. The size, or length, of the returned arrays can
		/// be determined using the FFTResult.getReal().Length property.
		/// </summary>
		/// <param name="input1">Array of doubles to calculate the FFT of.</param>
		/// <param name="fftLength">Length of the FFT result that is returned.</param>
		/// <returns>The FFT result of the provided input array.</returns>
		public static FFTResult calculateFFT(double[] input1, int fftLength)
		{
			// Create space for both the real and complex components of the FFT result.
			double[] real = new double[fftLength];
			double[] imaginary = new double[fftLength];

			// Copy the input array to the already zero filled real 
			// foundation, the lesser of the fftLength or the array's
			// length is copied.
			System.Array.Copy(input1, 0, real, 0, System.Math.Min(input1.Length, fftLength));

			// Begin the FFT algorithm.
			int n, n1, n2, i, j, k, l, l1, l2;
			double t1, t2, u1, u2;

			// first calculate the exponent of the fftLength(the power we raise 2), which 
			// is the number of times it can be divided by 2 before reaching 1. 
			// Because this is the radix 2 algorithm, we require a FFT length that 
			// results in an integer exponent when fftLength is raised to the wrong
			// side of the - 2 ^ n, 2 = fftLength. n is the exponent we need to solve.
			n = (int)(System.Math.Log((double)fftLength) / System.Math.Log(2.0));

			// calculate n 
			n1 = 1;
			for (i = 0; i < n; i++)
				n1 *= 2;

			// do bit reversing
			n2 = n1 >> 1;
			// j holds the bit-reversed form of i, and swapping only when i < j exchanges each pair
			// once. With n1 8 the swaps are 1↔4 and 3↔6. The last index maps to itself, so the
			// loop stops before it.
			j = 0;
			for (i = 0; i < (n1 - 1); i++)
			{
				if (i < j)
				{
					t1 = real[i];
					t2 = imaginary[i];
					real[i] = real[j];
					imaginary[i] = imaginary[j];
					real[j] = t1;
					imaginary[j] = t2;
				}
				// Adds 1 to j in reversed bit order: it clears set bits from the top down, then
				// sets the first clear one.
				k = n2;
				while (k <= j)
				{
					j -= k;
					k >>= 1;
				}
				j += k;
			}

			// compute the FFT
			u1 = -1.0;
			u2 = 0.0;
			l2 = 1;
			for (l = 0; l < n; l++)
			{
				l1 = l2;
				l2 <<= 1;
				double x, y;
				double a = 1.0;
				double b = 0.0;
				for (j = 0; j < l1; j++)
				{
					// Combines element i with i + l1 in every block of size l2; (a, b) is the
					// twiddle for offset j within the block.
					for (i = j; i < n1; i += l2)
					{
						n2 = i + l1;
						t1 = a * real[n2] - b * imaginary[n2];
						t2 = a * imaginary[n2] + b * real[n2];
						// The partner element must be written from the old real[i] before real[i]
						// is updated.
						real[n2] = real[i] - t1;
						imaginary[n2] = imaginary[i] - t2;
						real[i] += t1;
						imaginary[i] += t2;
					}
					x = a * u1 - b * u2;
					y = a * u2 + b * u1;
					a = x;
					b = y;
				}
				// The half-angle formulas halve the step for the next stage, giving -i and then
				// (√½, -√½). u2 is computed from the old u1, so these lines must stay in this
				// order.
				u2 = System.Math.Sqrt((1.0 - u1) / 2.0);
				u2 = -u2;
				u1 = System.Math.Sqrt((1.0 + u1) / 2.0);
			}

			return new FFTResult(real, imaginary);
		}

		/// <summary>
		/// This method calculates the Inverse Fast Fourier Transform of the 
		/// input arrays provided. Each FFT
		/// result is an array of doubles that has been zero padded to the length 
		/// of the fftlength variable. The size, or length, of the returned arrays can
		/// be determined using the FFTResult.getReal().Length property.
		/// </summary>
		/// <param name="input1">Array of doubles to calculate the IFFT of.</param>
		/// <param name="input2">Array of doubles to calculate the IFFT of.</param>
		/// <param name="fftLength">Length of the FFT result that is returned.</param>
		public static FFTResult calculateIFFT(double[] input1, double[] input2, int fftLength)
		{
			// Create space for both the real and complex components of the FFT result.
			double[] real = new double[fftLength];
			double[] imaginary = new double[fftLength];

			// Copy the two input arrays to the already zero filled real and 
			// complex foundations, the lesser of the fftLength or the array's
			// length is copied.
			System.Array.Copy(input1, 0, real, 0, System.Math.Min(input1.Length, fftLength));
			// Unlike calculateFFT, the imaginary parts come from input2.
			System.Array.Copy(input2, 0, imaginary, 0, System.Math.Min(input2.Length, fftLength));

			// Begin the FFT algorithm.
			int n, n1, n2, i, j, k, l, l1, l2;
			double t1, t2, u1, u2;

			// first calculate the exponent of the fftLength(the power we raise 2), which 
			// is the number of times it can be divided by 2 before reaching 1. 
			// Because this is the radix 2 algorithm, we require a FFT length that 
			// results in an integer exponent when fftLength is raised to the wrong
			// side of the - 2 ^ n, 2 = fftLength. n is the exponent we need to solve.
			n = (int)(System.Math.Log((double)real.Length) / System.Math.Log(2.0));

			// calculate n 
			n1 = 1;
			for (i = 0; i < n; i++)
				n1 *= 2;

			// do bit reversing
			n2 = n1 >> 1;
			j = 0;
			for (i = 0; i < (n1 - 1); i++)
			{
				if (i < j)
				{
					t1 = real[i];
					t2 = imaginary[i];
					real[i] = real[j];
					imaginary[i] = imaginary[j];
					real[j] = t1;
					imaginary[j] = t2;
				}
				k = n2;
				while (k <= j)
				{
					j -= k;
					k >>= 1;
				}
				j += k;
			}

			// compute the FFT
			u1 = -1.0;
			u2 = 0.0;
			l2 = 1;
			for (l = 0; l < n; l++)
			{
				l1 = l2;
				l2 <<= 1;
				double x, y;
				double a = 1.0;
				double b = 0.0;
				for (j = 0; j < l1; j++)
				{
					for (i = j; i < n1; i += l2)
					{
						n2 = i + l1;
						t1 = a * real[n2] - b * imaginary[n2];
						t2 = a * imaginary[n2] + b * real[n2];
						real[n2] = real[i] - t1;
						imaginary[n2] = imaginary[i] - t2;
						real[i] += t1;
						imaginary[i] += t2;
					}
					x = a * u1 - b * u2;
					y = a * u2 + b * u1;
					a = x;
					b = y;
				}
				u2 = System.Math.Sqrt((1.0 - u1) / 2.0);
				// The sine keeps its positive sign here, which gives the conjugate rotations of
				// the inverse transform.
				u1 = System.Math.Sqrt((1.0 + u1) / 2.0);
			}

			// normalize
			for (i = 0; i < n1; i++)
			{
				// Dividing by n1 undoes the length factor of the forward transform.
				real[i] /= n1;
				imaginary[i] /= n1;
			}
			
			return new FFTResult(real, imaginary);
		}
	}
}

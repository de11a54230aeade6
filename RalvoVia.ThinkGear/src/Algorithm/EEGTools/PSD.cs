/*
 * Estimates a one-sided power spectral density by Welch's method. The data is cut into
 * Hamming-windowed segments of windowLength samples that overlap by half. Each segment is
 * transformed at fftLength points, and the squared magnitudes are summed and scaled. Intermediate
 * results and loop counters are instance fields, so one instance should not run two estimates at
 * once.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
	public class PSD
	{
		private double overlap_percent = 0.5;
		FFTResult fftResult;
		ApplyingWindow hammingWindow;
		int m, l, k;
		System.Double[] w;
		System.Double[] welchData;
		System.Double[] tempWelch;
		System.Double[] FFTresult_pow;
		double win_sumsq;
		double scale;
		double[] frequencyIndex;
		int fs, nfft;
		int i, j;

		public PSD(int windowLength, int fftLength, int samplingRate)
		{
			fs = samplingRate;  //in Hertz
			l = windowLength;
			nfft = fftLength;

			tempWelch = new double[l];
			hammingWindow = new ApplyingWindow(l);
			w = hammingWindow.generateHammingCoeffs(l);
			win_sumsq = calculateWin_sumsq(w);
			frequencyIndex = new double[nfft / 2 + 1];

			for (i = 0; i <= nfft / 2; i++)
			{
				// Bin i sits at i·fs/nfft Hz; for example, fs 512 and nfft 1024 give 0.5 Hz steps.
				frequencyIndex[i] = (double)samplingRate / ((double)nfft) * i;
			}
		}

		public PSDResult pWelch(double[] data)
		{
			m = data.Length;
			if (l > m)
			{
				double[] dummyFreq = new double[1] { -1 };
				double[] dummyData = new double[1] { -1 };
				return new PSDResult(dummyFreq, dummyData);
			}
			// Counts segments with half overlap: m 512 and l 256 give (512-128)/128 = 3 segments,
			// starting at 0, 128 and 256.
			k = (m - (int)((double)l * this.overlap_percent)) / (l - (int)((double)l * this.overlap_percent));

			welchData = new double[nfft / 2 + 1];
			for (i = 0; i < k; i++)
			{
				System.Array.Copy(data, (l / 2) * i, tempWelch, 0, l);
				tempWelch = hammingWindow.HammingWindow(tempWelch);

				fftResult = FFT.calculateFFT(tempWelch, nfft);

				FFTresult_pow = fftResult.getPower();

				for (j = 0; j < (nfft / 2 + 1); j++)
				{
					welchData[j] = welchData[j] + System.Math.Pow(FFTresult_pow[j], 2.0);
				}
			}

			//*2 to account for the 1-sided part
			for (i = 1; i < welchData.Length - 1; i++)
				welchData[i] *= 2;

			// Divides by the segment count, the sampling rate and the window's summed squares.
			scale = ((double)k * (double)fs * win_sumsq);

			for (i = 0; i < welchData.Length; i++)
				welchData[i] = welchData[i] / scale;

			return new PSDResult(frequencyIndex, welchData);
		}

		private double calculateWin_sumsq(double[] w)
		{
			double sum = 0;

			for (i = 0; i < l; i++)
			{
				sum += System.Math.Pow(w[i], 2);
			}

			return sum;
		}
    }
}

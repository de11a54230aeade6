using System;

namespace RalvoVia.ThinkGear.Algorithms{
	/// <summary>
	/// This class is an implementation of PSD algorithm. This class makes use of Hamming window and FFT.
	/// </summary>
	public class PSD{
		private FFT fft;
		private FFTResult fftResult;
		private HammingWindow hammingWindow;

		private int m; // data.length

		private int l; // refer to variable length
		private int k;
		
		private double[] w;
		private double[] welchData;
		private double[] tempWelch;

		private double[] FFTresult_pow;

		private double[] empty;

		private double win_sumsq;
		private double overlap = 0.5;
		private double scale;

		private double[] frequencyIndex;

		private int fs;
		private int nfft;

		private int i;
		private int j;

		/// <summary>
		/// Constructor method.
		/// </summary>
		/// <param name="windowLength">length of the data segment.</param>
		/// <param name="fftLength">length of the fft.</param>
		/// <param name="samplingRate">sampling frequency of input data.</param>
		public PSD(int windowLength, int fftLength, int samplingRate){
			fs = samplingRate;
			l = windowLength;
			nfft = fftLength;

			tempWelch = new double[l];

			empty = new double[nfft/2 + 1];

			hammingWindow = new HammingWindow(l);
			w = hammingWindow.generateCoeffs(l);

			win_sumsq = calculateWin_sumsq(w);

			frequencyIndex = new double[nfft/2 + 1];
			for(i = 0; i <= nfft/2; i++){
				frequencyIndex[i] = ((double)samplingRate / nfft) * i;
			}

			fft = new FFT();
		}

		/// <summary>
		/// Algorithm to calculate power spectral density.
		/// </summary>
		/// <param name="data">input data. (Time domain samples of signal.)</param>
		/// <returns>a PSDResult object.</returns>
		public PSDResult pWelch(double[] data){
			m = data.Length;

			if(l > m){ // if window length is greater than length of data
				double[] frequency = {-1};
				return new PSDResult(frequency, new double[] {-1}); // return error value
			}
			
			// Calculate number of segments.
			k = (m - (int)(l * overlap)) / (l - (int)(l * overlap));

			welchData = new double[nfft/2 + 1];

			for(i = 0; i < k; i++){
				Array.Copy(data, (l/2)*i, tempWelch, 0, l);

				tempWelch = hammingWindow.applyCoeffs(tempWelch);
				fftResult = fft.calculateFFT(tempWelch, empty, 1, nfft);
				FFTresult_pow = fftResult.getPower();

				for(j = 0; j < nfft/2 + 1; j++){
					welchData[j] = welchData[j] + Math.Pow(FFTresult_pow[j], 2);
				}
			}

			for(i = 1; i < welchData.Length - 1; i++){
				welchData[i] *= 2;
			}

			scale = k * fs * win_sumsq;

			for(i = 0; i < welchData.Length; i++){
				welchData[i] = welchData[i] / scale;
			}

			return new PSDResult(frequencyIndex, welchData);
		}

		/// <summary>
		/// Calculates the sum of the squared window coefficients.
		/// </summary>
		/// <param name="w">window data</param>
		/// <returns>sum of the squared window coefficients.</returns>
		private double calculateWin_sumsq(double[] w) {
			double sum = 0;
			for(i = 0; i < l; i++){
				sum += Math.Pow(w[i], 2);
			}

			return sum;
		}
	}
}

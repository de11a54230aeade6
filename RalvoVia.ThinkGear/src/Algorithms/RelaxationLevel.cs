using System;
using System.Collections.Generic;

namespace RalvoVia.ThinkGear.Algorithms {
	/// <summary>
	/// This class implements Relaxation Level Algorithm.
	/// </summary>
	public class RelaxationLevel{
		
		/**
		* <summary>
		* Sampling frequency.
		* </summary>
		*/
		private int samplingFrequency = 2;
		
		/**
		* <summary>
		* NumSamples denotes the number of samples for a fixed energy window.
		* </summary>
		*/
		private int numSamples = 128;
		
		/**
		* <summary>
		* Timestamps of old RR intervals that will be used to resample RR intervals.
		* </summary>
		*/
		private int[] t;
		
		/**
		* <summary>
		* Timestamps of the resampled data.
		* </summary>
		*/
		private int[] reSampledTime;
		
		/**
		* <summary>
		* Resampled RR interval data.
		* </summary>
		*/
		private int[] reSampledData;
		
		/**
		* <summary>
		* HanningWindow object used to smooth data.
		* </summary>
		*/
		private HanningWindow hanningWindow;
		
		/**
		* <summary>
		* FFT object used to perform FFT on data.
		* </summary>
		*/
		private FFT fft;

		/**
		* <summary>
		* Result of the last FFT.
		* </summary>
		*/
		private FFTResult fftResult;
		
		/**
		* <summary>
		* Current time.
		* </summary>
		*/
		private DateTime startTime;
		
		/**
		* <summary>
		* Data used as input to Hanning window.
		* </summary>
		*/
		private double[] fftInput;
		
		/**
		* <summary>
		* Output of fft.
		* </summary>
		*/
		private double[] real;
		private double[] imag;
		
		/**
		* <summary>
		* Power spectral density data.
		* </summary>
		*/
		private double[] psd;
		
		/**
		* <summary>
		* Array that holds 0's.
		* </summary>
		*/
		private double[] zeros;
		
		/**
		* <summary>
		* Sum of reSampledData array
		* </summary>
		*/
		private int sum;
		
		/**
		* <summary>
		* Average of reSampledData.
		* </summary>
		*/
		private int average;
		
		/**
		* <summary>
		* Index of a frequency in the FFT output.
		* </summary>
		*/
		private double fIndex;
		
		/**
		* <summary>
		* Power between 0.15 and 0.4 Hz.
		* </summary>
		*/
		private double highBand;
		
		/**
		* <summary>
		* Power between 0.04 and 0.15 Hz.
		* </summary>
		*/
		private double lowBand;
		
		/**
		* <summary>
		* Lowband/HighBand ratio.
		* </summary>
		*/
		private double energyIndex;
		
		/**
		* <summary>
		* Relaxation level.
		* </summary>
		*/
		private double energyLevel;
		
		/**
		* <summary>
		* RR interval buffer.
		* </summary>
		*/
		private List<int> RRBufferInMS;

		/**
		* <summary>
		* Relaxation level calculation period counter.
		* </summary>
		*/
		private int energyTime;
		
		/**
		* <summary>
		* Relaxation level.
		* </summary>
		*/
		private int energy;
		
		/**
		* <summary>
		* Constructor.
		* </summary>
		*/
		public RelaxationLevel(){
			reSampledTime = new int[numSamples];
			reSampledData = new int[numSamples];
			
			fftInput = new double[numSamples];
			psd = new double[numSamples];
			zeros = new double[numSamples];
			
			fft = new FFT();
			hanningWindow = new HanningWindow(numSamples);
			
			RRBufferInMS = new List<int>();
		}

		/**
		* <summary>
		* Calculates the MWL (RelaxationLevel) every 64s interval over a session length. 
		* </summary>
		* <param name="rrIntervalInMS"> rrIntervalsInMS.</param>
		* <param name="length"> length of the rrIntervalInMS.</param>
		* <returns>relaxation level.</returns>
		*/

		public int calculateEnergyLevel(int[] rrIntervalInMS, int length){
			
			t = new int[length];
			t[0] = 0;
			
			for(int i = 1; i < length; i++){
				t[i] = t[i-1] + rrIntervalInMS[i];
			}
			if(t[length-1] < 63500){
				Console.WriteLine("Need 64 seconds of data. Total ms = " + t[length-1]);
				return -1;
			}
			
			for(int j = 0; j < numSamples; j++){
				reSampledTime[j] = 1000 * j / samplingFrequency;
			}
			
			int index = 1;
			
			reSampledData[0] = rrIntervalInMS[0];
			sum = reSampledData[0];
			
			for(int k = 1; k < numSamples; k++){
				while(t[index] <= reSampledTime[k]){
					index++;
				}
				
				reSampledData[k] = (int)(rrIntervalInMS[index-1] + (double)((rrIntervalInMS[index] - rrIntervalInMS[index-1]) * (reSampledTime[k] - t[index-1])) / rrIntervalInMS[index]);
				
				sum += reSampledData[k];
			}
			
			average = sum / numSamples;
			
			for(int l = 0; l < numSamples; l++){
				fftInput[l] = reSampledData[l] - average;
			}
			fftInput = hanningWindow.applyCoeffs(fftInput);
			
			fftResult = fft.calculateFFT(fftInput, zeros, 1, numSamples);
			
			real = fftResult.getReal();
			imag = fftResult.getImaginary();
			
			for(int i=0; i < numSamples; i++){
				psd[i] = 2*(Math.Pow(real[i],2) + Math.Pow(imag[i],2));
			}
			
			highBand = 0;
			lowBand = 0;
			
			for(int i = 0; i < numSamples; i++){
	            fIndex = ((double)samplingFrequency / numSamples) * i;
	            if((fIndex >= 0.15) && (fIndex <= 0.4)){
					highBand += psd[i];
	            }
	            if((fIndex >= 0.04) && (fIndex <= 0.15)){
					lowBand += psd[i];
	            }
			}
			energyIndex = Math.Min(10, lowBand/highBand);
			energyLevel = 100 - 10*energyIndex;
			energyLevel = Math.Floor(energyLevel+0.5);
			if(energyLevel == 0 || Double.IsNaN(energyLevel)){	//NaN: no power in either band
				energyLevel = 1;
			}
			
			return (int)energyLevel;
		}
		
		///<summary>
		/// This is a method that should be called when an RR Interval and a Poor signal byte are ready.  After 64s of good RR data
		/// this method will return a Relaxation value from 1-100.  If the signal quality is not good, or the 64s interval has not elapsed
		/// yet, this method will return a -1, signifying that no relaxation has been calculated.
		/// </summary>
		/// <param name="rrInterval">RR interval in milliseconds.</param>
		/// <param name="poorSignal">Poor signal value.</param>
		/// <returns>Relaxation value 1-100.</returns>
		public int addInterval(int rrInterval, byte poorSignal){
			
			if(poorSignal == 200){
				if(energy < 1){
					if((rrInterval > 292) && (rrInterval < 1562)){
						RRBufferInMS.Add(rrInterval);
						
						if(RRBufferInMS.Count > 1){	
							energyTime += RRBufferInMS[RRBufferInMS.Count - 1];
						}
						if(energyTime >= 64000){
							
							energy = calculateEnergyLevel(RRBufferInMS.ToArray(), RRBufferInMS.Count);
							if(energy == 0){
								energy = 1;
							}
							RRBufferInMS.Clear();
							energyTime = 0;
							
							return energy;
						}else{
							return -1;
						}
					}else{
						return -1;
					}
				}else{
					return -1;
				}
			}else{
				RRBufferInMS.Clear();
				energyTime = 0;
				energy = 0;
				return -1;
			}
		}
	}
}

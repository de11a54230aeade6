/*
 * Flags mechanical noise in a stream of ECG samples, one sample per call. Samples shift through a
 * 512-sample buffer, and after every 512 good samples the buffer is zero-meaned. Three values are
 * then taken from it: an entropy over its positive samples, its variance and its sum of squares.
 * The flag becomes 100 when all three pass their limits and 0 otherwise. Between evaluations each
 * call returns the last flag, and a poor-signal sample sets the flag to 0 and restarts the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalvoVia.ThinkGear.Algorithms
{
	/**
	 * @class	ECGmechanicalNoiseDetect
	 * @brief	detect mechanical noises from ECG by using epochwise diffusion entropy
	 */
		
	public class ECGmechanicalNoiseDetect
	{
		private const int windowSize = 512;
		private const byte POORSIGNAL_THRESHOLD = 200;
		private double[] y = new double[ECGmechanicalNoiseDetect.windowSize];
		private double[] x = new double[ECGmechanicalNoiseDetect.windowSize];
		private short mechanicalNoise;
		
		/// <summary>
		/// Counts samples since the last evaluation and is reset after each one, so windows do not
		/// overlap and 512 new samples fill the buffer before the next decision.
		/// </summary>
		private int counter = 0;
		
		public short detectMechanicalNoise (short ecgValue, byte poorSignal)
		{
			// Only poorSignal values from 200 to 255 count as good here; any lower value takes the
			// reset branch below.
			if(poorSignal >= POORSIGNAL_THRESHOLD)//if good signal quality
			{
				for(int i=0; i < windowSize-1; i++)
				{
					y[i]= y[i+1];
				}
				y[windowSize-1] = ecgValue;
				counter++;
				
				if(counter == windowSize)//update after each window
				{
					x = zeroMean(y);
					List<double> squaredValue = new List<double>();						
					double entropyValue = 0;
					
					// Only samples above the window mean enter the entropy, and each adds
					// -h²·ln(h²) to it, so h = 2 contributes about -5.55.
					foreach (double h in x)
					{  
						if(h > 0)	{ squaredValue.Add(h * h) ;     }
					}
					
					double[] entropyArray = multiply(squaredValue.ToArray(), log(squaredValue.ToArray()));
					entropyValue= -1 * sum(entropyArray);
					
					double varianceOfx = Variance(x);
					
					double[] xSquare = multiply(x, x);
					double sumOfxSquare= sum(xSquare);
					if(entropyValue > (-100000000000) && varianceOfx < 10000000 && sumOfxSquare < 10000000000)
					{				
						for(int i=0; i < windowSize; i++)					{	mechanicalNoise = 100;					}
					}
					else
					{					
						for(int i=0; i < windowSize; i++)					{	mechanicalNoise = 0;					}
					}
						counter = 0; 				
				}
			}
			else
			{
				// The buffer itself is kept, but because counter restarts at 0, every old sample
				// has been shifted out by the time the next evaluation runs.
				counter = 0;
				mechanicalNoise = 0;
			}
			return mechanicalNoise;
		}
		
		/// <summary>
		/// Subtracts the window mean from every sample, so [1,2,3] becomes [-1,0,1].
		/// </summary>
		private double[] zeroMean(double[] array)
		{
			double[] output = new double[array.Length];
			double sumValue = 0; 
		
			for (int i=0; i < array.Length; i++)
			{
				sumValue = sumValue + array[i];
			}
			for(int i=0; i < array.Length; i++)
			{
				output[i] = array [i] - sumValue/array.Length;
			}
			return output;
		}
		
		//output of arrays multiplication
		private double[] multiply(double[] array1, double[] array2)
		{
			double[] output = new double[(array1.Length)];
			for (int i=0; i < array1.Length; i++)
			{
				output[i] = array1[i] * array2[i];
			}
			return output;
		}
		
		//log all elements of input array
		private double[] log(double[] array)
		{
			double[] output = new double[(array.Length)];
			for (int i = 0; i < array.Length; i++)
			{
				output[i] = Math.Log(array[i]);
			}
			return output;	
		}
		
		//sum all elements of input array
		private double sum(double[] array)
		{
			double sumValue = 0; 
		
			for (int i=0; i < array.Length; i++)
			{
				sumValue = sumValue + array[i];
			}
			return sumValue;
		}

		// variance of input data
		private double Variance(double[] data)
		{
			int i;
			double variance = 0;
			double[] cpy = new double[data.Length];
		
			double mean = ArithmeticMean(data);

			for (i = 0; i < data.Length; i++)
			{
				cpy[i] = Math.Pow(data[i] - mean, 2);
			}
		
			// This is the mean of the squared deviations, so it is the population variance
			// (divided by n, not n-1).
			variance = ArithmeticMean(cpy);

			return variance;
		}
		
		// arithmetic mean of input data
		private double ArithmeticMean(double[] data)
		{
			int i;
			double sum = 0;
			double mean = 0;
		
			for (i = 0; i < data.Length; i++)
			{
				sum += data[i];
			}
			mean = sum / data.Length;

			return mean;
		}
	}
}

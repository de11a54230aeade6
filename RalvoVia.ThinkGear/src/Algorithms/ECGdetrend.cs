using System;
using System.Collections.Generic;
using System.Linq;

namespace RalvoVia.ThinkGear.Algorithms
{
/**
	 * @class	ECGdetrend
	 * @brief	Adapted from ECG detrending function proposed by Z.Bai
	 * 
	 * @detail	A segment containing 500ms of the signal (window width), is selected
	*          	from the signal. The mean gradient is defined which divides the y-axis
	*          	into M sections of equal width. For each segment, we then select only
	*          	the data points with gradient falling in the section with the maximum
	*          	number of points. A line is then fitted and subtracted from the data
	*          	segment. Window is then moved by 200 sample next segment of the signal
	*          	is selected for processing. Adjacent windows have a 300ms overlap.
	 */

	
	public class ECGdetrend
	{
		private const int windowSize = 300;
		private const int windowMoveSize = 100;
		private const int M = 6;
		private const byte POORSIGNAL_THRESHOLD = 200;
		
		private List<double> x = new List<double>();
		private double[] y = new double[ECGdetrend.windowSize];
		private List<double> filteredECG = new List<double>();
		private double[] pm = new double[2];//polynomial coefficient
		private double[] pm_mean = new double[2];
		
		private bool is1stWindow;
		private int counter;
		
		//% % remove ECG trend signal
		public List<double> removeECGTrend(short ecgValue, byte poorSignal) 
		{
			if(poorSignal >= POORSIGNAL_THRESHOLD)//if good signal quality
			{
				for(int i=0; i < windowSize-1; i++)
				{
					y[i]= y[i+1];
				}
				y[windowSize-1] = ecgValue;
				
				counter++;
				x.Add(counter);
				if(counter == windowSize)//update after each window
				{
					pm = ECGlinearFit(y, M);
					
					// pm_mean is 0 until the first window, but a fitted coefficient can be 0 as well:
					// only the first window holds a whole window of new samples in x
					foreach (double j in pm_mean)
					{						
						if(j == 0 && x.Count == windowSize)	{	is1stWindow = true;	}
					}
					
					//for the fisrt window
					if(is1stWindow)
					{
						pm_mean = pm;
						double filteredECGvalue;
						//subtract fitted line from original data
						
						for (int i=0; i < y.Length; i++)
						{
							filteredECGvalue = y[i] - (pm[0] + pm[1] * x[i]);
							filteredECG.Add(filteredECGvalue);							
						}
						x.Clear();
						is1stWindow = false;
					}
					else //for subsiquent windows
					{
						pm_mean = mean_pm(pm_mean, pm);
						double filteredECGvalue;
						//subtract fitted line from original data
						for (int i=windowSize-windowMoveSize; i < y.Length; i++)					
						{
							filteredECGvalue = y[i] - (pm[0] + pm[1] * x[i-(windowSize-windowMoveSize)]);
							filteredECG.Add(filteredECGvalue);						
						}
					}
					
					counter = windowSize-windowMoveSize; 
					x.Clear();									
				}
				else
				{
					filteredECG.Clear();
				}
			}
			else
			{
				x.Clear();
				counter = 0;
				pm_mean = new double[2];
				filteredECG.Clear();
			}
			return filteredECG;
		}
		
		//% fit a line
		private double[] ECGlinearFit(double[] y, int M)
		{ 
			double[] diffData = new double[y.Length - 1];			
			diffData[0] = y[1] - y[0];
			
			double maxYaxis = diffData[0];
			double minYaxis = diffData[0];
			
			//get the maximum and minimum amplitudes
			for(int i = 1; i <= (diffData.Length-1); i++)
			{
				diffData[i] = y[i + 1] - y[i];
				if(diffData[i] >= maxYaxis)
					maxYaxis  =  diffData[i];
				if(diffData[i] <= minYaxis)
					minYaxis  =  diffData[i];
				
			}
			
			double fn = Math.Floor((maxYaxis -  minYaxis)/M);
			int sectNum = Math.Max((int) fn, 1);
			int[] counter = new int[(int)(maxYaxis - minYaxis) / sectNum + 2];
			double[] thetaIndex = new double[diffData.Length];
			
			int j, b;
			for (j = 1; (minYaxis+(j-1)*sectNum) <= maxYaxis; j++)//count the number of points in each section
			{
				for (b = 0; b <= (diffData.Length -1); b++)
				{
					if((diffData[b] <= (minYaxis + j*sectNum - 1)) && (diffData[b] >= (minYaxis + (j-1)*sectNum)))
					{
						counter[j]++;
						thetaIndex[b] = j;
					}
				}	
			}
			
			int arrayMax = counter[0];
			int indexMax = 0;
			for (int k = 1; k < counter.Length; k++)//get index of the maximum one
			{
				if (counter[k] >= arrayMax)
				{
					arrayMax = counter[k];
					indexMax = k;
				}
			}
			
			List<double> x1Array = new List<double>();
			List<double> x2Array = new List<double>();
			
			for (int i = 0; i <= (diffData.Length - 1); i++)
			{
				if (thetaIndex[i] == indexMax)
				{
					x1Array.Add(y[i]);
					x2Array.Add(i + 1);	//one-based window positions, as x holds them
				}	
			}	
			double[] x1 = x1Array.ToArray();
			double[] x2 = x2Array.ToArray();
			pm = new double[2];
			pm[0]		= (sum(x1)*sum(square(x2)) - sum(x2)*sum(multiply(x2,x1))) / 
								(x1.Length*sum(square(x2))-Math.Pow(sum(x2),2));
			pm[1]		=  (x1.Length *sum(multiply(x2, x1)) - sum(x2)*sum(x1))/
								(x1.Length*sum(square(x2))-Math.Pow(sum(x2),2));		
			return pm;
		}	
		
		//sum all elements of input array
		private double sum(double[]array)
		{
			double sumValue = 0; 
			for (int i=0; i < array.Length; i++)
			{
				sumValue = sumValue + array[i];
			}
			return sumValue;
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
		
		//square all elements of input array
		private double[] square(double[] array)
		{
			double[] output = new double[(array.Length)];
			for (int i=0; i < array.Length; i++)
			{
				output[i] = Math.Pow(array[i], 2);
			}
			return output;
		}
		
		//average means of two arrays
		private double[] mean_pm(double[] array1, double[] array2)
		{
			double[] output = new double[(array1.Length)];
			for (int i=0; i < array1.Length; i++)
			{
				output[i] = (array1[i]+array2[i])/2;
			}
			return output;
		}
	}
}

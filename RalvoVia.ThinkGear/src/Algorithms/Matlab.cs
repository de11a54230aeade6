/*
 * Static array helpers: mapping sorted values back to their original positions, building evenly
 * spaced sequences, and taking the set difference of integer arrays.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithms
{	
	public class Matlab	
	{
		public static int[] sortIndices(double[] oriArray, double[] sortedArray)
		{
			// Array.BinarySearch does not give us lowest index first
			int[] sortedIndices = new int[oriArray.Length];
			bool[] taken = new bool[oriArray.Length]; // a repeated value takes the next equal slot
			
			for(int i=0;i<oriArray.Length;i++)
			{
				for(int j=0;j<oriArray.Length;j++)
				{
					// result[j] is the original index of sorted element j. For [3,1,3] sorted to
					// [1,3,3], the result is [1,0,2], and the second 3 lands in slot 2.
					if( oriArray[i] == sortedArray[j] && !taken[j])
					{
						sortedIndices[j] = i;
						taken[j] = true;
						break;
					}
				}
			}
			return sortedIndices;			
		}
		
		public static double[] linspace(double a, double b, int len)		
		{
			double[] linVal = new double[len];

			for(int i=0;i<len;i++)
			{
				// Produces evenly spaced values from a to b inclusive, so linspace(0,1,5) gives 0,
				// 0.25, 0.5, 0.75, 1.
				linVal[i] = a+(b-a)/((double)(len-1))*i;
			}
			return linVal;
		}

		public static int[] linspace(int a, int b, int len)		
		{
			double[] doubleVal = Matlab.linspace((double)a, (double)b, len);
			int[] intVal = new int[doubleVal.Length];
			for( int i=0; i<len; i++)
			{	intVal[i]= (int)Math.Round((doubleVal[i]));	}
			return intVal;
		}
		
		public static int[] setdiff(int[] a, int[] b)
		{
			int[] diffArr = new int[a.Length];
			int[] matchBVals = new int[b.Length];
			Array.Copy(b, matchBVals, b.Length);
			int matchCount = 0;
			Array.Sort(matchBVals);
			for(int i=0;i<a.Length;i++)
			{
				diffArr[i] = Array.IndexOf(matchBVals, a[i]);
				if(diffArr[i] > -1)
				{
					matchCount++;
				}
			}
			
			int[] returnData = new int[a.Length - matchCount];
			int idx = 0;
			for(int i=0;i<a.Length;i++)
			{
				// Keeps a's order and duplicates, so a = [0..8] and b = [3,4,5] give
				// [0,1,2,6,7,8].
				if(diffArr[i] < 0){ returnData[idx++] = a[i];}
			}
			return returnData;
		}
	}
}

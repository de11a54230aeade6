/*
 * Holds an ordered set of up to 100 ECG epochs for one subject, with lastTemplateIndex counting
 * the filled slots at the front of the array. Sets are loaded from and saved to JSON, filled by
 * addData or addTemplate, and trimmed by rmTemplate and selectRows. They are compared with
 * computeDistance, which uses root-mean-square differences, or with computeAutoCorr, which uses
 * normalised correlations. buildStrongTemplate merges several sets for one subject and keeps one
 * representative epoch from each.
 */
using System;
using System.Linq;

using Jayrock.Json;               // for JSON
using Jayrock.Json.Conversion; 

namespace RalvoVia.ThinkGear.Algorithms
{
	public class EkgTemplate
	{
		public string subjectName;
		public string fileName;
		public EkgEpoch[] templateArray ;
		public int maxNumberOfTemplateElements = 100;
		public int lastTemplateIndex;
		public double score ;
		public double meanDistance ;
		public EkgTemplate(string subjectNameVal)
		{
			subjectName = subjectNameVal;
			templateArray = new EkgEpoch[maxNumberOfTemplateElements];
			lastTemplateIndex = 0;
		}
		
		public EkgTemplate()
		{
			subjectName = "";
			templateArray = new EkgEpoch[maxNumberOfTemplateElements];
			lastTemplateIndex = 0;
		}

		/// <summary>
		/// Any parse failure, missing field or more than 100 epochs makes this return false, and
		/// the array has already been replaced by then.
		/// </summary>
		public bool loadJson(string jsonString )
		{
			if (jsonString.Length==0) {
				return false;
			}
			try
			{
				templateArray = new EkgEpoch[maxNumberOfTemplateElements];
				JsonObject json = (JsonObject)JsonConvert.Import(typeof(JsonObject), jsonString);	
				JsonArray array = (JsonArray)JsonConvert.Import(typeof(JsonArray), json["templateArray"].ToString());	
				for (int i=0;i<array.Length;i++) 
				{
					templateArray[i] = new EkgEpoch((JsonArray)array[i] );
					lastTemplateIndex = i + 1;
				}
				subjectName = json["subjectName"].ToString();
				
			}
			catch (JsonException jsonex)
			{
				System.Console.WriteLine("EkgParameters JSON exception: " + jsonex.Message);
				return false ;
			}
			catch (Exception) 
			{
				return false ;
			}
			return true;
		}
		
		public string toJSONString()
		{
			JsonObject json = new JsonObject();	
			JsonArray array = new JsonArray();
			for (int i=0;i<lastTemplateIndex;i++) 
			{
				array.Put(templateArray[i].toJSONArray());
			}
			try
			{
				json.Accumulate("subjectName", subjectName);
				json.Accumulate("templateArray", array);
				
			}
			catch (JsonException jsonex)
			{
				System.Console.WriteLine("toJSONString exception: " + jsonex.Message);
			}
			return json.ToString()	;
		}
		
		public double[,] getValues()
		{
			// The column count comes from the first epoch, so every epoch is assumed to have at
			// least that many samples.
			double[,] vals = new double[lastTemplateIndex, templateArray[0].numberOfSamples];
			for (int i=0;i<lastTemplateIndex;i++) 
			{
				for(int j=0;j<vals.GetLength(1);j++)
				{
					vals[i,j] = templateArray[i].data[j];
				}
			}
			return vals;	
		}
		public void addTemplate(int numberOfSamples, double[] epochData)
		{
			templateArray[lastTemplateIndex] = new EkgEpoch(numberOfSamples, epochData);
			lastTemplateIndex++;
		}

		// use in classification step
		public EkgTemplate(string subject, double[,] templateArrayIn) 
		{
			lastTemplateIndex = 0;
			templateArray = new EkgEpoch[maxNumberOfTemplateElements];
			subjectName = subject;

			for(int i=0; i<templateArrayIn.GetLength(0); i++)
			{
				double[] epochData = new double[templateArrayIn.GetLength(1)];
				for(int j=0;j<templateArrayIn.GetLength(1);j++) {  epochData[j] = templateArrayIn[i,j];}
				addTemplate(templateArrayIn.GetLength(1), epochData);
			}
        	// meanDistance is the mean of this set's own distance matrix, taken once all rows are
        	// loaded.
        	meanDistance = computeDistance(this).mean();  
		}
				
		/// <summary>
		/// There is no bounds check, so adding to a full set of 100 throws
		/// IndexOutOfRangeException.
		/// </summary>
		public void addData(EkgEpoch ekgEpoch)
		{
			templateArray[lastTemplateIndex] = ekgEpoch;
			lastTemplateIndex++;
		}
		public void selectRows(int[] selectInds)
		{
			// sort the selectedInds first
			Array.Sort(selectInds);
			
			// With distinct indices, ascending order guarantees selectInds[i] ≥ i, so no slot is
			// overwritten before it is read. For example, [5,2,7] becomes [2,5,7] and fills slots
			// 0, 1 and 2 from 2, 5 and 7. The caller's array is sorted in place.
			for(int i=0;i<selectInds.Length;i++)
			{
				templateArray[i] = templateArray[selectInds[i]];
			}
			lastTemplateIndex = selectInds.Length;
		}		
		public void addTemplate(EkgEpoch ekgEpoch)
		{
			templateArray[lastTemplateIndex] = ekgEpoch;
			lastTemplateIndex++;
		}

		//removes template at templateIndex from array and shifts all templates down to keep array packed.
		public void rmTemplate(int templateIndex)
		{
			// Removing index 0 from four epochs copies 1, 2 and 3 into 0, 1 and 2 and drops the
			// count to 3; the last slot keeps its old epoch.
			for(int i=templateIndex; i<lastTemplateIndex-1;i++)		{	copyTemplate(i, i+1);	
			}
			lastTemplateIndex--;
		}
		
		// we're testing sameness by using EpochData[0] of each epoch. 
		public bool equal(EkgTemplate temp)
		{
			
			if(lastTemplateIndex != temp.lastTemplateIndex)
			{
				return false;
			}
						
			for(int i=0;i<lastTemplateIndex;i++)
			{
				if(templateArray[i].data[0] != temp.templateArray[i].data[0])
				{
					return false;
				}
			}
			return true;			
		}

		// for testing
		public static string buildStrongTemplate(string[] fileNameIn)
		{
			// Each string is handed to loadJson as JSON text, and a string that fails to load
			// leaves an empty set without any error.
			EkgTemplate[] templateArrayIn = new EkgTemplate[fileNameIn.Length];
			for(int i=0;i<fileNameIn.Length;i++)
			{
				templateArrayIn[i] = new EkgTemplate();
				templateArrayIn[i].loadJson(fileNameIn[i]);
			}
			
			EkgTemplate strongTemplate = buildStrongTemplate(templateArrayIn);

			return strongTemplate.toJSONString();
		}
		
		public static EkgTemplate buildStrongTemplate(EkgTemplate[] templatesIn)
		{
			// The layout below assumes N input sets that each hold N epochs, where N is the first
			// set's count.
			int numTemplates = templatesIn[0].lastTemplateIndex;  //number of Template epochs

			// the strong template will consist of the most representative templateas
			EkgTemplate strongTemplate = new EkgTemplate(templatesIn[0].subjectName);
			
			if(numTemplates != templatesIn.Length && (templatesIn[numTemplates]!=null | templatesIn[numTemplates-1]==null))
			{
				throw new Exception("There must be as many element in the cell array as element in each template");
			}
			
			EkgTemplate mergedTemplate = new EkgTemplate("test");
			// Concatenates all epochs, so input i occupies merged rows i*N through (i+1)*N-1.
			for(int i=0;i<numTemplates;i++)
			{
				for(int j=0;j<templatesIn[i].lastTemplateIndex;j++)
				{
					mergedTemplate.addTemplate(templatesIn[i].templateArray[j]);
				}
			}
			DistanceArray mergedDistances = mergedTemplate.computeDistance(mergedTemplate);
						
			for(int i=0;i<numTemplates;i++)
			{
				// For N = 3 and i = 1, inds1 is [3,4,5] and inds is [0,1,2,6,7,8], which pairs
				// input i's epochs against every other input's epochs.
				int[] inds1 = Matlab.linspace(i*numTemplates, (i+1)*numTemplates-1, numTemplates);
				int[] inds2 = Matlab.linspace(0, (numTemplates*numTemplates)-1, numTemplates*numTemplates);
				int[] inds = Matlab.setdiff(inds2,inds1);
				
				DistanceArray subMat = mergedDistances.subArray(inds1, inds);

				double[] med = subMat.colMean();
				double[] medCopy = new double[med.Length];
				Array.Copy(med, medCopy, med.Length);
		
				Array.Sort(medCopy);
				int[] indSort = Matlab.sortIndices(med, medCopy);
				
				// Picks the middle-ranked entry. For N = 3, minInd is 2, so sorted position 1 (the
				// second smallest mean) chooses which of input i's epochs is kept.
				int minInd = (int)Math.Ceiling(numTemplates/2.0);
				strongTemplate.addData(templatesIn[i].templateArray[indSort[minInd-1]]);
			}

			return strongTemplate;
		}
		// note: if the this is the same as temp then we count only the above halfs entry of the resulting array while adding nothing to the diagonal
		// so this assumes that distane(a,b) = distance (b,a)
		public DistanceArray computeDistance(EkgTemplate temp)
		{
			DistanceArray distanceArray = new DistanceArray(lastTemplateIndex, temp.lastTemplateIndex);
			
			// When both sets match by equal(), only the upper triangle is computed and then
			// mirrored; the diagonal keeps whatever DistanceArray starts with.
			bool onlyAboveDiagonal = false;
			if(this.equal(temp))
			{
				onlyAboveDiagonal = true; 
			}
			for(int i=0;i<lastTemplateIndex;i++)
			{
				if( onlyAboveDiagonal)// only above diag is true
				{
					for(int j=i+1;j<temp.lastTemplateIndex;j++)
					{
						try
						{
						// This is a root-mean-square difference. For [1,3] and [0,1], the squared
						// differences are 1 and 4, their mean is 2.5 and the distance is about
						// 1.58. A pair that throws is printed and its cells are left unset.
						distanceArray.array[i,j] = Math.Sqrt(templateArray[i].subtract(temp.templateArray[j]).square().mean());
						distanceArray.array[j,i] = distanceArray.array[i,j];
						}
						catch (Exception)
						{
							System.Console.WriteLine("TGDevice ind1: " + i + " ind2: " + j);
							System.Console.WriteLine( "TGDevice templateArray Length: " + templateArray.Length );							
						}
					}
				}
				else
				{
					for(int j=0;j<temp.lastTemplateIndex;j++)
					{
						distanceArray.array[i,j] = Math.Sqrt(templateArray[i].subtract(temp.templateArray[j]).square().mean());
					}
				}
			}
			
			return distanceArray;

		}
		
		public DistanceArray computeAutoCorr(EkgTemplate temp) 
		{
			DistanceArray corr = new DistanceArray(lastTemplateIndex, temp.lastTemplateIndex );
			DistanceArray corrn = new DistanceArray(lastTemplateIndex, temp.lastTemplateIndex );
			EkgTemplate zmData =new  EkgTemplate();
			// Zero-mean copies are built first so that the correlation measures shape rather than
			// offset.
			for(int i=0;i<lastTemplateIndex;i++)	{		zmData.addData	(templateArray[i].subtract(templateArray[i].mean()));		}
			EkgTemplate zmTemp =new  EkgTemplate();
			for(int j=0;j<temp.lastTemplateIndex;j++)	{		zmTemp.addData	(temp.templateArray[j].subtract(temp.templateArray[j].mean()));		}
			// power of each zero mean epoch, taken once for the normalization below
			double[] zmDataPower = new double[lastTemplateIndex];
			for(int i=0;i<lastTemplateIndex;i++)	{		zmDataPower[i] = zmData.templateArray[i].square().mean();		}
			double[] zmTempPower = new double[temp.lastTemplateIndex];
			for(int j=0;j<temp.lastTemplateIndex;j++)	{		zmTempPower[j] = zmTemp.templateArray[j].square().mean();		}
			
			
			for(int i=0;i<lastTemplateIndex;i++)				
			{
				for(int j=0;j<temp.lastTemplateIndex;j++)		
				{
					// correlation of the zero mean epochs
					double corrSum = 0;
					// The sample count for every pair is taken from this set's first epoch.
					for(int k=0;k<templateArray[0].numberOfSamples;k++)
					{
						corrSum+= zmData.templateArray[i].data[k]*zmTemp.templateArray[j].data[k];
					}
					corr.array[i,j] = corrSum/templateArray[0].numberOfSamples;
				}
			}
			//normalize rows by auto corr of each epoch
			for(int i=0;i<lastTemplateIndex;i++)				
			{
				for(int j=0;j<temp.lastTemplateIndex;j++)		
				{
					// Dividing by the square root of both powers gives the Pearson correlation,
					// which lies in [-1,1] and is 1 for identical shapes. A constant epoch has
					// zero power and yields NaN.
					corrn.array[i,j] = corr.array[i,j] / (Math.Sqrt(zmDataPower[i]*zmTempPower[j]));
				}
			}
		    return corrn;
			
		}


		public void copyTemplate( int index1, int index2)  //copies index2 to index1
		{
			for(int i =0;i<lastTemplateIndex;i++)
			{
				templateArray[index1] = templateArray[index2].clone();
			}
		}
	}
}

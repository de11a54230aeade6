/*
 * Identifies which enrolled subject a stream of ECG epochs belongs to. processData finds a
 * heartbeat in each epoch, cleans and screens it, and adds it to a rolling buffer of candidate
 * beats. Once the buffer holds a group of mutually close beats, it keeps only that group and
 * scores every enrolled template by its mean distance to the group. getClassificationResults then
 * names the lowest-scoring template or returns "Unknown". Templates are enrolled with addTemplate,
 * and reset clears both the enrolment and the buffer.
 */
using System;
using System.Linq;

namespace RalvoVia.ThinkGear.Algorithms
{
	public class EkgSense
	{
		string E = "EkgSense";
		bool verbose;
		bool enabled = true;   //flag to enable/disable output
		
		public EkgParameters ekgParams ;
		public EkgTemplate[] templates;
		public EkgTemplate currentData;
		public int lastTemplateInd;
		public double lastEpochValue;


		public EkgSense(EkgParameters paramVal)
		{
			ekgParams = paramVal;
			// The capacity is fixed, so a 41st addTemplate call throws IndexOutOfRangeException.
			templates = new EkgTemplate[40] ; //hardcode tha we can handle 40 different Ekg
			currentData = new EkgTemplate();
		}
		
		public void reset()
		{
			templates = new EkgTemplate[40] ; //hardcode tha we can handle 40 different Ekg
			currentData = new EkgTemplate();
			lastTemplateInd = 0;
		}

		public void addTemplate(string subject, double[,] templateArray)
		{
			templates[lastTemplateInd] = new EkgTemplate(subject, templateArray);
			lastTemplateInd++;
		}

		public void addTemplate(EkgTemplate e)
		{
			templates[lastTemplateInd] = e ;
			lastTemplateInd++;
		}

		public string getClassificationResults()
		{
			if(!enabled)
			{
				return "Unknown";
			}
			int minInd = 0;
			double minVal = 1000000;
			for(int i=0;i<lastTemplateInd;i++)					{
				// The strict < keeps the first template on a tie, and the winner's score must also
				// be under templateMaxDistance to be reported.
				if(templates[i].score < minVal)					{	minInd = i;		   minVal = templates[i].score; }
			}
			double nextMinVal = 1000000;
			//get the second min
			for(int i=0;i<lastTemplateInd;i++)
			{
				if((templates[i].score<nextMinVal) && (templates[i].score != minVal) )
				{
					nextMinVal = templates[i].score;
				}
			}
			
			if(minVal < ekgParams.templateMaxDistance)
			{
				return templates[minInd].subjectName;
			}
			return "Unknown";
		}
		
		public bool processData(double[] data)
		{	
			if(!enabled)
			{
				return false;
			}
			// With the default epochLen of 296, epochshift is 74, so the beat search runs on the
			// slice between 74 and 222.
			int epochshift = ekgParams.epochLen/4;		//can only anlayze 3/4 of first and last epochs properly
			
		
			EkgEpoch ekgData = new EkgEpoch(data);		//the epoch we'll store and then classify

			EkgEpoch workingCopy = ekgData.subEpoch(epochshift, (ekgParams.epochLen-epochshift));
			
			int[] beat_pos_arr = new int[2]  ;
			beat_pos_arr[0] = ekgParams.prePeakLatency;
			beat_pos_arr[1] = ekgParams.postPeakLatency;
			int shift = workingCopy.find_heart_beats( beat_pos_arr, ekgParams.prePeakAmplitude	);
			if(shift != -1)
			{
				double thisEpochValue = workingCopy.data[shift];
				// A peak sample equal to the last one seen is treated as the same beat and
				// skipped. The value is recorded before any of the checks below can reject the
				// beat.
				if(thisEpochValue!=lastEpochValue)
				{
					lastEpochValue = thisEpochValue;
					//shift data over so R spike at pos 2
					EkgEpoch ekgData2 = ekgData.subEpoch(shift, shift+2*epochshift);
					
					
					// proper heart bit has spike right in front so reject those simple ways.
					if(ekgData2.detectHighTail(shift)){
							ekgData2 = null;
					}
					
					if((ekgData2 != null) && (ekgData2.getLineNoiseAmplitude() < ekgParams.lineNoiseThreshold)) //break cascading if for speed
					{
						
						ekgData2 = ekgData2.smooth(ekgParams.smoothing);
						ekgData2 = ekgData2.detrend();
						ekgData2 = ekgData2.subtract(ekgData2.median());
						if(ekgData2.std() < ekgParams.artifactStdThreshold)
						{				
							if(ekgParams.stanley == 1) { 
								ekgData2 = ekgData2.subEpoch2(57,67,81,97);//% cut epoch down to 0-40
								ekgData2 = ekgData2.subtract(ekgData2.median());
							}	
						
	// add the data to list of possible beats; a full list drops its oldest beat
							if(currentData.lastTemplateIndex == currentData.maxNumberOfTemplateElements)	{	currentData.rmTemplate(0);	}
							currentData.addData(ekgData2);
							// Distances are only evaluated once the buffer holds more than
							// templateNum beats; with fewer, the call returns false.
							if(currentData.lastTemplateIndex > ekgParams.templateNum)
							{					
								DistanceArray dc = currentData.computeDistance(currentData);
								
								// for each row, sort the distances and sum the smallest templatesForDist of them.
								double[] meanSortMedianEpoch = new double[dc.numRows];
								int[,]   sortIndices 		 = new int[dc.numRows, ekgParams.templatesForDist];
							
								for(int i=0; i<dc.numRows;i++)
								{
									// Sorting puts each row's smallest distances first, and
									// med_st_e_inds maps each sorted position back to the beat it
									// came from.
									EkgEpoch rowEpoch = new EkgEpoch(dc.getRow(i));									
									EkgEpoch med_st_e = rowEpoch.sort();	
									int[] med_st_e_inds = rowEpoch.sortIndices(med_st_e);  // Ecg_sense: median_sorted_epoch_indices
									meanSortMedianEpoch[i] = med_st_e.subEpoch(0,ekgParams.templatesForDist).sum();
									
									for(int j = 0; j < ekgParams.templatesForDist; j++)  					{	sortIndices[i,j] = med_st_e_inds[j];					}
								}
								
							
							 	for(int i=0; i<dc.numRows;i++)
								{
									if(ekgParams.verboseMatlab == 1) System.Console.WriteLine("Sum correlation " + meanSortMedianEpoch[i] );
								}
								
								//since we're targeting min distance we initialize with the first value
								int epochInd = 0;
								double minVal = meanSortMedianEpoch[0];
								
								//find then min point
								for (int i=1;i<dc.numRows;i++)
								{
									if(meanSortMedianEpoch[i]<minVal)
									{
										epochInd = i;
										minVal = meanSortMedianEpoch[i];
									}
								}
								
								if(minVal < ekgParams.epochValidMeanThreshold)
								{
									double maxThreshold = 0;
									// This loop reads the first templateNum columns of
									// sortIndices, which has templatesForDist columns, so
									// templateNum must not exceed templatesForDist.
									for (int i=0;i<ekgParams.templateNum;i++)
									{
										double maxTemp = currentData.templateArray[sortIndices[epochInd, i]].max();
										if(maxTemp > maxThreshold)						{	maxThreshold = maxTemp;				}
									}
	
									// Raises the distance limit for tall beats. With the defaults
									// and a largest peak of 3000, colModifier is (3000-1000)/10 =
									// 200, and the limit becomes 500+200 = 700.
									double colModifier = (maxThreshold- ekgParams.epochValidMaxModifier1)/ekgParams.epochValidMaxModifier2;
									if(ekgParams.verboseMatlab == 1)
									{
										for(int j=0; j < ekgParams.templatesForDist;j++)	{	System.Console.WriteLine("Corr selected " + dc.array[epochInd, sortIndices[epochInd, j]]  ); 	}
									}								
									
									// Takes the distance from the chosen beat to its farthest
									// selected neighbour. With three neighbours, the distance
									// between the second and third nearest is also considered, and
									// the larger of the two is used.
									double maxCorr = dc.array[epochInd, sortIndices[epochInd, ekgParams.templatesForDist-1]];
									if(ekgParams.templatesForDist == 3)
									{
										maxCorr = Math.Max(maxCorr, dc.array[sortIndices[epochInd, 1], sortIndices[epochInd, 2]]);
									}
									
									double th = ekgParams.epochValidMaxThreshold+colModifier;
									if(ekgParams.verboseMatlab == 1) 		{ System.Console.WriteLine("Max corr: " + maxCorr + ", threshold " + th);	}
								
									if(maxCorr < ekgParams.epochValidMaxThreshold + colModifier)
									{
										int[] selectInds = new int[sortIndices.GetLength(1)];
											for(int i =0 ;i < sortIndices.GetLength(1);i++)
												{
													selectInds[i] = sortIndices[epochInd,i];
												}
										// Shrinks currentData to just the selected group, in
										// ascending index order, so later beats are added to and
										// compared against this group.
										currentData.selectRows(selectInds);
										currentData.computeDistance(currentData);
										
										//compare against every template we have
										for(int i=0;i<lastTemplateInd;i++)
										{
											// Each enrolled template's score is the mean of the
											// group-to-template distance matrix; a lower score
											// means a closer match.
											templates[i].score = currentData.computeDistance(templates[i]).mean();	
										}
										
										return true;
									}
								}
							}
								
						}
					}
					
				}
				
			}
			
			return false;
		}
	}
}

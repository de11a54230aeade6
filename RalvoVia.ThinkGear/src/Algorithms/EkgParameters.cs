using System;
using System.Linq;
using Jayrock.Json;               // for JSON
using Jayrock.Json.Conversion; 

namespace RalvoVia.ThinkGear.Algorithms
{
	public class EkgParameters
	{
		public int artifactStdThreshold = 2400;      //max allowable std of epoch
		public int epochLen = 296;						//length of individual EKG epoch
		public int prePeakAmplitude = 2700;			        //threshold for peaks
		public int prePeakLatency = -15;				//peak detection around this point (ex 800:21 from 700-711 or 700-721)
		public int postPeakLatency = 11;                      //peak detection around this point (ex 800:21 from 700-711 or 700-721)
		public int postPeakAmplitude = -1;				
		
		public int epochValidMeanThreshold = 1700;		//util to check mean distance to closest template
		public int epochValidMaxThreshold = 500;		//max distance to closest template (relative to distance among 3 closest templates)
		public int epochValidMaxModifier1 = 1000;       //added to EpochValidMaxThreshold, conditional
		public int epochValidMaxModifier2 = 10;         //divides added value to Epoch MaxThreshold conditional (this denominator added to previous)

		public int templateNum = 3;						//min number of templates required 
		public int templatesForDist = 3;				//how many templates to use when calculating epoch validity
		public int templateMaxDistance = 435;			//denotes max beat distance from template to allow classification
		public int templateDistThreshold = 50;			//consider two template the same if distance under this number
		public int templateDistStdDiff = 100;			//consider two template the same if std differs by less than templateDistStdDiff
		public int templateDistModifier1 = -1;			
		public int templateDistModifier2 = -1;			

		public int lineNoiseThreshold = 1000000;		
		public int smoothing = 8;                        //smooths of data (first FIR kernel, then windowing)
		public int stanley;								//set to 1 to cut the epoch down for the stanley scenario
		public int verboseMatlab;						// set to 1 for printouts
		
		public EkgParameters()
		{
		}

		public EkgParameters(int artifactStdThresholdVal,
		int epochLenVal,
		int epochNumVal,
		int prePeakAmplitudeVal,
		int prePeakLatencyVal,
		int postPeakAmplitudeVal,
		int postPeakLatencyVal,
		int epochValidMeanThresholdVal, 
		int epochValidMaxThresholdVal,
		int epochValidMaxModifier1Val,
		int epochValidMaxModifier2Val,
		int templateNumVal, 
		int templateDistThresholdVal,
		int templateDistStdDiffVal,
		int templateDistModifier1Val,
		int templateDistModifier2Val
		)
		{
			artifactStdThreshold = artifactStdThresholdVal;
			epochLen = epochLenVal;
			prePeakAmplitude = prePeakAmplitudeVal;
			prePeakLatency = prePeakLatencyVal;
			postPeakLatency = postPeakLatencyVal;
			postPeakAmplitude = postPeakAmplitudeVal;
			epochValidMeanThreshold  = epochValidMeanThresholdVal;
			epochValidMaxThreshold  = epochValidMaxThresholdVal;
			epochValidMaxModifier1  = epochValidMaxModifier1Val;
			epochValidMaxModifier2  = epochValidMaxModifier2Val;
			templateNum  = templateNumVal;
			templateDistThreshold  = templateDistThresholdVal;
			templateDistStdDiff  = templateDistStdDiffVal;
			templateDistModifier1  = templateDistModifier1Val;
			templateDistModifier2  = templateDistModifier2Val;
		}
		
		public EkgParameters(string jsonString)
		{
			try
			{
				JsonObject json = (JsonObject)JsonConvert.Import(typeof(JsonObject), jsonString);	
				
				if(json.Contains("artifactStdThreshold"))								{	artifactStdThreshold = int.Parse(json["artifactStdThreshold"].ToString());}
				if(json.Contains("epochLen"))											{	epochLen = int.Parse(json["epochLen"].ToString());}
				if(json.Contains("prePeakAmplitude"))									{	prePeakAmplitude = int.Parse(json["prePeakAmplitude"].ToString());}
				if(json.Contains("prePeakLatency"))										{	prePeakLatency = int.Parse(json["prePeakLatency"].ToString());}
				if(json.Contains("postPeakLatency"))									{	postPeakLatency = int.Parse(json["postPeakLatency"].ToString());}
				if(json.Contains("postPeakAmplitude"))									{	postPeakAmplitude = int.Parse(json["postPeakAmplitude"].ToString());}
				if(json.Contains("epochValidMeanThreshold"))							{	epochValidMeanThreshold = int.Parse(json["epochValidMeanThreshold"].ToString());}
				if(json.Contains("epochValidMaxThreshold"))								{	epochValidMaxThreshold = int.Parse(json["epochValidMaxThreshold"].ToString());}
				if(json.Contains("epochValidMaxModifier1"))								{	epochValidMaxModifier1 = int.Parse(json["epochValidMaxModifier1"].ToString());}
				if(json.Contains("epochValidMaxModifier2"))								{	epochValidMaxModifier2 = int.Parse(json["epochValidMaxModifier2"].ToString());}
				if(json.Contains("templateNum"))										{	templateNum = int.Parse(json["templateNum"].ToString());}
				if(json.Contains("templatesForDist"))									{	templatesForDist = int.Parse(json["templatesForDist"].ToString());}
				if(json.Contains("templateDistThreshold"))								{	templateDistThreshold = int.Parse(json["templateDistThreshold"].ToString());}
				if(json.Contains("templateDistStdDiff"))								{	templateDistStdDiff = int.Parse(json["templateDistStdDiff"].ToString());}
				if(json.Contains("templateDistModifier1"))								{	templateDistModifier1 = int.Parse(json["templateDistModifier1"].ToString());}
				if(json.Contains("templateDistModifier2"))								{	templateDistModifier2 = int.Parse(json["templateDistModifier2"].ToString());}
				if(json.Contains("lineNoiseThreshold"))									{	lineNoiseThreshold = int.Parse(json["lineNoiseThreshold"].ToString());}
				if(json.Contains("smoothing"))											{	smoothing = int.Parse(json["smoothing"].ToString());}
				if(json.Contains("stanley"))											{	stanley = int.Parse(json["stanley"].ToString());}
				if(json.Contains("verboseMatlab"))										{	verboseMatlab = int.Parse(json["verboseMatlab"].ToString());}
			}
			catch (JsonException jsonex)
			{
				System.Console.WriteLine("EkgParameters JSON exception: " + jsonex.Message);
				throw;
			}
		}
	}
}

namespace RalvoVia.ThinkGear.Algorithms
{
	public class EkgDetectLowAmp
	{
		public EkgParameters ekgParams ;
		public EkgTemplate currentData;
		public int lastTemplateInd;
		public double lastEpochValue;
		private int numTemplateTest = 8;
		private int templateThreshold = 40;
		
		public EkgDetectLowAmp()
		{
			currentData = new EkgTemplate();
		}
		
		public void reset()
		{
			currentData = new EkgTemplate();
		}
		
		public double checkData(double[] data)
		{
			
			int mid = (data.Length-1)/(2);
			EkgEpoch d = new EkgEpoch(data);
			EkgEpoch d10 = d.subEpoch(mid-(50)-1,	mid+(50)); 
			
			EkgEpoch out2 = d10.subtract(d10.mean());  
			return checkDataEpoch(out2.data);
		}
		public double checkDataEpoch(double[] data)
		{

		
			EkgEpoch d2 = new EkgEpoch(data);
			currentData.addData(d2);
			if(currentData.lastTemplateIndex > numTemplateTest)
				{
					currentData.rmTemplate(0);
				}
			if(currentData.lastTemplateIndex == numTemplateTest)
			{
					DistanceArray temp = currentData.computeAutoCorr(currentData);
					return temp.medianNoDiagonal();
			}
			return -1.0;
		}
	}
}

/*
 * Keeps the last eight mean-removed slices cut from the middle of incoming data. Once eight are
 * held, each call returns the median, without the diagonal, of their pairwise correlation matrix;
 * until then it returns -1.
 */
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
			
			// For a 296-sample input, mid is 147, so the slice is bounded by 96 and 197.
			int mid = (data.Length-1)/(2);
			EkgEpoch d = new EkgEpoch(data);
			EkgEpoch d10 = d.subEpoch(mid-(50)-1,	mid+(50)); 
			
			return checkDataEpoch(d10.subtract(d10.mean()).data);
		}
		public double checkDataEpoch(double[] data)
		{

		
			currentData.addData(new EkgEpoch(data));
			if(currentData.lastTemplateIndex > numTemplateTest)
				{
					currentData.rmTemplate(0);
				}
			if(currentData.lastTemplateIndex == numTemplateTest)
			{
					return currentData.computeAutoCorr(currentData).medianNoDiagonal();
			}
			return -1.0;
		}
	}
}

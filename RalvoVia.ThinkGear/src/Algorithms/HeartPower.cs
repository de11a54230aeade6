namespace RalvoVia.ThinkGear.Algorithms
{
    /**
     * @class	HeartPower
     * @brief	power index of heart rate relaing to stress adapted from TGMintest0.1.c
     * 
     * @detail	To get final number for heart power it is recommended to start 
     * 			higher, e.g. 50 and adjust by the results from this class.
     */
    public class HeartPower
    {
    	private const byte POORSIGNAL_THRESHOLD = 200;
		
        private  int  currentHeartRateVal;
		private  int previousHeartRateVal;
		private  int heartRateDifference;
		private  int sum;
		private  int counter;
		
		/**
		 * @fn	HeartPower
		 * @brief	initialize members
		 */
		public HeartPower()
		{
			previousHeartRateVal = 0;
			currentHeartRateVal = 0;
			sum = 0;
		}
		
		/**
		 * @fn	getPower
		 * @brief	power index of heart rate
		 * @param heartRate current heart rate
		 * @param poorSignal signal quality level in 0-200
		 * @return current heart power
		 */
		public int getPower (int heartRate, byte poorSignal) 
		{
			if (poorSignal == POORSIGNAL_THRESHOLD) 
			{
				previousHeartRateVal = currentHeartRateVal;
				currentHeartRateVal = heartRate;
				counter++; 
				if (counter >= 5)  
				{
					heartRateDifference = currentHeartRateVal - previousHeartRateVal;
					if ((heartRateDifference >= 2) && (heartRateDifference <= 20))   
					{
						sum = sum + heartRateDifference;
					}
					else if ((heartRateDifference > 1) && (heartRateDifference < 40) && (heartRateDifference > 20))  
					{
						sum = sum + 20; 
					}
					if (sum >= 100) 
					{
						sum = 0; 	
						return 100;
					}
					else
					{
						return sum;
					}
				}
				else
				{
					return -1;
				}
			}
			else
			{	
				counter = 0;
				previousHeartRateVal = 0;
				currentHeartRateVal = 0;
				return -1;//return -1 if signal not valid
			}			
		}
    }
}

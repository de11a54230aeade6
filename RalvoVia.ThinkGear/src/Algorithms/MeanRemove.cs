namespace RalvoVia.ThinkGear.Algorithms {
	/// <summary>
	/// Class that removes DC offset from the data.
	/// </summary>
	public class MeanRemove{
		private double[] output;
		private double mean;

		private int i;

        /// <summary>
        /// Constructor
        /// </summary>
		public MeanRemove() { }

        /// <summary>
        /// Removes DC offset.
        /// </summary>
        /// <param name="input">Input data.</param>
        /// <returns>output data after DC offset removal.</returns>
		public double[] removeMean(double[] input){
			output = new double[input.Length];
			mean = 0.0;

			//calculate mean
			for(i = 0; i < input.Length; i++){
				mean += input[i];
			}

			mean /= input.Length;

			for(i = 0; i < input.Length; i++){
				output[i] = input[i] - mean;
			}
			return output;
		}
	}
}

/*
 * Pairs a frequency axis with the matching power density values from the Welch estimate; entry i
 * of power belongs to frequency i. A single -1 in each array marks input that was shorter than one
 * segment.
 */
namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
	/// <summary>
	/// Allows the reporting of PSD results.
	///	</summary>
	public class PSDResult
	{
		/// <summary>
		/// Provides the power values resulting from a PSD.
		/// </summary>
		protected double[] power;

		/// <summary>
		/// Provides the frequency values resulting from a PSD.
		/// </summary>
		protected double[] frequency;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="freq"> Provides the frequencey result.</param>
		/// <param name="pwr">Provides the power result.</param>
		public PSDResult(double[] freq, double[] pwr)
		{
			// The references are kept, not copied, so later changes to either array show through
			// the getters.
			power = pwr;
			frequency = freq;
		}

		/// <summary>
		/// Allows power values to be accessed. 
		/// </summary>
		/// <returns>Returns the power values.</returns>
		public double[] getPower()
		{
			return power;
		}

		/// <summary>
		/// Allows frequency values to be accessed.
		/// </summary>
		/// <returns>Returns the frequency values from the PSD.</returns>
		public double[] getFrequency()
		{
			return frequency;
		}
	}
}

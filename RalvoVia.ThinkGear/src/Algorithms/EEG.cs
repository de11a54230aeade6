/*
 * Finds the peak power in each of eight EEG frequency bands of a power spectrum.
 * EEG_initRangeIndices must run first to turn the band limits in Hz into spectrum bin indices for
 * a given resolution. EEG_calculateEegPowers then fills eegPowers, indexed by the band constants,
 * with the largest spectrum value inside each band. The bands leave gaps between them, such as
 * 2.75 to 3.5 Hz, that no band reads.
 */
namespace RalvoVia.ThinkGear.Algorithms
{
	 public class EEG
	{
	 	private const int EEG_DELTA = 0;
	 	private const int EEG_THETA = 1;
	 	private const int EEG_ALPHA1 = 2;
	 	private const int EEG_ALPHA2 = 3;
	 	private const int EEG_BETA1 = 4;
	 	private const int EEG_BETA2 = 5;
	 	private const int EEG_GAMMA1 = 6;
	 	private const int EEG_GAMMA2 = 7;
	 	
	 	private const int NUM_EEG_BANDS = 8;
	 	
	 	private const float EEG_DELTA_FREQ_MIN = 0.5f;
	 	private const float EEG_DELTA_FREQ_MAX = 2.75f;

	 	private const float EEG_THETA_FREQ_MIN = 3.5f;
	 	private const float EEG_THETA_FREQ_MAX = 6.75f;

	 	private const float EEG_ALPHA1_FREQ_MIN = 7.5f;
	 	private const float EEG_ALPHA1_FREQ_MAX = 9.25f;
	 	private const float EEG_ALPHA2_FREQ_MIN = 10.0f;
	 	private const float EEG_ALPHA2_FREQ_MAX = 11.75f;

	 	private const float EEG_BETA1_FREQ_MIN = 13.0f;
	 	private const float EEG_BETA1_FREQ_MAX = 16.75f;
	 	private const float EEG_BETA2_FREQ_MIN = 18.0f;
	 	private const float EEG_BETA2_FREQ_MAX = 29.75f;

	 	private const float EEG_GAMMA1_FREQ_MIN = 31.0f;
	 	private const float EEG_GAMMA1_FREQ_MAX = 39.75f;
	 	private const float EEG_GAMMA2_FREQ_MIN = 41.0f;
	 	private const float EEG_GAMMA2_FREQ_MAX = 49.75f;
	 	
	 	/// <summary>
	 	/// Holds the first and last bin of each band, both inclusive. They are all zero until
	 	/// EEG_initRangeIndices runs, and until then every band reports powerspectrum[0].
	 	/// </summary>
	 	private short[] minIndices = new short[NUM_EEG_BANDS];
	 	private short[] maxIndices = new short[NUM_EEG_BANDS];
	 	public double[] eegPowers = new double[NUM_EEG_BANDS];
	 	
	 	public void EEG_initRangeIndices (float resolution)
	 	{
	 		// resolution is bins per Hz, since frequency times resolution gives the index; for a
	 		// PSD with steps of fs/nfft it is nfft/fs. Adding 0.5 before the cast rounds to the
	 		// nearest bin. With resolution 2, delta runs from bin 1 (0.5·2 + 0.5 = 1.5) to bin 6
	 		// (2.75·2 + 0.5 = 6). The top gamma bin is 100, so the spectrum needs at least 101
	 		// entries.
	 		minIndices[EEG_DELTA] = (short) ((EEG_DELTA_FREQ_MIN * resolution) + 0.5f);
	 		minIndices[EEG_THETA] = (short) ((EEG_THETA_FREQ_MIN * resolution) + 0.5f);
	 		minIndices[EEG_ALPHA1] = (short) ((EEG_ALPHA1_FREQ_MIN * resolution) + 0.5f);
	 		minIndices[EEG_ALPHA2] = (short) ((EEG_ALPHA2_FREQ_MIN * resolution) + 0.5f);
	 		minIndices[EEG_BETA1] = (short) ((EEG_BETA1_FREQ_MIN * resolution) + 0.5f);
	 		minIndices[EEG_BETA2] = (short) ((EEG_BETA2_FREQ_MIN * resolution) + 0.5f);
	 		minIndices[EEG_GAMMA1] = (short) ((EEG_GAMMA1_FREQ_MIN * resolution) + 0.5f);
	 		minIndices[EEG_GAMMA2] = (short) ((EEG_GAMMA2_FREQ_MIN * resolution) + 0.5f);

	 		maxIndices[EEG_DELTA] = (short) ((EEG_DELTA_FREQ_MAX * resolution) + 0.5f);
	 		maxIndices[EEG_THETA] = (short) ((EEG_THETA_FREQ_MAX * resolution) + 0.5f);
	 		maxIndices[EEG_ALPHA1] = (short) ((EEG_ALPHA1_FREQ_MAX * resolution) + 0.5f);
	 		maxIndices[EEG_ALPHA2] = (short) ((EEG_ALPHA2_FREQ_MAX * resolution) + 0.5f);
	 		maxIndices[EEG_BETA1] = (short) ((EEG_BETA1_FREQ_MAX * resolution) + 0.5f);
	 		maxIndices[EEG_BETA2] = (short) ((EEG_BETA2_FREQ_MAX * resolution) + 0.5f);
	 		maxIndices[EEG_GAMMA1] = (short) ((EEG_GAMMA1_FREQ_MAX * resolution) + 0.5f);
	 		maxIndices[EEG_GAMMA2] = (short) ((EEG_GAMMA2_FREQ_MAX * resolution) + 0.5f);
	 	}
	 	
	 	public void EEG_calculateEegPowers (double[] powerspectrum, float resolution)
	 	{
	 		short i = 0;

	 		i = EEG_DELTA;
	 		// Each call overwrites one slot of eegPowers, so the array reflects only the latest
	 		// spectrum.
	 		eegPowers[i] = EEG_getEegPower(powerspectrum, minIndices[i], maxIndices[i], resolution);

	 		i = EEG_THETA;
	 		eegPowers[i] = EEG_getEegPower(powerspectrum, minIndices[i], maxIndices[i], resolution);

	 		i = EEG_ALPHA1;
	 		eegPowers[i] = EEG_getEegPower(powerspectrum, minIndices[i], maxIndices[i], resolution);

	 		i = EEG_ALPHA2;
	 		eegPowers[i] = EEG_getEegPower(powerspectrum, minIndices[i], maxIndices[i], resolution);

	 		i = EEG_BETA1;
	 		eegPowers[i] = EEG_getEegPower(powerspectrum, minIndices[i], maxIndices[i], resolution);

	 		i = EEG_BETA2;
	 		eegPowers[i] = EEG_getEegPower(powerspectrum, minIndices[i], maxIndices[i], resolution);

	 		i = EEG_GAMMA1;
	 		eegPowers[i] = EEG_getEegPower(powerspectrum, minIndices[i], maxIndices[i], resolution);

	 		i = EEG_GAMMA2;
	 		eegPowers[i] = EEG_getEegPower(powerspectrum, minIndices[i], maxIndices[i], resolution);
	 	}
	 	
	 	private double EEG_getEegPower (double[] powerspectrum, short minIndex, short maxIndex, float resolution)
	 	{
			double bandPower = 0;

			short j = 0;

			j = minIndex;
		 	// Starts from the first bin and keeps the largest value, so the band value is a peak,
		 	// not a sum. If minIndex exceeds maxIndex, only the first bin is returned.
		 	bandPower = powerspectrum[j];
			j = (short) (minIndex + 1);
			
			for (; j <= maxIndex; j++)
			{
			    if (powerspectrum[j] > bandPower)
				{
				    bandPower = powerspectrum[j];
				}
			}
			
			return bandPower;
	 	}
	 }
}

/*
 * Turns the first 28672 raw ADC samples (56 s at 512 Hz) into a feature vector for a prediction
 * model. TF_prepareForPredictionModel converts the samples to double and hands them to
 * TF_preprocessing, which runs four stages in a fixed order: a linear detrend, an order-5
 * Butterworth band-pass built by Butter and applied forward and backward by filtfilt,
 * wavelet-based removal of large components in TF_eyeblink_v2, and a device-dependent amplitude
 * scale. The cleaned signal then goes to TF_FEATUREEXTRACTION, and its outputs are packed into one
 * array in a fixed order. Butter's coefficient pair feeds filtfilt directly, and ISWT reads the
 * same row layout that SWT writes (details first, approximation last). The helper classes keep
 * intermediate arrays in fields that each call replaces.
 */
using System;
namespace RalvoVia.ThinkGear.Algorithms
{
public class TF_PREPROCESSING
{
	/// <summary>
	/// raw1 through raw4 hold the outputs of TF_preprocessing's stages: detrended, band-passed,
	/// wavelet-cleaned and scaled. Each call replaces them, and the array returned is the same
	/// object as raw4.
	/// </summary>
	private double[] raw1;
	/// <summary>
	/// B and A receive Butter's numerator and denominator. Both have 11 entries for the order-5
	/// band-pass built here.
	/// </summary>
	private double[] B;
	private double[] A;
	private double[] raw2;
	private double[] raw3;
	private double[] raw4;
	private double[] butter_frequency;
	private Butter_Return butter_output;

	/// <summary>
	/// Requires input_raw_adc to hold at least enough_data = 56 * 512 = 28672 samples; samples past
	/// that are ignored, and a shorter array throws IndexOutOfRangeException in the copy loop.
	/// device is passed through only to choose the amplitude scale.
	/// </summary>
	public double[] TF_prepareForPredictionModel(short[] input_raw_adc, TGsensorType device)
	{
		int fs = 512;
		int epoch = 2;
		int overlap = 1;
		int enough_data = 56 * fs;

		//################ short to double conversion ###################
		double[] input_raw_adc_temp = new double[enough_data];
		for (int j = 0; j < enough_data; j++)
		{
			input_raw_adc_temp[j] = input_raw_adc[j];
		}

		//----------- Preprocessing -------------
		TF_PREPROCESSING preprocess = new TF_PREPROCESSING();
		double[] y = preprocess.TF_preprocessing(input_raw_adc_temp, fs, device);

		//--------- Feature Extraction ---------
		TF_FEATUREEXTRACTION TF_FEE = new TF_FEATUREEXTRACTION();
		TF_FEATUREEXTRACTION.FeatureExtrationReturn feaExtRet = TF_FEE.TF_featureextraction(y, fs, epoch, overlap);

		double HJ_Activity_temp = feaExtRet.hjorth_activity;
		double HJ_Mobility_temp = feaExtRet.hjorth_mobility;
		double HJ_Complexity_temp = feaExtRet.hjorth_complexity;

		double[] BP_row_MEAN_temp = feaExtRet.bp_row_mean;
		double[] RBP_row_MEAN_temp = feaExtRet.rbp_row_mean;

		double[] BP_activity_temp = feaExtRet.bp_activity;
		double[] BP_mobility_temp = feaExtRet.bp_mobility;
		double[] BP_complexity_temp = feaExtRet.bp_complexity;

		// Layout of the result: band-power means first, then the three Hjorth scalars (activity,
		// mobility, complexity, counted by the three ones), then the per-band activity, mobility
		// and complexity arrays. With 5 entries per array this gives 5 + 3 + 5 + 5 + 5 = 23
		// values, with Hjorth activity at index 5; reordering the copies below moves every later
		// slot.
		int full_extracted_feature_length = BP_row_MEAN_temp.Length + 1 + 1 + 1 + BP_activity_temp.Length + BP_mobility_temp.Length + BP_complexity_temp.Length;
		double[] extracted_feature_full_temp = new double[full_extracted_feature_length];


		// t_fe is the write position shared by all the copy loops. After the last loop it equals
		// full_extracted_feature_length.
		int t_fe = 0;
		for (int j = 0; j < BP_row_MEAN_temp.Length; j++)
		{
			extracted_feature_full_temp[t_fe] = BP_row_MEAN_temp[j];
			t_fe++;
		}

		extracted_feature_full_temp[t_fe] = HJ_Activity_temp;
		t_fe++;
		extracted_feature_full_temp[t_fe] = HJ_Mobility_temp;
		t_fe++;
		extracted_feature_full_temp[t_fe] = HJ_Complexity_temp;
		t_fe++;


		for (int j = 0; j < BP_activity_temp.Length; j++)
		{
			extracted_feature_full_temp[t_fe] = BP_activity_temp[j];
			t_fe++;
		}

		for (int j = 0; j < BP_mobility_temp.Length; j++)
		{
			extracted_feature_full_temp[t_fe] = BP_mobility_temp[j];
			t_fe++;
		}

		for (int j = 0; j < BP_complexity_temp.Length; j++)
		{
			extracted_feature_full_temp[t_fe] = BP_complexity_temp[j];
			t_fe++;
		}



		return extracted_feature_full_temp;
	}

	///	<summary>
	///	(Removal of Trends). This function removes the linear trend </summary>
	///	<param name="raw_adc"> This is the raw eeg data that needs to be preprocessed.</param>
	///	<param name="fs"> Sampling frequency </param>
	///	<returns> This method returns filtered data.</returns>
	public double[] TF_preprocessing(double[] raw_adc, int fs, TGsensorType device)
	{
		//------------ Removal of TRENDS -----------
		Detrend detrend = new Detrend();
		// Subtracts the least-squares line fitted over all samples, so the filter input has no
		// offset and no linear slope.
		raw1 = detrend.removeLinearTrend(raw_adc);

		//------------ Bandpass filtering -----------
		Butter butter_obj = new Butter();
		// Cutoffs are normalized to 256, half of the 512 Hz rate set by
		// TF_prepareForPredictionModel, so the pass band is 0.5 to 45 Hz (0.5/256 ≈ 0.00195,
		// 45/256 ≈ 0.1758). The fs argument does not enter this computation.
		butter_frequency = new double[2];
		butter_frequency[0] = 0.5 / 256.0;
		butter_frequency[1] = 45.0 / 256.0;

		// Order 5 gives 2*5+1 = 11 coefficients per polynomial, which sets filtfilt's padding at
		// 3*(11-1) = 30 samples on each side.
		butter_output = butter_obj.ButterworthBandPassFilter(5, butter_frequency);

		B = butter_output.B;
		A = butter_output.A;

		//Applying the Filter (Zero Phase)
		filtfilt FiltFilt = new filtfilt();
		// Filtering forward and then backward cancels the phase delay, so the output stays aligned
		// in time with raw1.
		raw2 = FiltFilt.ZeroPhaseFiltering(B, A, raw1);

		//%##################### TF_eyeblink_v2.m ####################################
		TF_eyeblink_v2 eyeblink = new TF_eyeblink_v2();
		raw3 = eyeblink.eyeblinkv2_fun(raw2);

		raw4 = new double[raw3.Length];

		// For BMD each value is multiplied by 18.3/128, so 128 becomes 18.3. Otherwise it is
		// multiplied by 0.00048828125 and divided by 2000, so 2000 becomes 0.00048828125. The
		// device test sits inside the loop, but it takes the same branch for every sample.
		for (int j = 0; j < raw4.Length; j++)
		{
			if (device == TGsensorType.BMD)
			{
				raw4[j] = raw3[j] * 18.3 / 128.0;
			}
			else
			{
				raw4[j] = ((raw3[j] * 0.00048828125) / 2000);
			}
		}

		return raw4;
	}


	/// <summary>
	/// Fits y ≈ a + b·x by ordinary least squares with x = 1..n and returns the residuals as a new
	/// array, leaving y unchanged. Worked example: y = {2,4,6} gives Σx=6, Σx²=14, Σy=12, Σxy=28
	/// and a denominator of 3·14−36 = 6, so a = 0, b = 2 and every residual is 0. For n = 1 the
	/// denominator is 0 and the single output is NaN; for n = 0 an empty array is returned.
	/// </summary>
	public class Detrend
	{
		/// <summary>
		/// These fields are scratch space. filtered is reallocated on each call, so an array
		/// returned earlier is not overwritten by a later call on the same instance; eyeblinkv2_fun
		/// detrends twice with one object.
		/// </summary>
		private double summed;
		private double[] multiplied;
		private double[] squared;
		private double[] filtered;
		private double[] x;
		private double a, b;
		int i, n;

		public double[] removeLinearTrend(double[] y)
		{
			n = y.Length;
			filtered = new double[n];
			x = new double[n];

			i = 0;
			while (i < n)
			{
				x[i] = (i + 1);
				i++;
			}

			// a is the intercept and b the slope from the closed-form normal equations. They share
			// the denominator n·Σx² − (Σx)², which for x = 1..n is zero only when n ≤ 1.
			a = (((sum(y) * sum(square(x))) - (sum(x) * sum(multiply(x, y)))) / ((n * sum(square(x))) - Math.Pow(sum(x), 2)));
			b = (((n * sum(multiply(x, y))) - (sum(x) * sum(y))) / ((n * sum(square(x))) - Math.Pow(sum(x), 2)));

			i = 0;
			while (i < n)
			{
				// i + 1.0 matches the 1-based x values used in the fit.
				filtered[i] = y[i] - (a + (b * (i + 1.0)));
				i++;
			}

			return filtered;
		}

		/// <summary>
		/// summed is a field, and each call resets it to 0 before accumulating.
		/// </summary>
		private double sum(double[] array)
		{
			summed = 0.0;

			for (int j = 0; j < array.Length; j++)
			{
				summed = summed + array[j];
			}
			return summed;
		}

		/// <summary>
		/// Element-wise product sized by array1, so array2 must be at least as long.
		/// </summary>
		private double[] multiply(double[] array1, double[] array2)
		{
			multiplied = new double[array1.Length];

			for (int j = 0; j < array1.Length; j++)
			{
				multiplied[j] = array1[j] * array2[j];
			}

			return multiplied;
		}

		private double[] square(double[] array)
		{
			squared = new double[array.Length];

			for (int j = 0; j < array.Length; j++)
			{
				squared[j] = Math.Pow(array[j], 2);
			}

			return squared;
		}
	}


	/// <summary>
	/// Designs band-pass Butterworth coefficients from cutoffs normalized so that 1.0 is half the
	/// sampling rate. The numerator has the shape (1 − z⁻²)ⁿ with a gain factor, and the
	/// denominator comes from multiplying n complex pole trinomials.
	/// </summary>
	public class Butter
	{
		/// <summary>
		/// −j, used to form e^(−j·ω·k) when the numerator gain is evaluated.
		/// </summary>
		static Complex negativeImaginaryUnit = new Complex(0.0, -1.0);

		/// <summary>
		/// The denominator is computed first because the numerator's gain scaling evaluates both
		/// polynomials. NumC is returned as B and DenomC as A.
		/// </summary>
		public Butter_Return ButterworthBandPassFilter(int FilterOrder, double[] CutoffFrequency)
		{
			double Lcutoff = CutoffFrequency[0];
			double Ucutoff = CutoffFrequency[1];

			double[] DenomC = ComputeDenCoeffs(FilterOrder, Lcutoff, Ucutoff);
			double[] NumC = ComputeNumCoeffs(FilterOrder, Lcutoff, Ucutoff, DenomC);

			return new Butter_Return(NumC, DenomC);
		}


		/// <summary>
		/// Returns the binomial coefficients C(n,i) for i = 0..n. It fills the first half with the
		/// recurrence C(n,i) = C(n,i−1)·(n−i+1)/i and mirrors it, so n = 5 gives 1, 5, 10, 10, 5,
		/// 1. The fixed writes to LpC[1] and LpC[n−1] need n ≥ 1.
		/// </summary>
		private double[] ComputeLP(int n)
		{
			double[] LpC = new double[n + 1];
			LpC[0] = 1;
			LpC[1] = n;

			int m = n / 2;

			for (int i = 2; i <= m; i++)
			{
				LpC[i] = (((n - i) + 1) * LpC[i - 1]) / i;
				LpC[n - i] = LpC[i];
			}

			LpC[n - 1] = n;
			LpC[n] = 1;

			return LpC;
		}

		/// <summary>
		/// Flips the sign of the odd-index binomials, giving the coefficients of (1 − z⁻¹)ⁿ; n = 5
		/// gives 1, −5, 10, −10, 5, −1.
		/// </summary>
		private double[] ComputeHP(int n)
		{
			double[] HpC = ComputeLP(n);

			if (HpC == null)
			{
				return null;
			}

			for (int i = 0; i <= n; i++)
			{
				if ((i % 2) != 0)
				{
					HpC[i] = -HpC[i];
				}
			}

			return HpC;
		}

		/// <summary>
		/// Multiplies n factors (z² + bᵢz + cᵢ). Their complex coefficients are stored as
		/// interleaved real/imaginary pairs, 2n doubles each in b and c. The result holds 2n
		/// complex coefficients (4n doubles) in descending powers, starting below the implied
		/// leading 1.
		/// </summary>
		private double[] TrinomialMultiply(int n, double[] b, double[] c)
		{
			double[] temp = new double[4 * n];

			if (temp == null)
			{
				return null;
			}

			temp[2] = c[0];
			temp[3] = c[1];
			temp[0] = b[0];
			temp[1] = b[1];

			// Each pass folds in factor i. j runs downward so that every update reads entries j−1
			// and j−2 before the same pass overwrites them; entries 0 and 1 are updated last for
			// the same reason.
			for (int i = 1; i < n; i++)
			{
				// The new lowest-order coefficient is cᵢ times the previous lowest one, a complex
				// product written out as real and imaginary parts.
				temp[2 * (2 * i + 1)] = temp[2 * (2 * i + 1)] + (c[2 * i] * temp[2 * (2 * i - 1)]) - (c[2 * i + 1] * temp[2 * (2 * i - 1) + 1]);
				temp[(2 * (2 * i + 1)) + 1] = temp[2 * (2 * i + 1) + 1] + (c[2 * i] * temp[2 * (2 * i - 1) + 1]) + (c[2 * i + 1] * temp[2 * (2 * i - 1)]);

				for (int j = 2 * i; j > 1; j--)
				{
					temp[2 * j] = temp[2 * j] + (b[2 * i] * temp[2 * (j - 1)]) - (b[2 * i + 1] * temp[2 * (j - 1) + 1]) + (c[2 * i] * temp[2 * (j - 2)]) - (c[2 * i + 1] * temp[2 * (j - 2) + 1]);
					temp[2 * j + 1] = temp[2 * j + 1] + (b[2 * i] * temp[2 * (j - 1) + 1]) + (b[2 * i + 1] * temp[2 * (j - 1)]) + (c[2 * i] * temp[2 * (j - 2) + 1]) + (c[2 * i + 1] * temp[2 * (j - 2)]);
				}

				temp[2] = temp[2] + (b[2 * i] * temp[0]) - (b[2 * i + 1] * temp[1]) + c[2 * i];
				temp[3] = temp[3] + (b[2 * i] * temp[1]) + (b[2 * i + 1] * temp[0]) + c[2 * i + 1];
				temp[0] = temp[0] + b[2 * i];
				temp[1] = temp[1] + b[2 * i + 1];
			}

			return temp;
		}

		/// <summary>
		/// Spreads (1 − z⁻¹)ⁿ onto the even indices to form (1 − z⁻²)ⁿ, so n = 5 gives the 11
		/// entries 1,0,−5,0,10,0,−10,0,5,0,−1. It then rescales them so that at the pre-warped
		/// centre frequency sfreq the sums Σ coeffᵢ·cos(sfreq·i) of numerator and denominator are
		/// equal.
		/// </summary>
		private double[] ComputeNumCoeffs(int n, double Lcutoff, double Ucutoff, double[] DenC)
		{
			double[] indexh = new double[2 * n + 1];
			for (int i = 0; i < indexh.Length; i++)
			{
				indexh[i] = i;
			}

			double[] NumCp = new double[2 * n + 1];

			if (NumCp == null)
			{
				return null;
			}
			CVector h = new CVector(2 * n + 1);

			double[] Ncoeff = ComputeHP(n);
			if (Ncoeff == null)
			{
				return null;
			}

			// The loop stops before i = n, so the last even slot is set separately; the odd slots
			// stay zero.
			for (int i = 0; i < n; i++)
			{
				NumCp[2 * i] = Ncoeff[i];
				NumCp[2 * i + 1] = 0.0;
			}

			NumCp[2 * n] = Ncoeff[n];

			double[] cp = new double[2];
			// Pre-warps each cutoff as 4·tan(π·f/2), and sfreq = 2·atan(√(cp0·cp1)/4) maps their
			// geometric mean back. With 0.5/256 and 45/256: cp0 ≈ 0.01227, cp1 ≈ 1.1335 and sfreq
			// ≈ 0.0589 rad, about 4.8 Hz at 512 Hz.
			cp[0] = 4 * Math.Tan(Math.PI * Lcutoff / 2);
			cp[1] = 4 * Math.Tan(Math.PI * Ucutoff / 2);

			double sfreq = 2 * Math.Atan2(Math.Sqrt(cp[0] * cp[1]), 4.0);

			for (int i = 0; i < indexh.Length; i++)
			{
				h[i] = Complex.CExp(Complex.CMultipleValue(Complex.CMultipleValue(negativeImaginaryUnit, sfreq), indexh[i]));
			}

			// Only real parts are summed. The ratio botsum/topsum is then applied uniformly to
			// every numerator coefficient.
			double topsum = 0;
			double botsum = 0;
			for (int i = 0; i < indexh.Length; i++)
			{
				topsum = topsum + (Complex.CMultipleValue(h[i], NumCp[i])).Real;
				botsum = botsum + (Complex.CMultipleValue(h[i], DenC[i])).Real;
			}

			double[] NumCoeffs = new double[NumCp.Length];

			for (int i = 0; i < indexh.Length; i++)
			{
				NumCoeffs[i] = NumCp[i] * botsum / topsum;
			}

			return NumCoeffs;
		}

		/// <summary>
		/// T and r come from the centre and half-width of the band on the normalized scale. sr2 and
		/// cr2 are sin(2r) and cos(2r) by the double-angle identities. Each analog pole angle θ =
		/// π(2i+1)/(2n) (π/10, 3π/10, π/2, 7π/10, 9π/10 for n = 5) gives one complex trinomial,
		/// with pole_b as its linear term and pole_a as its constant term.
		/// </summary>
		private double[] ComputeDenCoeffs(int n, double Lcutoff, double Ucutoff)
		{
			double T, r;

			double[] pole_a = new double[2 * n];
			double[] pole_b = new double[2 * n];

			T = Math.Cos(Math.PI * (Ucutoff + Lcutoff) / 2);
			r = Math.PI * (Ucutoff - Lcutoff) / 2;

			double sr = Math.Sin(r);
			double cr = Math.Cos(r);

			double sr2 = 2 * sr * cr;
			double cr2 = 2 * cr * cr - 1;

			for (int i = 0; i < n; i++)
			{
				double theta = Math.PI * (2 * i + 1) / (2 * n);

				double sp = Math.Sin(theta);
				double cp = Math.Cos(theta);

				double x = 1 + sr2 * sp;

				pole_a[2 * i] = cr2 / x;
				pole_a[2 * i + 1] = sr2 * cp / x;

				pole_b[2 * i] = -2 * T * (cr + sr * sp) / x;
				pole_b[2 * i + 1] = -2 * T * sr * cp / x;
			}

			// Acof holds 2n complex coefficients, and only their real parts (even indices) are
			// kept, placed after DenCoeffs[0] = 1. So DenCoeffs[i] = Acof[2(i−1)] for i = 1..2n,
			// and the two explicit assignments for indices 1 and 2 follow that same rule.
			double[] Acof = TrinomialMultiply(n, pole_b, pole_a);

			double[] DenCoeffs = new double[2 * n + 1];
			DenCoeffs[1] = Acof[0];
			DenCoeffs[0] = 1.0;
			DenCoeffs[2] = Acof[2];

			for (int i = 3; i <= 2 * n; i++)
			{
				DenCoeffs[i] = Acof[2 * (i - 1)];
			}

			return DenCoeffs;
		}


	}

	/// <summary>
	/// Holds the filter pair, with B as the numerator and A as the denominator. The arrays are
	/// stored by reference, so changes made through one holder are seen by all.
	/// </summary>
	public class Butter_Return
	{
		protected double[] _B;
		protected double[] _A;

		public Butter_Return(double[] B, double[] A)
		{
			_B = B;
			_A = A;
		}

		public double[] B
		{
			get { return _B; }
		}
		public double[] A
		{
			get { return _A; }
		}
	}

	/// <summary>
	/// Small mutable complex number used in the filter design.
	/// </summary>
	public struct Complex
	{
		private double real;
		private double imag;

		public double Real
		{
			set { real = value; }
			get { return real; }
		}

		public double Imag
		{
			set { imag = value; }
			get { return imag; }
		}
		//	"constructor", 設定初使值
		public Complex(double x, double y)
		{
			real = x;
			imag = y;
		}

		public static Complex CZero = new Complex(0, 0);
		public static Complex CInfinity = new Complex(double.PositiveInfinity, double.PositiveInfinity);

		/// <summary>
		/// Dividing by 0 returns CInfinity, so even 0/0 gives (∞, ∞) rather than NaN.
		/// </summary>
		public static Complex operator /(Complex z, double x)
		{
			if (x == 0)
			{
				return CInfinity;
			}

			double r1 = z.real / x;
			double r2 = z.imag / x;
			return new Complex(r1, r2);
		}

		public static Complex CMultipleValue(Complex z, double x)
		{
			return new Complex(z.real * x, z.imag * x);
		}

		public static double CNorm(Complex z)
		{
			return Math.Sqrt(z.real * z.real + z.imag * z.imag);
		}

		/// <summary>
		/// e^(a+jb) = eᵃ(cos b + j sin b). With a = 0, as in ComputeNumCoeffs, the result lies on
		/// the unit circle.
		/// </summary>
		public static Complex CExp(Complex z)
		{
			double a = z.real;
			double b = z.imag;
			double r = Math.Exp(a);

			return new Complex(r * Math.Cos(b), r * Math.Sin(b));
		}

		/// <summary>
		/// ln|z| plus the angle from Math.Atan2, which is the principal logarithm.
		/// </summary>
		public static Complex CLog(Complex z)
		{
			return new Complex(Math.Log(CNorm(z)), Math.Atan2(z.imag, z.real));
		}

		/// <summary>
		/// Computed as exp(log(z)/2), so z = −4 gives about (0, 2). For z = 0 the log's real part
		/// is −∞ and the result is (0, 0).
		/// </summary>
		public static Complex CSqrt(Complex z)
		{
			return CExp(CLog(z) / 2);
		}
	}

	/// <summary>
	/// The size constructor fills every slot with CZero. The array constructor wraps the given
	/// array without copying, so writes through the indexer show up in the caller's array.
	/// </summary>
	public struct CVector
	{
		int ndim;
		Complex[] vector;

		public CVector(int ndim)
		{
			this.ndim = ndim;
			vector = new Complex[ndim];
			for (int i = 0; i < ndim; i++)
			{
				vector[i] = Complex.CZero;
			}
		}
		public CVector(Complex[] cv)
		{
			this.ndim = cv.Length;
			vector = cv;
		}
		public Complex this[int i]
		{
			set
			{
				vector[i] = value;
			}
			get
			{
				if (i < 0 || i > ndim)
				{
					throw new Exception("i is out of range");
				}
				return vector[i];
			}
		}
		public int GetVectorSize
		{
			get { return ndim; }
		}
	}

	/// <summary>
	/// Forward-backward IIR filtering. The signal is padded at both ends, filtered with a
	/// steady-state initial state, reversed, filtered again with a fresh initial state, reversed
	/// back, and trimmed of its padding. b and a must have the same length, and a[0] is taken to be
	/// 1, as Butter produces.
	/// </summary>
	public class filtfilt
	{
		public double[] ZeroPhaseFiltering(double[] b, double[] a, double[] data)
		{
			int nfilt = (int)select_max(b.Length, a.Length);

			// ntrans, the pad length on each side, is three times the filter order: 30 for the
			// 11-tap filters here, giving an extended signal of nData + 60 samples.
			int ntrans = 3 * (nfilt - 1);

			//# Length of the data
			int nData = data.Length;

			// A short signal or a filter of fewer than 2 taps only prints a message, and execution
			// continues.
			if ((nData <= ntrans) | (nfilt < 2))
			{
				Console.WriteLine("Data must have length more than 3 times filter order.");
			}

			int nExt = 2 * ntrans + nData;

			double[] x = new double[nExt];

			// Odd reflection about the first sample: pad value k is 2·data[0] − data[ntrans − k],
			// so with ntrans = 30 it runs from 2·data[0] − data[30] to 2·data[0] − data[1]. The
			// end pad mirrors the same way about data[nData − 1], using data[nData − 2] back to
			// data[nData − 31].
			int k = 0;
			for (int i = ntrans + 1; i >= 2; i--)
			{
				x[k] = 2.0 * data[0] - data[i - 1];
				k++;
			}
			for (int i = 0; i < nData; i++)
			{
				x[k] = data[i];
				k++;
			}
			for (int i = nData - 1; i >= nData - ntrans; i--)
			{
				x[k] = 2.0 * data[nData - 1] - data[i - 1];
				k++;
			}

			// casMat and casMatY form an (nfilt−1)-square system whose solution zi is the filter
			// state after a long run of input 1. Row 0 is [1 + a1, −1, 0, …]; row i has a[i+1] in
			// column 0, 1 on the diagonal and −1 to its right. The right-hand side is b[i+1] −
			// a[i+1]·b[0].
			double[,] casMat = new double[ntrans / 3, ntrans / 3];
			double[] casMatY = new double[ntrans / 3];

			for (int i = 0; i < ntrans / 3; i++)
			{
				if (i == 0)
				{
					casMat[0, 0] = 1.0 + a[1];
				}
				else
				{
					casMat[i, 0] = a[i + 1];
					casMat[i, i] = 1.0;
				}
				if (i <= (ntrans / 3) - 2)
				{
					casMat[i, i + 1] = -1.0;
				}
			}

			for (int i = 0; i < ntrans / 3; i++)
			{
				casMatY[i] = b[i + 1] - (a[i + 1] * b[0]);
			}

			double[] zi = GaussMethod((ntrans / 3), casMat, casMatY);

			double[] zind = new double[zi.Length];

			// Scaling zi by the first padded sample starts the filter as if that value had been
			// held forever, which keeps a start-up step out of the output.
			for (int i = 0; i < zi.Length; i++)
			{
				zind[i] = zi[i] * x[0];
			}

			double[] tmp_bb = new double[b.Length];
			double[] tmp_aa = new double[a.Length];

			for (int i = 0; i < tmp_bb.Length; i++)
			{
				tmp_bb[i] = b[i];
			}
			for (int i = 0; i < tmp_aa.Length; i++)
			{
				tmp_aa[i] = a[i];
			}

			double[] yy = Applyfilter(tmp_bb, tmp_aa, x, zind);

			double[] Y;
			Y = timereverse(yy);

			// The second pass runs on the reversed forward output, so its state is scaled by Y[0],
			// the last sample of the forward pass.
			double[] zfi = new double[zi.Length];
			for (int i = 0; i < zi.Length; i++)
			{
				zfi[i] = zi[i] * Y[0];
			}

			double[] tmp_bbb;
			double[] tmp_aaa;

			tmp_bbb = new double[b.Length];
			tmp_aaa = new double[a.Length];

			for (int i = 0; i < b.Length; i++)
			{
				tmp_bbb[i] = b[i];
			}
			for (int i = 0; i < a.Length; i++)
			{
				tmp_aaa[i] = a[i];
			}

			double[] yyy = Applyfilter(tmp_bbb, tmp_aaa, Y, zfi);

			//Removing Zero-Phase Filter Transients....
			double[] Y2 = timereverse(yyy);

			// Samples ntrans through ntrans + nData − 1 line up with data, so the output has
			// exactly data.Length values.
			double[] y = new double[data.Length];
			int yind = 0;
			for (int i = 0; i < Y.Length; i++)
			{
				if ((i >= ntrans) & (i < ntrans + nData))
				{
					y[yind] = Y2[i];
					yind++;
				}
			}

			return y;
		}

		//function to apply filter
		private double[] Applyfilter(double[] bb, double[] aa, double[] xx, double[] zzi)
		{
			// Runs the difference equation y[i] = Σ bb[j]·xx[i−j] − Σ aa[j]·y[i−j] with aa[0]
			// taken as 1. For the first zzi.Length outputs the sums stop at index i and zzi[i] is
			// added, which matches how an initial state feeds a transposed direct-form filter.
			double[] y = new double[xx.Length];
			for (int i = 0; i < xx.Length; i++)
			{
				for (int j = 0; i >= j & j < zzi.Length; j++)
				{
					y[i] = y[i] + (bb[j] * xx[i - j]) - (aa[j] * y[i - j]);
				}
			}

			double[] y1 = new double[y.Length];
			// y[0] equals bb[0]·xx[0] here, so the first output is bb[0]·xx[0] + zzi[0].
			y1[0] = y[0] + zzi[0];

			for (int i = 1; i < zzi.Length; i++)
			{
				double p1 = 0;
				double p2 = 0;
				for (int j = 0; i >= j & j < zzi.Length; j++)
				{
					p1 = p1 + (bb[j] * xx[i - j]);
				}
				for (int j = 1; i >= j & j < zzi.Length; j++)
				{
					p2 = p2 + (aa[j] * y1[i - j]);
				}

				y1[i] = p1 - p2 + zzi[i];
			}

			// From here on the full equation applies: bb needs zzi.Length + 1 entries, and the
			// feedback sum starts at aa[1].
			for (int i = zzi.Length; i < y.Length; i++)
			{
				for (int j = 0; j < zzi.Length + 1; j++)
				{
					y1[i] = y1[i] + bb[j] * xx[i - j];
				}
				for (int j = 0; j < zzi.Length; j++)
				{
					y1[i] = y1[i] - aa[j + 1] * y1[i - j - 1];
				}
			}

			return y1;
		}

		//#function to select the maximum value in between a and b.
		private static double select_max(double a, double b)
		{
			// Returns a only when it is strictly larger, so a tie yields b.
			if (a > b)
			{
				return a;
			}
			else
			{
				return b;
			}
		}

		//#function to reverse the signal in the time-domain
		private static double[] timereverse(double[] data)
		{
			// Returns a new reversed array and leaves the input as it is.
			double[] rev_data = new double[data.Length];
			for (int i = 0; i < data.Length; i++)
			{
				rev_data[i] = data[data.Length - 1 - i];
			}

			return rev_data;
		}


		//#function to solve the linear equation using Gauss-method.
		private double[] GaussMethod(int n, double[,] Gauss_input1, double[] Gauss_input2)
		{
			// Solves Gauss_input1 · z = Gauss_input2 by Gaussian elimination with partial pivoting
			// on an n×(n+1) augmented copy, so the inputs are not modified. Each pivot row is
			// divided by its pivot to make the diagonal 1, which is why back substitution needs no
			// division. A zero pivot after the row swaps yields infinities or NaN, and n must be
			// at least 1.
			double r;
			double[] Gauss_output = new double[n];
			double[,] B = new double[n, n + 1];

			for (int i = 0; i < n; i++)
			{
				for (int j = 0; j < n; j++)
				{
					B[i, j] = Gauss_input1[i, j];
				}
			}

			for (int i = 0; i < n; i++)
			{
				B[i, n] = Gauss_input2[i];
			}

			for (int k = 0; k < n; k++)
			{
				selectMainElement(n, k, B);
				r = B[k, k];

				for (int j = k; j <= n; j++)
				{
					B[k, j] = B[k, j] / r;
				}

				for (int i = k + 1; i < n; i++)
				{
					r = B[i, k];
					for (int j = k; j <= n; j++)
					{
						B[i, j] = B[i, j] - r * B[k, j];
					}
				}
			}

			Gauss_output[n - 1] = B[n - 1, n];

			for (int i = n - 1; i >= 0; i--)
			{
				Gauss_output[i] = B[i, n];

				for (int j = i + 1; j < n; j++)
				{
					Gauss_output[i] = Gauss_output[i] - B[i, j] * Gauss_output[j];
				}
			}

			return Gauss_output;
		}


		/// <summary>
		/// Swaps row k with the row at or below it that has the largest |value| in column k, taking
		/// the first such row on ties. Only columns k..n are swapped, because the elimination has
		/// already set the earlier columns to exactly zero in those rows.
		/// </summary>
		private static void selectMainElement(int n, int k, double[,] a)
		{
			double temp;
			double max = Math.Abs(a[k, k]);
			int index = k;
			for (int i = k + 1; i < n; i++)
			{
				if (max < Math.Abs(a[i, k]))
				{
					max = Math.Abs(a[i, k]);
					index = i;
				}
			}
			if (index != k)
			{
				for (int j = k; j <= n; j++)
				{
					temp = a[k, j];
					a[k, j] = a[index, j];
					a[index, j] = temp;
				}
			}
		}
	}

	/// <summary>
	/// Removes large components from a signal. It zero-pads to a power of two, applies a 5-level
	/// stationary wavelet transform, zeroes coefficients above per-level limits, inverts the
	/// transform, then detrends the result and cuts it back to the input length.
	/// </summary>
	public class TF_eyeblink_v2
	{
		public double[] eyeblinkv2_fun(double[] data)
		{
			//--- eyeblink program
			int len1 = data.Length;
			// The padded length is the next power of two: 28672 samples give log2 ≈ 14.81, power
			// 15 and N = 32768, so 4096 zeros follow the data. ISWT's even split of each phase
			// depends on this.
			int power = (int)Math.Ceiling(Math_Log2(len1));
			int N = (int)Math.Pow(2, power);
			double[] dx = new double[N];
			int datLength = data.Length;

			for (int i = 0; i < datLength; i++)
			{
				dx[i] = data[i];
			}
			int inputLength = dx.Length;
			// ep1 is copied before SWT_Fun runs because that method overwrites its input array,
			// level by level, with approximation coefficients.
			double[] ep1 = new double[inputLength];

			for (int i = 0; i < ep1.Length; i++)
			{
				ep1[i] = dx[i];
			}
			//    level 5 decomposition
			SWT first = new SWT();
			double[,] data1 = first.SWT_Fun(dx, 5, "coif3");
			// data1 has 6 rows and N columns: detail levels 1 to 5 in rows 0 to 4 and the level-5
			// approximation in row 5.
			int numRow = data1.GetUpperBound(0) + 1;
			int numCol = data1.GetUpperBound(1) + 1;
			double[,] threshold = new double[numRow, numCol];

			// hard thresholding
			for (int i = 0; i < numCol; i++)
			{
				// Coefficients whose magnitude exceeds the row's limit are set to zero, and
				// smaller ones are kept. The limits rise by row (87, 120, 188, 253, 477, then 1207
				// for the approximation). Columns from len1 on, which correspond to the padding,
				// are kept unchanged.
				if (i < len1 & Math.Abs(data1[0, i]) > 87)
				{
					threshold[0, i] = 0;
				}
				else
				{
					threshold[0, i] = data1[0, i];
				}
			}
			for (int i = 0; i < numCol; i++)
			{
				if (i < len1 & Math.Abs(data1[1, i]) > 120)
				{
					threshold[1, i] = 0;
				}
				else
				{
					threshold[1, i] = data1[1, i];
				}
			}
			for (int i = 0; i < numCol; i++)
			{
				if (i < len1 & Math.Abs(data1[2, i]) > 188)
				{
					threshold[2, i] = 0;
				}
				else
				{
					threshold[2, i] = data1[2, i];
				}
			}
			for (int i = 0; i < numCol; i++)
			{
				if (i < len1 & Math.Abs(data1[3, i]) > 253)
				{
					threshold[3, i] = 0;
				}
				else
				{
					threshold[3, i] = data1[3, i];
				}
			}
			for (int i = 0; i < numCol; i++)
			{
				if (i < len1 & Math.Abs(data1[4, i]) > 477)
				{
					threshold[4, i] = 0;
				}
				else
				{
					threshold[4, i] = data1[4, i];
				}
			}
			for (int i = 0; i < numCol; i++)
			{
				if (i < len1 & Math.Abs(data1[5, i]) > 1207)
				{
					threshold[5, i] = 0;
				}
				else
				{
					threshold[5, i] = data1[5, i];
				}
			}
			ISWT second = new ISWT();
			double[] dendata = second.ISWT_Fun(threshold);
			Detrend det = new Detrend();

			// Both du (the padded input) and de (the cleaned signal) are detrended over the full
			// padded length, so the fitted line includes the padded tail.
			double[] du = det.removeLinearTrend(ep1);

			double[] de = det.removeLinearTrend(dendata);

			double[] final = new double[du.Length];

			int M = du.Length;

			//Fourer Transform using myFFT Function
			FFT fft = new FFT();
			// Both transforms get a zero imaginary part (final is all zeros) and use M = N points.
			FFTResult ExtractedEEG = fft.calculateFFT(du, final, 1, M);
			FFTResult EEG_Plen_cca = fft.calculateFFT(de, final, 1, M);

			double[] Ex_PlenDecomposed = ExtractedEEG.getPower();
			double[] EP_cca_PLenDe = EEG_Plen_cca.getPower();


			// Only the first len1 samples of de are returned, dropping the padded tail, so the
			// output matches data's length.
			double[] final_P = new double[len1];
			for (int i = 0; i < len1; i++)
			{
				final_P[i] = de[i];
			}


			return final_P;
		}



		/// <summary>
		/// Base-2 logarithm by change of base; log2(32768) = 15.
		/// </summary>
		private double Math_Log2(double log2_input)
		{
			return (Math.Log(log2_input) / Math.Log(2));
		}

		/// <summary>
		/// Undecimated wavelet decomposition. At each level the current approximation is
		/// periodically extended, convolved with both filters and trimmed back to s samples. The
		/// filters are then upsampled with zeros, so every level keeps all s samples.
		/// </summary>
		public class SWT
		{
			double[] lo;
			double[] hi;
			double[] wextend_main;
			double[] xhi_conv;
			double[] xlo_conv;
			double[] xhi_wkeep;
			double[] xlo_wkeep;
			int s;
			double[,] swd;
			double[,] swa;
			double[] output_wextend;
			double[] output_wkeep;
			double[] output_dyadup;
			double[,] output_swt;

			/// <summary>
			/// x is overwritten with the last approximation, and n must be at least 1. Any wname
			/// other than "coif3" prints a message and the coif3 filters are still used. The
			/// filters are reassigned on each call, so a reused instance starts again from the
			/// 18-tap versions.
			/// </summary>
			public double[,] SWT_Fun(double[] x, int n, string wname)
			{
				s = x.Length;
				if (wname != "coif3")
				{
					Console.WriteLine("No such wavelet type");
				}
				//            coif3 lo_D and hi_D
				lo = new double[]{-0.00003459977283621256,-0.00007098330313814125,
				                  0.0004662169601128863,0.001117518770891,
				                  -0.00257451768875,-0.009007976136662,
				                  0.015880544863616,0.034555027573062,
				                  -0.082301927106886,-0.071799821619312,
				                  0.428483476377619,0.793777222625621,
				                  0.405176902409617,-0.061123390002673,
				                  -0.065771911281856,0.023452696141836,
				                  0.007782596427325,-0.003793512864491};
				hi = new double[]{0.003793512864491,0.007782596427325,
				                  -0.023452696141836,-0.065771911281856,
				                  0.061123390002673,0.405176902409617,
				                  -0.793777222625621,0.428483476377619,
				                  0.071799821619312,-0.082301927106886,
				                  -0.034555027573062,0.015880544863616,
				                  0.009007976136662,-0.00257451768875,
				                  -0.001117518770891,0.0004662169601128863,
				                  0.00007098330313814125,-0.00003459977283621256};

				swd = new double[n, s]; //output swd
				swa = new double[n, s]; //output swa

				for (int i = 0; i < n; i++)
				{
					// lf is read after the previous level's dyadup, so it is 18, 36, 72, 144 and
					// 288 for levels 1 to 5. The extension lf/2 grows with it (9 at level 1) and
					// must not exceed x.Length.
					int lf = lo.Length;
					wextend_main = wextend(x, lf / 2);
					xhi_conv = vector_convolution(wextend_main, hi);
					xlo_conv = vector_convolution(wextend_main, lo);
					// The full convolution has s + 2·(lf/2) + lf − 1 samples; keeping s of them
					// from 1-based position lf + 1 aligns the output with the input. At level 1
					// that is s + 35 samples, kept from 0-based index 18.
					xhi_wkeep = wkeep1(xhi_conv, s, (lf + 1));
					xlo_wkeep = wkeep1(xlo_conv, s, (lf + 1));

					for (int k = 0; k < xhi_wkeep.Length; k++)
					{
						swd[i, k] = xhi_wkeep[k];
					}

					for (int k = 0; k < xlo_wkeep.Length; k++)
					{
						swa[i, k] = xlo_wkeep[k];
					}

					// Upsampling puts a zero after every tap, so level i uses taps spaced 2^(i−1)
					// apart.
					lo = dyadup(lo);
					hi = dyadup(hi);
					for (int j = 0; j < x.Length; j++)
					{
						x[j] = swa[i, j];
					}
				}


				// Detail levels go in rows 0..n−1 and the final approximation in row n, the layout
				// ISWT_Fun reads.
				output_swt = new double[n + 1, x.Length];

				for (int i = 0; i < n; i++)
				{
					for (int j = 0; j < x.Length; j++)
					{
						output_swt[i, j] = swd[i, j];
					}
				}

				for (int j = 0; j < x.Length; j++)
				{
					output_swt[n, j] = swa[(n - 1), j];
				}

				return output_swt;
			}


			/// <summary>
			/// Periodic extension by input2 samples on each side, built from a list of 1-based
			/// indices. For length 4 and input2 = 2 the indices are 3,4,1,2,3,4,1,2, giving
			/// x3,x4,x1,x2,x3,x4,x1,x2. An input2 larger than the input length produces an index
			/// below 1 and throws.
			/// </summary>
			private double[] wextend(double[] input1, int input2)
			{
				int lenx = input1.Length;
				double temp1 = lenx - input2 + 1;
				output_wextend = new double[(input1.Length + 2 * input2)];

				for (int i = 0; i < input2; i++)
				{
					output_wextend[i] = temp1;
					temp1++;
				}

				for (int i = 0; i < lenx; i++)
				{
					output_wextend[i + input2] = i + 1;
				}

				for (int i = 0; i < input2; i++)
				{
					output_wextend[i + input2 + lenx] = i + 1;
				}

				double[] data = new double[output_wextend.Length];

				for (int i = 0; i < output_wextend.Length; i++)
				{
					int j = System.Convert.ToInt32(output_wextend[i]);
					data[i] = input1[j - 1];
				}

				return data;
			}

			/// <summary>
			/// Full linear convolution; the output length is inputdata.Length + filterdata.Length −
			/// 1.
			/// </summary>
			private double[] vector_convolution(double[] inputdata, double[] filterdata)
			{
				double[] output_data = new double[inputdata.Length + filterdata.Length - 1];

				for (int i = 0; i < inputdata.Length; i++)
				{
					for (int j = 0; j < filterdata.Length; j++)
					{
						output_data[i + j] = output_data[i + j] + (inputdata[i] * filterdata[j]);
					}
				}
				return output_data;
			}

			/// <summary>
			/// Returns input2 samples starting at 1-based position input3, that is 0-based indices
			/// input3 − 1 through input3 + input2 − 2.
			/// </summary>
			private double[] wkeep1(double[] input1, int input2, int input3)
			{
				output_wkeep = new double[input2];
				int k = 0;

				for (int i = input3 - 1; i <= input3 + input2 - 2; i++)
				{
					output_wkeep[k] = input1[i];
					k++;
				}

				return output_wkeep;
			}

			/// <summary>
			/// Doubles the length, placing the inputs at even indices and leaving the odd ones 0,
			/// so {a,b} becomes {a,0,b,0}.
			/// </summary>
			private double[] dyadup(double[] input_lo)
			{
				int len = 2 * input_lo.Length;
				output_dyadup = new double[len];
				int index = 0;
				for (int i = 0; i < len; i += 2)
				{
					output_dyadup[i] = input_lo[index];
					index++;
				}
				return output_dyadup;
			}
		}

		/// <summary>
		/// Inverts SWT's layout from the coarsest level to the finest. At each level the samples
		/// are split into step = 2^(level−1) interleaved phases. Each phase is rebuilt twice, from
		/// its even-numbered and odd-numbered halves, and the two results are averaged into the
		/// approximation a.
		/// </summary>
		public class ISWT
		{
			double[] output_iswt;
			double[] lo_R;
			double[] hi_R;

			int p;
			int n;
			int lx;
			int lon;

			double[,] d;
			double[] a;
			double[] ind;
			double[] subind1;
			double[] subind2;
			double step;
			double last;

			double[] output_wextend;
			double[] output_wkeep;
			double[] output_dyadup;
			double[] output_idwLOC;
			double[] output_upconvLOC;
			double[] output_summed;
			double[] output_multiple;
			double[] x1;
			double[] x2;
			double[] aa;
			double[] dd;

			/// <summary>
			/// coeff has p rows: the first n = p − 1 are details and the last is the approximation.
			/// a is updated in place and holds the reconstruction once the finest level is done.
			/// </summary>
			public double[] ISWT_Fun(double[,] coeff)
			{
				//coiflet
				lo_R = new double[]{-0.003793512864491,
				                    0.007782596427325,
				                    0.023452696141836,
				                    -0.065771911281856,
				                    -0.061123390002673,
				                    0.405176902409617,
				                    0.793777222625621,
				                    0.428483476377619,
				                    -0.071799821619312,
				                    -0.082301927106886,
				                    0.034555027573062,
				                    0.015880544863616,
				                    -0.009007976136662,
				                    -0.00257451768875,
				                    0.001117518770891,
				                    0.0004662169601128863,
				                    -0.00007098330313814125,
				                    -0.00003459977283621256};
				hi_R = new double[]{-0.00003459977283621256,
				                    0.00007098330313814125,
				                    0.0004662169601128863,
				                    -0.001117518770891,
				                    -0.00257451768875,
				                    0.009007976136662,
				                    0.015880544863616,
				                    -0.034555027573062,
				                    -0.082301927106886,
				                    0.071799821619312,
				                    0.428483476377619,
				                    -0.793777222625621,
				                    0.405176902409617,
				                    0.061123390002673,
				                    -0.065771911281856,
				                    -0.023452696141836,
				                    0.007782596427325,
				                    0.003793512864491};

				p = (coeff.GetUpperBound(0) + 1);
				n = p - 1;
				d = new double[(n), (coeff.GetUpperBound(1) + 1)];
				for (int i = 0; i < n; i++)
				{
					for (int j = 0; j < (coeff.GetUpperBound(1) + 1); j++)
					{
						d[i, j] = coeff[i, j];
					}
				}
				a = new double[(coeff.GetUpperBound(1) + 1)];
				for (int i = 0; i < (coeff.GetUpperBound(1) + 1); i++)
				{
					a[i] = coeff[(p - 1), i];
				}

				n = d.GetUpperBound(0) + 1;
				lx = d.GetUpperBound(1) + 1;

				// Level i uses step = 2^(i−1); for i = 5 the step is 16, giving phases first =
				// 1..16.
				for (int i = n; i > 0; i--)
				{
					step = Math.Pow(2, i - 1);
					last = step;
					for (double first = 1; first <= last; first++)
					{
						int indIndex = 0;
						// ind lists the 1-based positions first, first + step, … up to lx. For lx
						// = 32768, step 16 and first 1 this is 1, 17, …, 32753, which is 2048
						// entries.
						ind = new double[(int)(Math.Floor((lx - first) / step) + 1)];
						for (double j = first; j <= lx; j += step)
						{
							ind[indIndex] = j;
							indIndex++;
						}

						lon = ind.Length;
						indIndex = 0;
						// subind1 takes ind's entries at 0-based positions 0, 2, 4, … and subind2
						// those at 1, 3, 5, …. With lx a power of two, lon = lx/step is even, so
						// each gets lon/2 entries (1024 in the example).
						subind1 = new double[(int)(Math.Floor(((double)lon - 1) / 2) + 1)];
						for (int j = 0; j < lon - 1; j += 2)
						{
							subind1[indIndex] = ind[j];
							indIndex++;
						}

						aa = new double[subind1.Length];
						for (int j = 0; j < subind1.Length; j++)
						{
							int c = (int)subind1[j];
							aa[j] = a[c - 1];
						}

						dd = new double[subind1.Length];
						for (int j = 0; j < subind1.Length; j++)
						{
							int c = (int)subind1[j];
							dd[j] = d[i - 1, c - 1];
						}

						// The even half is inverted with no shift and the odd half with indexvalue
						// −1, which rotates its result right by one sample. Averaging the two
						// (×0.5) gives the phase's new approximation, written back at the
						// positions in ind.
						double[] x1 = idwtLOC(aa, dd, lo_R, hi_R, lon, 0);
						indIndex = 0;

						subind2 = new double[(int)(Math.Floor(((double)lon - 2) / 2) + 1)];
						for (int j = 1; j < lon; j += 2)
						{
							subind2[indIndex] = ind[j];
							indIndex++;
						}

						double[] aa2 = new double[subind2.Length];
						for (int j = 0; j < subind2.Length; j++)
						{
							int c = (int)subind2[j];
							aa2[j] = a[c - 1];
						}

						double[] dd2 = new double[subind2.Length];
						for (int j = 0; j < subind2.Length; j++)
						{
							int c = (int)subind2[j];
							dd2[j] = d[i - 1, c - 1];
						}

						double[] x2 = idwtLOC(aa2, dd2, lo_R, hi_R, lon, -1);

						double[] x3 = multiple_value(sum_array(x1, x2), 0.5);

						for (int j = 0; j < ind.Length; j++)
						{
							int temp = (int)ind[j];
							a[temp - 1] = x3[j];
						}
					}
				}

				output_iswt = new double[a.Length];
				for (int i = 0; i < a.Length; i++)
				{
					output_iswt[i] = a[i];
				}
				return output_iswt;
			}

			/// <summary>
			/// One inverse step: the approximation upsampled and filtered with lo_R, plus the
			/// detail upsampled and filtered with hi_R, each kept at lon samples. Any nonzero
			/// indexvalue rotates the sum right by one, so {s0,s1,s2} becomes {s2,s0,s1}.
			/// </summary>
			private double[] idwtLOC(double[] a, double[] d, double[] lo_R, double[] hi_R, int lon, double indexvalue)
			{
				double[] app = upconvLOC(a, lo_R, lon);
				double[] det = upconvLOC(d, hi_R, lon);

				if (indexvalue == 0)
				{
					output_idwLOC = sum_array(app, det);
				}
				else
				{
					double[] summed = sum_array(app, det);
					output_idwLOC = new double[summed.Length];
					for (int i = 0; i < summed.Length; i++)
					{
						if (i == 0)
						{
							output_idwLOC[i] = summed[summed.Length - 1];
						}
						else
						{
							output_idwLOC[i] = summed[i - 1];
						}
					}
				}
				return output_idwLOC;
			}


			/// <summary>
			/// Element-wise sum sized by array1, so array2 must be at least as long.
			/// </summary>
			private double[] sum_array(double[] array1, double[] array2)
			{
				output_summed = new double[array1.Length];
				for (int i = 0; i < array1.Length; i++)
				{
					output_summed[i] = array1[i] + array2[i];
				}

				return output_summed;
			}

			private double[] multiple_value(double[] array1, double value1)
			{
				output_multiple = new double[array1.Length];

				for (int i = 0; i < array1.Length; i++)
				{
					output_multiple[i] = array1[i] * value1;
				}

				return output_multiple;
			}

			/// <summary>
			/// Upsamples x to 2·x.Length, extends it periodically by lenf/2 on each side, convolves
			/// with f and keeps l samples from 1-based position lenf. With lenf = 18, l = lon and x
			/// of lon/2 values: lon + 18 after extension and lon + 35 after convolution, kept from
			/// 0-based index 17.
			/// </summary>
			private double[] upconvLOC(double[] x, double[] f, int l)
			{
				int lenf = f.Length;
				output_upconvLOC = wkeep1(vector_convolution(wextend(dyadup(x), lenf / 2), f), l, lenf);
				return output_upconvLOC;
			}

			private double[] dyadup(double[] input_lo)
			{
				int len = 2 * input_lo.Length;
				output_dyadup = new double[len];
				int index = 0;
				for (int i = 0; i < len; i += 2)
				{
					output_dyadup[i] = input_lo[index];
					index++;
				}
				return output_dyadup;
			}

			private double[] wextend(double[] input1, int input2)
			{
				int lenx = input1.Length;
				double temp1 = lenx - input2 + 1;
				output_wextend = new double[(input1.Length + 2 * input2)];

				for (int i = 0; i < input2; i++)
				{
					output_wextend[i] = temp1;
					temp1++;
				}
				for (int i = 0; i < lenx; i++)
				{
					output_wextend[i + input2] = i + 1;
				}
				for (int i = 0; i < input2; i++)
				{
					output_wextend[i + input2 + lenx] = i + 1;
				}
				double[] data = new double[output_wextend.Length];

				for (int i = 0; i < output_wextend.Length; i++)
				{
					int j = System.Convert.ToInt32(output_wextend[i]);
					data[i] = input1[j - 1];
				}

				return data;
			}

			private double[] vector_convolution(double[] inputdata, double[] filterdata)
			{
				double[] output_data = new double[inputdata.Length + filterdata.Length - 1];

				for (int i = 0; i < inputdata.Length; i++)
				{
					for (int j = 0; j < filterdata.Length; j++)
					{
						output_data[i + j] = output_data[i + j] + (inputdata[i] * filterdata[j]);
					}
				}
				return output_data;
			}

			private double[] wkeep1(double[] input1, int input2, int input3)
			{
				output_wkeep = new double[input2];
				int k = 0;

				for (int i = input3 - 1; i <= input3 + input2 - 2; i++)
				{
					output_wkeep[k] = input1[i];
					k++;
				}
				return output_wkeep;
			}
		}

		/// <summary>
		/// Iterative radix-2 transform, done in place on x (real parts) and y (imaginary parts).
		/// </summary>
		public class FFT
		{
			double[] x;
			double[] y;

			/// <summary>
			/// The inputs are copied into fresh arrays of fftLength, truncated or zero-padded, so
			/// the callers' arrays are untouched and each result owns new arrays. Only the first n
			/// = 2^steps points are transformed, with steps = floor(log2(fftLength)). dir 1 uses
			/// e^(−j…) twiddles and any other value uses +j; only −1 divides by n.
			/// </summary>
			public FFTResult calculateFFT(double[] input1, double[] input2, int dir, int fftLength)
			{
				x = new double[fftLength];
				y = new double[fftLength];

				System.Array.Copy(input1, 0, x, 0, Math.Min(input1.Length, fftLength));
				System.Array.Copy(input2, 0, y, 0, Math.Min(input2.Length, fftLength));

				int n, i, i1, j, k, i2, l, l1, l2;
				double c1, c2, tx, ty, t1, t2, u1, u2, z;

				// Calculate the number of points
				n = 1;
				int steps = (int)(Math.Log(x.Length) / Math.Log(2));
				for (i = 0; i < steps; i++)
				{
					n *= 2;
				}

				// Do the bit reversal
				i2 = n >> 1;
				// Bit-reversal permutation: j is i with its log2(n) bits reversed, kept up to date
				// by propagating a carry from the top bit. Swapping only when i < j moves each
				// pair once.
				j = 0;
				for (i = 0; i < n - 1; i++)
				{
					if (i < j)
					{
						tx = x[i];
						ty = y[i];
						x[i] = x[j];
						y[i] = y[j];
						x[j] = tx;
						y[j] = ty;
					}
					k = i2;
					while (k <= j)
					{
						j -= k;
						k >>= 1;
					}
					j += k;
				}

				// Compute the FFT 
				c1 = -1.0;
				// c1 + j·c2 is the per-stage twiddle step. It starts at angle π (−1) and is halved
				// each stage by the half-angle formulas; after stage 1 it is (0, −1) for dir 1,
				// that is −π/2.
				c2 = 0.0;
				l2 = 1;
				for (l = 0; l < steps; l++)
				{
					l1 = l2;
					l2 <<= 1;
					u1 = 1.0;
					u2 = 0.0;
					// u1 + j·u2 is the current twiddle, advanced by the step after each group.
					// Each butterfly combines elements l1 apart.
					for (j = 0; j < l1; j++)
					{
						for (i = j; i < n; i += l2)
						{
							i1 = i + l1;
							t1 = u1 * x[i1] - u2 * y[i1];
							t2 = u1 * y[i1] + u2 * x[i1];
							x[i1] = x[i] - t1;
							y[i1] = y[i] - t2;
							x[i] += t1;
							y[i] += t2;
						}
						z = u1 * c1 - u2 * c2;
						u2 = u1 * c2 + u2 * c1;
						u1 = z;
					}
					c2 = Math.Sqrt((1.0 - c1) / 2.0);
					if (dir == 1)
					{
						c2 = -c2;
					}
					c1 = Math.Sqrt((1.0 + c1) / 2.0);
				}

				// Scaling for inverse transform
				if (dir == -1)
				{
					for (i = 0; i < n; i++)
					{
						x[i] /= n;
						y[i] /= n;
					}
				}

				return new FFTResult(x, y);

			}

		}

		/// <summary>
		/// Holds the real and imaginary arrays by reference and computes power once, in the
		/// constructor, as the magnitude √(re² + im²) rather than its square. Later changes to the
		/// arrays do not update it.
		/// </summary>
		public class FFTResult
		{
			protected double[] real;
			protected double[] imaginary;
			protected double[] power;

			public FFTResult(double[] re, double[] im)
			{
				real = re;
				imaginary = im;
				power = calculatePower();
			}

			public double[] getReal()
			{
				return real;
			}

			public double[] getImaginary()
			{
				return imaginary;
			}

			public double[] getPower()
			{
				return power;
			}


			private double[] calculatePower()
			{
				// calculatePower also stores the array in the field, and the constructor then
				// assigns the same array again.
				power = new double[real.Length];
				for (int i = 0; i < power.Length; i++)
				{
					power[i] = Math.Pow(Math.Pow(Math.Abs(real[i]), 2) + Math.Pow(Math.Abs(imaginary[i]), 2), 0.5);
				}
				return power;
			}

		}
	}
}
}

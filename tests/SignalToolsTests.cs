/*
 * Checks the signal-processing helpers in RalvoVia.ThinkGear.Algorithms, EEGTools (aliased E) and
 * TF_PREPROCESSING against small inputs whose answers can be worked by hand. Where several classes
 * do the same job, each gets the same expected values. Approx compares arrays element by element
 * within a tolerance, so floating-point results need not match exactly. Every test builds its own
 * inputs and objects, and no state is shared between tests.
 */
using System;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;
using E = RalvoVia.ThinkGear.Algorithm.EEGTools;

namespace ThinkGearConnector.Tests
{
    /// <summary>
    /// Array assertion used throughout: it fails on a length mismatch first, then on the first
    /// index off by more than tol, naming both values.
    /// </summary>
    internal static class Approx
    {
        public static void Equal(double[] want, double[] got, double tol = 1e-6)
        {
            // Checking length first keeps the loop from reading past the end of got.
            Assert.Equal(want.Length, got.Length);
            for (int i = 0; i < want.Length; i++)
                Assert.True(Math.Abs(want[i] - got[i]) <= tol, "[" + i + "] want " + want[i] + " got " + got[i]);
        }
    }

    public class SignalToolsTests
    {
        [Fact]
        public void IIRFilter_runs_the_biquad_difference_equation()
        {
            // y[n] = x[n] + 2x[n-1] + x[n-2] + 0.5y[n-1] - 0.25y[n-2], impulse in
            IIRFilter f = new IIRFilter(new double[] { 1, 2, 1 }, new double[] { 1, -0.5, 0.25 });
            // ConvertAll calls applyFilter once per sample in order, so the filter's history
            // carries across calls: y1 = 2 + 0.5*1 = 2.5, y2 = 1 + 0.5*2.5 - 0.25*1 = 2.0, y3 =
            // 0.5*2.0 - 0.25*2.5 = 0.375, so the a coefficients after the first enter with
            // opposite sign.
            double[] y = Array.ConvertAll(new double[] { 1, 0, 0, 0 }, f.applyFilter);
            Approx.Equal(new double[] { 1, 2.5, 2.0, 0.375 }, y);
        }

        [Fact]
        public void Both_splines_follow_the_natural_cubic_through_the_knots()
        {
            // knots (0,0) (2,2) (4,0): S(x) = 1.5x - x^3/8 on [0,2], mirrored on [2,4]; every point is returned
            double[] want = { 0, 1.375, 2, 1.375, 0 };
            // Worked value: S(1) = 1.5 - 1/8 = 1.375, and S(3) equals it by the mirror; the three
            // calls differ in taking int or double knots and queries.
            Approx.Equal(want, new SplineInterpolation().interpolate(new[] { 0, 2, 4 }, new[] { 0, 2, 0 }, new[] { 0, 1, 2, 3, 4 }));
            Approx.Equal(want, E.Resampling.Splineinterpolatoin(new double[] { 0, 2, 4 }, new double[] { 0, 2, 0 }, new double[] { 0, 1, 2, 3, 4 }));
            Approx.Equal(want, new E.Resampling.SplineInterpolation().interpolate(new double[] { 0, 2, 4 }, new[] { 0, 2, 0 }, new double[] { 0, 1, 2, 3, 4 }));
            // knots (0,0) (2,2) (4,0) (6,2), no query in [2,4]: S(1) = 1.5 and S(5) = 2 - S(1) by symmetry
            Approx.Equal(new[] { 0, 1.5, 0.5, 2 }, new SplineInterpolation().interpolate(new[] { 0, 2, 4, 6 }, new[] { 0, 2, 0, 2 }, new[] { 0, 1, 5, 6 }));
        }

        [Fact]
        public void Every_fft_transforms_1234_and_back()
        {
            double[] x = { 1, 2, 3, 4 }, re = { 10, -2, -2, -2 }, im = { 0, 2, 0, -2 };
            // X1 = 1 - 2i - 3 + 4i = -2 + 2i; the sign argument 1 runs the forward transform, and
            // an empty imaginary array is accepted for real input.
            FFTResult a = new FFT().calculateFFT(x, new double[0], 1, 4);
            Approx.Equal(re, a.getReal());
            Approx.Equal(im, a.getImaginary());
            // getPower returns the magnitude, |-2+2i| = sqrt(8), not its square.
            Approx.Equal(new[] { 10, Math.Sqrt(8), 2, Math.Sqrt(8) }, a.getPower());
            // Running the sign -1 transform on the spectrum gives back x itself, so the 1/N
            // scaling is in the inverse.
            Approx.Equal(x, new FFT().calculateFFT(re, im, -1, 4).getReal());

            E.FFTResult e = E.FFT.calculateFFT(x, 4);
            Approx.Equal(re, e.getReal());
            Approx.Equal(im, e.getImaginary());
            Approx.Equal(x, E.FFT.calculateIFFT(re, im, 4).getReal());

            // This variant is given a zero-filled imaginary array of the full length rather than
            // an empty one.
            var t = new TF_PREPROCESSING.TF_eyeblink_v2.FFT().calculateFFT(x, new double[4], 1, 4);
            Approx.Equal(re, t.getReal());
            Approx.Equal(im, t.getImaginary());
        }

        [Fact]
        public void Welch_psd_of_a_constant_is_the_hamming_spectrum_over_its_energy()
        {
            // Hamming(4) = .08 .77 .77 .08: |W0|^2 = 2.89, |W1|^2 = .9522 (doubled), W2 = 0; scale N*sum(w^2) = 4.7944
            double[] data = { 1, 1, 1, 1, 1, 1 }, want = { 2.89 / 4.7944, 1.9044 / 4.7944, 0 };
            PSDResult a = new PSD(4, 4, 4).pWelch(data);
            Approx.Equal(want, a.getPower());
            // Three bins one unit apart: half of a four-point transform plus one.
            Approx.Equal(new double[] { 0, 1, 2 }, a.getFrequency());
            Approx.Equal(want, new E.PSD(4, 4, 4).pWelch(data).getPower());
            // With the first two arguments raised to 8, more than the six samples given, the E
            // variant is expected to return the single value -1 instead of a spectrum.
            Approx.Equal(new double[] { -1 }, new E.PSD(8, 8, 4).pWelch(data).getPower());
        }

        [Fact]
        public void Windows_weight_samples_by_hann_and_hamming_coefficients()
        {
            // Symmetric three-point windows: Hann 0.5 - 0.5cos gives 0, 1, 0 and Hamming 0.54 -
            // 0.46cos gives 0.08, 1, 0.08.
            double[] ones = { 1, 1, 1 }, hann = { 0, 1, 0 }, hamming = { 0.08, 1, 0.08 };
            Approx.Equal(hann, new HanningWindow(3).applyCoeffs(ones));
            Approx.Equal(hamming, new HammingWindow(3).applyCoeffs(ones));
            E.ApplyingWindow w = new E.ApplyingWindow(3);
            Approx.Equal(hann, w.HanningWindow(ones));
            Approx.Equal(hamming, w.HammingWindow(ones));
            // A second call with the same input must give the same weights, so a call leaves
            // nothing behind that changes the next.
            Approx.Equal(hann, w.HanningWindow(ones));
        }

        [Fact]
        public void Detrends_remove_the_least_squares_line_and_the_mean()
        {
            // y = {3,5,7,10} at t = 1..4: slope 2.3, intercept 0.5
            double[] y = { 3, 5, 7, 10 }, rest = { 0.2, -0.1, -0.4, 0.3 };
            // Residual at t = 1 is 3 - (0.5 + 2.3) = 0.2; slope comes from Sxy = 11.5 over Sxx =
            // 5.
            Approx.Equal(rest, new Detrend().removeLinearTrend(y));
            Approx.Equal(rest, new TF_PREPROCESSING.Detrend().removeLinearTrend(y));
            double b0 = 0, b1 = 0;
            // The fitted line comes back through the ref arguments: b0 the intercept, b1 the
            // slope.
            Approx.Equal(rest, E.DetrendTool.LinearTrendFilter(y, ref b0, ref b1));
            Approx.Equal(new[] { 0.5, 2.3 }, new[] { b0, b1 });
            // Mean of y is 6.25.
            double[] centred = { -3.25, -1.25, 0.75, 3.75 };
            Approx.Equal(centred, new MeanRemove().removeMean(y));
            Approx.Equal(centred, E.DetrendTool.zeroMean(y));
        }

        [Fact]
        public void Matlab_helpers_index_space_and_difference()
        {
            // For each value of the sorted array, the index it had in the input: 1 is at 1, 2 at
            // 2, 3 at 0.
            Assert.Equal(new[] { 1, 2, 0 }, Matlab.sortIndices(new double[] { 3, 1, 2 }, new double[] { 1, 2, 3 }));
            // Equal values get distinct indices in input order, first 2 to index 0 and second to
            // index 2.
            Assert.Equal(new[] { 1, 0, 2 }, Matlab.sortIndices(new double[] { 2, 1, 2 }, new double[] { 1, 2, 2 }));
            EkgEpoch repeated = new EkgEpoch(new double[] { 2, 1, 2 });
            Assert.Equal(new[] { 1, 0, 2 }, repeated.sortIndices(repeated.sort()));
            Approx.Equal(new[] { 0, 0.25, 0.5, 0.75, 1 }, Matlab.linspace(0.0, 1.0, 5));
            Assert.Equal(new[] { 2, 4, 6 }, Matlab.linspace(2, 6, 3));
            // Every occurrence of 2 is removed, the repeated one included.
            Assert.Equal(new[] { 1, 3 }, Matlab.setdiff(new[] { 1, 2, 3, 2 }, new[] { 2 }));
        }

        [Fact]
        public void GeneralMathTool_vector_and_matrix_helpers()
        {
            Assert.Equal(new[] { 1, 2, 0 }, E.GeneralMathTool.sortIndices(new double[] { 3, 1, 2 }, new double[] { 1, 2, 3 }));
            Assert.Equal(new[] { 1, 0, 2 }, E.GeneralMathTool.sortIndices(new double[] { 2, 1, 2 }, new double[] { 1, 2, 2 }));
            Assert.Equal(new[] { 1.0, 3.0 }, E.GeneralMathTool.setdiff(new[] { 1.0, 2.0, 3.0, 2.0 }, new[] { 2.0 }));
            // Full convolution of length 2 + 3 - 1 = 4: {1, 1+2, 1+2, 2}.
            Approx.Equal(new double[] { 1, 3, 3, 2 }, E.GeneralMathTool.convolve(new double[] { 1, 2 }, new double[] { 1, 1, 1 }));
            Assert.Equal(7, E.GeneralMathTool.norm_array(new double[] { 3, -4 }, 1), 9);
            Assert.Equal(5, E.GeneralMathTool.norm_array(new double[] { 3, -4 }, 2), 9);
            double[,] m = { { 1, 2 }, { 3, 4 } }, mm = new double[2, 2];
            double[] v = new double[2];
            // multiply writes into its third argument and returns 1 when the sizes fit.
            Assert.Equal(1, E.GeneralMathTool.multiply(m, new double[] { 1, 1 }, v));
            Approx.Equal(new double[] { 3, 7 }, v);
            Assert.Equal(1, E.GeneralMathTool.multiply(m, m, mm));
            // Row by column: 1*1 + 2*3 = 7, 1*2 + 2*4 = 10, 3*1 + 4*3 = 15, 3*2 + 4*4 = 22.
            Assert.Equal(new double[,] { { 7, 10 }, { 15, 22 } }, mm);
            // A three-element vector against a 2x2 matrix makes it return 0.
            Assert.Equal(0, E.GeneralMathTool.multiply(m, new double[3], v));
        }

        [Fact]
        public void StatTool_trimmed_mean_entropy_and_median()
        {
            // {1,2,3,10}: mean 4, sd sqrt(50/3) = 4.08, so only 10 lies outside one sd
            Assert.Equal(2, E.StatTool.TrimMean(new double[] { 1, 2, 3, 10 }, 1), 9);
            // Two bins of width 2 over [0, 4) hold two values each; equal bins give an entropy of
            // 1, so the logarithm is base 2.
            Assert.Equal(new[] { 2, 2 }, E.StatTool.histgram(new[] { 0.5, 1.5, 2.5, 3.5 }, 2, 0, 4));
            Assert.Equal(1, E.StatTool.entropy(new[] { 0.5, 1.5, 2.5, 3.5 }, 2, 0, 4), 9);
            Assert.Equal(1, E.StatTool.entropypower(new double[] { 1, -1 }), 9);
            // Even count: sorted {1, 2, 3, 5} averages the middle two, (2 + 3) / 2.
            Assert.Equal(2.5, E.StatTool.median(new double[] { 5, 1, 3, 2 }), 9);
        }

        [Fact]
        public void Circularbuffer_keeps_the_last_values_oldest_first()
        {
            // Capacity 4, so adding 5 overwrites the oldest value, 1.
            E.circularbuffer b = new E.circularbuffer(4);
            for (int i = 1; i <= 5; i++) b.addvalue(i);
            Approx.Equal(new double[] { 2, 3, 4, 5 }, b.getunfold());
            // Indices count from the oldest value, so index 3 is the newest.
            Assert.Equal(5, b.getindexdata(3));
            // Value comes first and index second: this replaces the oldest value, 2, with 9.
            b.setindexdata(9, 0);
            // The two-argument form returns indices 0 through 1 inclusive.
            Approx.Equal(new double[] { 9, 3 }, b.getunfold(0, 1));
        }
    }
}

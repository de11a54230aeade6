/*
 * Turns one cleaned signal into a feature set: Hjorth activity, mobility and complexity of the
 * whole signal, mean absolute and relative power in eight fixed frequency bands, and Hjorth values
 * of each band-filtered signal. TF_featureextraction drives the work: hjorth_fun uses Diff,
 * point_sqr and calmean for its statistics, while BandPower filters the signal into each band,
 * squares it, averages it over sliding frames and divides by the per-frame band total. The
 * band-filtered matrix is one array shared by reference, so the cleaning step changes what the
 * per-band Hjorth step reads. Non-finite results are replaced with 0 before packing.
 */
using System;

using RalvoVia.ThinkGear.Algorithms;

namespace RalvoVia.ThinkGear.Algorithms
{
    public class TF_FEATUREEXTRACTION
    {
        /// <summary>
        /// fs is the sample rate; BP_win times fs is the frame length in samples and BP_overlap
        /// times fs the step between frame starts, so the signal needs at least BP_win*fs samples
        /// and BP_overlap*fs must be positive. Every helper object is created fresh here, so
        /// nothing carries over between calls.
        /// </summary>
        public FeatureExtrationReturn TF_featureextraction(double[] input_raw_volt_clean, int fs, int BP_win, int BP_overlap)
        {

            #region System architecture

            // Always 0, which selects the only branch of hjorth_fun that computes values.
            double UC = 0;

            //hjorth
            hjorth hj = new hjorth();

            Hjorth_Return hr = hj.hjorth_fun(input_raw_volt_clean, (int)UC);
            double hjorth_activity = hr.activity;
            double hjorth_mobility = hr.mobility;
            double hjorth_complexity = hr.complexity;

            
            //Bandpower
            BandPower bp = new BandPower();
            Bandpower_Return br = bp.Bandpower_fun(input_raw_volt_clean, fs, BP_win, BP_overlap);
            double[,] bp1 = br.bp;
            double[,] rbp_num = br.rbp;
            double[,] bsig = br.bs;

            // bp1 is laid out bands by frames, so this averages each band's absolute power across
            // all frames; with 8 bands and 9 frames, width is 8 and height is 9.
            int width_bp1 = bp1.GetUpperBound(0) + 1;
            int height_bp1 = bp1.GetUpperBound(1) + 1;
            double[] bp_num_mat_row_mean_temp1 = new double[width_bp1];

            for (int i = 0; i < width_bp1; i++) {
                double _bp_num_mat_row_mean_temp1 = 0;
                for (int j = 0; j < height_bp1; j++) {
                    _bp_num_mat_row_mean_temp1 = _bp_num_mat_row_mean_temp1 + bp1[i,j];
                }
                bp_num_mat_row_mean_temp1[i] = _bp_num_mat_row_mean_temp1 / height_bp1;
            }

            // Same row mean over the relative-power matrix, giving each band's average percentage
            // of the per-frame total.
            int width_rbp1 = rbp_num.GetUpperBound(0) + 1;
            int height_rbp1 = rbp_num.GetUpperBound(1) + 1;
            double[] bp_den_mat_row_mean_temp1 = new double[width_rbp1];

            for (int i = 0; i < width_rbp1; i++) {
                double _bp_den_mat_row_mean_temp1 = 0;
                for (int j = 0; j < height_rbp1; j++) {
                    _bp_den_mat_row_mean_temp1 = _bp_den_mat_row_mean_temp1 + rbp_num[i, j];
                }
                bp_den_mat_row_mean_temp1[i] = _bp_den_mat_row_mean_temp1 / height_rbp1;
            }


            // Infinite and NaN band means are reset to 0 so neither reaches the result.
            for (int i = 0; i < bp_num_mat_row_mean_temp1.Length; i++) {

                if (Double.IsInfinity(bp_num_mat_row_mean_temp1[i])) {
                    bp_num_mat_row_mean_temp1[i] = 0;
                }
            }

            for (int i = 0; i < bp_num_mat_row_mean_temp1.Length; i++) {
                if (Double.IsNaN(bp_num_mat_row_mean_temp1[i])) {
                    bp_num_mat_row_mean_temp1[i] = 0;
                }

            }


            // A frame where every band has zero power gives 0/0 = NaN percentages, which arrive
            // here as NaN means and are zeroed.
            for (int i = 0; i < bp_den_mat_row_mean_temp1.Length; i++) {

                if (Double.IsInfinity(bp_den_mat_row_mean_temp1[i])) {
                    bp_den_mat_row_mean_temp1[i] = 0;
                }

            }

            for (int i = 0; i < bp_den_mat_row_mean_temp1.Length; i++) {
                if (Double.IsNaN(bp_den_mat_row_mean_temp1[i])) {
                    bp_den_mat_row_mean_temp1[i] = 0;
                }

            }


            // bsig_temp is the same array object as bsig, not a copy, so zeroing NaN and infinite
            // samples here also changes bsig2 and the bs array held in br.
            double[,] bsig_temp = bsig;

            for (int i = 0; i < (bsig_temp.GetUpperBound(0) + 1); i++) {
                for (int j = 0; j < (bsig_temp.GetUpperBound(1) + 1); j++) {
                    if (Double.IsInfinity(bsig_temp[i, j])) {
                        bsig_temp[i, j] = 0;
                    }
                }
            }

            for (int i = 0; i < (bsig_temp.GetUpperBound(0) + 1); i++) {
                for (int j = 0; j < (bsig_temp.GetUpperBound(1) + 1); j++) {
                    if (Double.IsNaN(bsig_temp[i, j])) {
                        bsig_temp[i, j] = 0;
                    }
                }
            }


            //Hjorth per band
            double[,] bsig2 = bsig;

            // One entry per band; each row of the band-signal matrix is copied into hjsig and run
            // through hjorth_fun with UC 0.
            double[] bp_activity1 = new double[bsig2.GetUpperBound(0) + 1];
            double[] bp_mobility1 = new double[bsig2.GetUpperBound(0) + 1];
            double[] bp_complexity1 = new double[bsig2.GetUpperBound(0) + 1];

            for (int b = 0; b < (bsig2.GetUpperBound(0) + 1); b++) {
                double[] hjsig = new double[bsig2.GetUpperBound(1) + 1];
                for (int ind = 0; ind < (bsig2.GetUpperBound(1) + 1); ind++) {
                    hjsig[ind] = bsig2[b, ind];
                }

                hjorth hj2 = new hjorth();
                Hjorth_Return hr2 = hj2.hjorth_fun(hjsig, 0);

                bp_activity1[b] = hr2.activity;
                bp_mobility1[b] = hr2.mobility;
                bp_complexity1[b] = hr2.complexity;

            }


            // Per-band results get one check each: infinite activity, NaN mobility and NaN
            // complexity become 0.
            for (int i = 0; i < bp_activity1.Length; i++) {

                if (Double.IsInfinity(bp_activity1[i])) {
                    bp_activity1[i] = 0;
                }

            }

            for (int i = 0; i < bp_mobility1.Length; i++) {
                if (Double.IsNaN(bp_mobility1[i])) {
                    bp_mobility1[i] = 0;
                }

            }

            for (int i = 0; i < bp_complexity1.Length; i++) {
                if (Double.IsNaN(bp_complexity1[i])) {
                    bp_complexity1[i] = 0;
                }
            }

            #endregion



		    //output


            return new FeatureExtrationReturn(hjorth_activity, hjorth_mobility, hjorth_complexity, bp_num_mat_row_mean_temp1, bp_den_mat_row_mean_temp1, bp_activity1, bp_mobility1, bp_complexity1);

        }
        /// <summary>
        /// Read-only properties over the results; the arrays are stored and returned by reference,
        /// so a caller that edits them changes this object's contents.
        /// </summary>
        public class FeatureExtrationReturn
        {
            protected double _hjorth_activity;
            protected double _hjorth_mobility;
            protected double _hjorth_complexity;
            protected double[] _bp_row_mean;
            protected double[] _rbp_row_mean;
            protected double[] _bp_activity;
            protected double[] _bp_mobility;
            protected double[] _bp_complexity;

            public FeatureExtrationReturn(double hjorth_activity, double hjorth_mobility, double hjorth_complexity, 
                double[] bp_row_mean, double[] rbp_row_mean, double[] bp_activity, double[] bp_mobility, double[] bp_complexity) {

                    
                this._hjorth_activity = hjorth_activity;
                this._hjorth_mobility = hjorth_mobility;
                this._hjorth_complexity = hjorth_complexity;
                this._bp_row_mean = bp_row_mean;
                this._rbp_row_mean = rbp_row_mean;
                this._bp_activity = bp_activity;
                this._bp_mobility = bp_mobility;
                this._bp_complexity = bp_complexity;


            }
            public double hjorth_activity
            {
                get { return _hjorth_activity; }
            }
            public double hjorth_mobility
            {
                get { return _hjorth_mobility; }
            }
            public double hjorth_complexity
            {
                get { return _hjorth_complexity; }
            }
            public double[] bp_row_mean
            {
                get { return _bp_row_mean; }
            }
            public double[] rbp_row_mean
            {
                get { return _rbp_row_mean; }
            }
            public double[] bp_activity
            {
                get { return _bp_activity; }
            }
            public double[] bp_mobility
            {
                get { return _bp_mobility; }
            }
            public double[] bp_complexity
            {
                get { return _bp_complexity; }
            }

        }


        /// <summary>
        /// Intermediates and results live in fields that each call overwrites, so an instance
        /// serves one call at a time; d0 refers to the caller's array, not a copy.
        /// </summary>
        public class hjorth
        {
            private double[] d0, d1, d2;
            private double m0, m1, m2;
            private double output_activity, output_mobility, output_complexity;

            /// <summary>
            /// Uses mean squares: activity is mean(x²), mobility sqrt(mean(dx²)/mean(x²)),
            /// complexity sqrt(mean(ddx²)/mean(dx²)). For x = {1,2,3}: dx = {1,1,1}, ddx = {1,0,0},
            /// activity 14/3, mobility sqrt(3/14) ≈ 0.463, complexity sqrt(1/3) ≈ 0.577.
            /// </summary>
            public Hjorth_Return hjorth_fun(double[] input_data, int input_UC) {

                d0 = input_data;

                //Diff
                Diff d = new Diff();
                // Both derivatives keep the input's length because applydiff copies the first
                // element instead of dropping it.
                d1 = d.applydiff(d0);
                d2 = d.applydiff(d1);



                int col = input_data.GetUpperBound(0) + 1;
                double[] dataA = new double[col];
                double[] dataB = new double[col];
                double[] dataC = new double[col];

                for (int i = 0; i < col; i++) {
                    dataA[i] = d0[i];
                    dataB[i] = d1[i];
                    dataC[i] = d2[i];


                    if (Double.IsNaN(dataA[i])) {
                        dataA[i] = 0;
                    }
                    else {
                        dataA[i] = 1;
                    }

                    if (Double.IsNaN(dataB[i])) {
                        dataB[i] = 0;
                    }
                    else {
                        dataB[i] = 1;
                    }

                    if (Double.IsNaN(dataC[i])) {
                        dataC[i] = 0;
                    }
                    else {
                        dataC[i] = 1;
                    }

                }


                // Any UC other than 0 only prints a message, and the outputs keep their previous
                // values, which are 0 on a new instance.
                if (input_UC == 0) {

                    point_sqr ps = new point_sqr();

                    double[] r1 = ps.sqr(d0);
                    double[] r2 = ps.sqr(d1);
                    double[] r3 = ps.sqr(d2);

                    calmean c = new calmean();

                    m0 = c.mean(r1);
                    m1 = c.mean(r2);
                    m2 = c.mean(r3);

                    output_activity = m0;
                    // An all-zero signal gives 0/0 here, so mobility and complexity come out NaN;
                    // an empty signal makes every mean NaN.
                    output_mobility = Math.Sqrt(m1 / m0);
                    output_complexity = Math.Sqrt(m2 / m1);


                }
                else
                        Console.WriteLine("UC is not correctly assigned");


                return new Hjorth_Return(output_activity, output_mobility, output_complexity);

            }
        }
        /// <summary>
        /// Plain holder for the three values returned by hjorth_fun.
        /// </summary>
        public class Hjorth_Return
        {
            protected double _activity_UC0;
            protected double _mobility_UC0;
            protected double _complexity_UC0;

            public Hjorth_Return(double activity, double mobility, double complexity) {

                this._activity_UC0 = activity;
                this._mobility_UC0 = mobility;
                this._complexity_UC0 = complexity;


            }
            public double activity
            {
                get { return _activity_UC0; }
            }
            public double mobility
            {
                get { return _mobility_UC0; }
            }
            public double complexity
            {
                get { return _complexity_UC0; }
            }
        }

        public class Hjorth_Filter
        {
            /// <summary>
            /// Evaluates y[n] = Σ b[j]·x[n−j] − Σ a[j]·y[n−j] with zero initial state and returns
            /// as many samples as x has; b needs at least as many coefficients as a.
            /// </summary>
            public double[] Applyfilter(double[] b, double[] a, double[] x) {
                int na = a.GetUpperBound(0);
                int nx = x.GetUpperBound(0);
                int ny = nx + 1;
                int i;

                // When a[0] is not 1, every coefficient is divided in place, changing the caller's
                // b and a; a[0] is restored after each pass, so all entries are divided by the
                // original a[0].
                if (a[0] != 1) {
                    for (i = 0; i < (na + 1); i++) {
                        double val = a[0];

                        b[i] = b[i] / val;
                        a[i] = a[i] / val;
                        a[0] = val;
                    }
                }
                double[] y = new double[ny];
                if (nx < na) { // zero pad if x is shorter than a and b
                    // Array.Resize gives this method new arrays, so the caller's x is untouched
                    // and the padded tail is cut off again before returning.
                    Array.Resize(ref x, na + 1);
                    Array.Resize(ref y, na + 1);
                    nx = na;
                }
                for (i = 0; i < nx + 1; i++) {
                    y[i] = 0;
                }
                // The first output has no earlier outputs to feed back.
                y[0] = b[0] * x[0];

                // Start-up samples: below index na only history back to index 0 exists, so the
                // sums stop at i; with na = 2, y[1] = b0·x1 + b1·x0 − a1·y0.
                for (i = 1; i < na; i++) {
                    y[i] = 0;

                    for (int j = 0; j < i + 1; j++) {
                        y[i] = y[i] + b[j] * x[i - j];
                    }
                    for (int j = 0; j < i; j++) {
                        y[i] = y[i] - a[j + 1] * y[i - j - 1];

                    }

                }
                // From na onward every term of both sums is available.
                for (i = na; i < (nx + 1); i++) {
                    y[i] = 0;
                    for (int j = 0; j < na + 1; j++) {
                        y[i] = y[i] + b[j] * x[i - j];
                    }
                    for (int j = 0; j < na; j++) {
                        y[i] = y[i] - a[j + 1] * y[i - j - 1];
                    }
                }
                Array.Resize(ref y, ny);
                return y;
            }
        }
        public class calmean
        {
            private int row;

            /// <summary>
            /// Arithmetic mean over all elements, with the length read into the row field; an empty
            /// array gives 0/0, which is NaN.
            /// </summary>
            public double mean(double[] m) {
                new Diff().col_row(m, ref row);

                double sum = 0;

                for (int i = 0; i < row; i++) {
                    sum = sum + m[i];
                }
                sum = sum / row;

                return sum;
            }
        }
        public class point_sqr
        {
            public int row;

            /// <summary>
            /// Element-wise square into a new array of the same length.
            /// </summary>
            public double[] sqr(double[] m) {
                new Diff().col_row(m, ref row);

                double[] PointMatrix = new double[row];

                for (int i = 0; i < row; i++) {
                    PointMatrix[i] = m[i] * m[i];
                }
                return PointMatrix;
            }

        }
        public class point_div
        {
            public int row;

            /// <summary>
            /// Element-wise quotient sized by m1, so m2 must be at least as long; a zero divisor
            /// yields infinity or NaN rather than an exception.
            /// </summary>
            public double[] div(double[] m1, double[] m2) {
                new Diff().col_row(m1, ref row);

                double[] PointMatrix = new double[row];
                for (int i = 0; i < row; i++) {
                    PointMatrix[i] = m1[i] / m2[i];
                }
                return PointMatrix;
            }
        }

        public class Diff
        {
            private int row;

            //calculate the size of coloum & row
            public void col_row(double[] matrix_input, ref int row) {
                // Writes the array length into the ref argument; callers pass a field, which then
                // holds the length for their loops.
                row = matrix_input.GetUpperBound(0) + 1;

            }
            /// <summary>
            /// First difference with the input's length: element 0 is copied unchanged and the rest
            /// are x[i] − x[i−1], so {1,2,4} becomes {1,1,2}.
            /// </summary>
            public double[] applydiff(double[] matrix_input) {
                Diff c = new Diff();

                c.col_row(matrix_input, ref row);

                double[] diffMatrix = new double[row];

                //calcualte the element of the diff matrix
                for (int i = 0; i < row; i++) {
                    if (i == 0) {
                        diffMatrix[i] = matrix_input[i];

                    }
                    else {
                        diffMatrix[i] = matrix_input[i] - matrix_input[i - 1];
                    }
                }
                return diffMatrix; //the row of diff input  
            }
        }

        public class BandPower
        {
            /// <summary>
            /// Eight [low, high] band edges in Hz; the row count fixes the number of rows in every
            /// band matrix.
            /// </summary>
            static double[,] band_value ={ 
                                      { 1,4 },
                                          {4,8},
                                          {8,11},
                                          {11,14},
                                          {14,25},
                                          {25,36},
                                          {36,40},
                                          {40,44}
}
            ;

            /// <summary>
            /// Rebuilt on each call and handed out by reference in the result.
            /// </summary>
            private double[,] bandpower_value;
            private double[,] re_bandpower;
            private double[,] bandsig;

            public Bandpower_Return Bandpower_fun(double[] input_raw_clean, int input_fs, int input_win, int input_overlap) {

                int row = band_value.GetUpperBound(0) + 1;

                bandsig = new double[row, input_raw_clean.Length];

                // Frame count is floor((N − win·fs)/(overlap·fs)) + 1; with N = 1000, fs = 100,
                // win = 2 and overlap = 1 that is 8 + 1 = 9 frames.
                bandpower_value = new double[row, (int)(Math.Floor((double)(input_raw_clean.Length - input_win * input_fs) / (double)(input_overlap * input_fs)) + 1)];



                //% zerophase_filtering
                for (int i = 0; i < row; i++) {


                    // Edges are scaled so 1.0 is half the sample rate; at fs = 256 the 8–11 Hz
                    // band becomes 0.0625 to about 0.086.
                    double f1 = (band_value[i, 0]) / input_fs * 2;
                    double f2 = (band_value[i, 1]) / input_fs * 2;
                    double[] Wp = new double[] { f1, f2 };

                    // Order-4 band-pass coefficients are designed per band and passed with the raw
                    // signal to ZeroPhaseFiltering; its output fills this band's row of bandsig,
                    // so it must not be longer than the input.
                    TF_PREPROCESSING.Butter f = new TF_PREPROCESSING.Butter();
                    TF_PREPROCESSING.Butter_Return bb = f.ButterworthBandPassFilter(4, Wp);
                    double[] b = bb.B;
                    double[] a = bb.A;

                    TF_PREPROCESSING.filtfilt zf = new TF_PREPROCESSING.filtfilt();
                    double[] y = zf.ZeroPhaseFiltering(b, a, input_raw_clean);

                    for (int ib = 0; ib < y.Length; ib++) {
                        bandsig[i, ib] = y[ib];
                    }


                    //bring value into original value storage
                    double[] temp_y2 = new double[y.Length];
                    // Instantaneous power; the next loop sets NaN samples to 0 so one bad sample
                    // does not make a whole frame mean NaN, while infinities pass through.
                    for (int i1 = 0; i1 < y.Length; i1++) {
                        temp_y2[i1] = Math.Pow((bandsig[i, i1]), 2);
                    }

                    //clean the whole matrix (nan to zero) 
                    double[] temp_y3 = new double[temp_y2.Length];
                    for (int i2 = 0; i2 < temp_y2.Length; i2++) {
                        if (Double.IsNaN(temp_y2[i2])) {
                            temp_y3[i2] = 0;
                        }
                        else {
                            temp_y3[i2] = temp_y2[i2];
                        }
                    }


                    // caluate the row of the framed matrix "frame"
                    double row1 = ((temp_y3.Length - input_win * input_fs) / (input_overlap * input_fs));
                    // Integer division, then floor; for N ≥ win·fs this equals the frame count
                    // used to size bandpower_value.
                    row1 = Math.Floor(row1) + 1;

                    // calcuate the element of "frame"
                    double[] frame_DM = new double[(int)(row1)];

                    for (int k = 0; k < frame_DM.Length; k++) {

                        //matlab indexing is weird
                        double i1 = 1 + input_overlap * input_fs * k;
                        // Bounds are 1-based and inclusive, hence the −1 when reading: frame k
                        // covers samples overlap·fs·k through overlap·fs·k + win·fs − 1. With fs =
                        // 100, win = 2, overlap = 1, frame 8 reads samples 800 to 999, and its
                        // value is their mean power.
                        double i2 = input_win * input_fs + input_overlap * input_fs * k;

                        double[] temp_yy = new double[(int)(i2 - i1 + 1)];
                        for (int j2 = 0; j2 < (i2 - i1 + 1); j2++) {
                            temp_yy[j2] = temp_y3[j2 + (int)i1 - 1];
                        }

                        double temp_yy1 = 0;
                        for (int jj = 0; jj < temp_yy.Length; jj++) {
                            temp_yy1 = temp_yy1 + temp_yy[jj];
                        }
                        frame_DM[k] = temp_yy1 / temp_yy.Length;
                    }


                    double[] y_bandsig_temp = new double[bandsig.GetUpperBound(1) + 1];
                    for (int i2 = 0; i2 < (bandsig.GetUpperBound(1) + 1); i2++) {
                        if (Double.IsNaN(bandsig[i, i2])) {
                            y_bandsig_temp[i2] = 0;
                        }
                        else {
                            y_bandsig_temp[i2] = bandsig[i, i2];
                        }

                    }



                    //framed-weighting
                    for (int j = 0; j < frame_DM.Length; j++) {
                        // Each band fills one row of bandpower_value, one column per frame.
                        bandpower_value[i, j] = frame_DM[j];
                    }
                }


                // Relative power
                int row1_2 = bandpower_value.GetUpperBound(0) + 1;
                int col_2 = bandpower_value.GetUpperBound(1) + 1;
                re_bandpower = new double[row1_2, col_2];

                for (int i = 0; i < row1_2; i++) {
                    double[] relativeRow = new double[col_2];
                    for (int j = 0; j < col_2; j++) {
                        double[] bandColumn = new double[row1_2];
                        for (int j1 = 0; j1 < row1_2; j1++) {
                            bandColumn[j1] = bandpower_value[j1, j];
                        }


                        double columnTotal = 0;
                        for (int j1 = 0; j1 < bandColumn.Length; j1++) {
                            columnTotal = columnTotal + bandColumn[j1];
                        }
                        relativeRow[j] = bandpower_value[i, j] / columnTotal * 100;
                    }
                    for (int j2 = 0; j2 < relativeRow.Length; j2++) {
                        re_bandpower[i, j2] = relativeRow[j2];
                    }
                }
                return new Bandpower_Return(bandpower_value, re_bandpower, bandsig);
            }

        }



        /// <summary>
        /// bp and rbp are bands by frames and bs is bands by samples; all three are the arrays
        /// BandPower built, not copies.
        /// </summary>
        public class Bandpower_Return
        {
            protected double[,] _bp;  //% Absolute power , variable _bp
            protected double[,] _rbp; //% Relative power, variable _rbp
            protected double[,] _bs; //% band-filtered signals

            public Bandpower_Return(double[,] bp, double[,] rbp, double[,] bs) {

                this._bp = bp;
                this._rbp = rbp;
                this._bs = bs;


            }
            public double[,] bp
            {
                get { return _bp; }
            }
            public double[,] rbp
            {
                get { return _rbp; }
            }
            public double[,] bs
            {
                get { return _bs; }
            }
        }

    }
}

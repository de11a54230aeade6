/*
 * Turns a stream of paired attention and meditation readings into arousal, liking and
 * heart-touching scores. update_att and update_med each add a reading while the signal is good.
 * Once both counts match at 120 or more, update_calc averages the readings, fits the three scores,
 * adds them to running totals and empties the window. The getters report the latest window's
 * scores, and getAppreciation reports the mean over all windows since the last reset. A bad
 * reading or reset() only raises a flag, and everything is cleared at the next update where both
 * counts are equal, so the two streams stay paired.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithms
{
    public class Appreciation
    {
        /// <summary>
        /// Picks the fitting rule: the two spread styles swap in steeper lines near the edges of
        /// arousal, liking and heartTouching, and differ only in how getAppreciation reads the
        /// totals.
        /// </summary>
        enum CalcStyle : byte
        {
            original_liking = 0,
            spread_edges_liking = 1,
            spread_edges_arousal = 2
        }

        private int att_sample_cnt;
        private int med_sample_cnt;
        private double att_total;
        private double med_total;
        private static int SAMPLE_WINDOW_SIZE = 120;
        private CalcStyle calc_style = CalcStyle.spread_edges_arousal;
        private int calc_scale = 1; // {1-9, 10-90, 100-900}
        private int window_cnt;
        private double arousal_total;
        private double last_arousal;
        private double liking_total;
        private double last_liking;
        private double heartTouching_total;
        private double last_heartTouching;
        private bool reset_needed;

        public Appreciation()
        {
            // Clears the counts and totals first, then drops the flag so the first update call
            // does not clear again.
            low_reset();
            reset_needed = false;
        }

        private void low_reset()
        {
            att_sample_cnt = 0;
            med_sample_cnt = 0;
            att_total = 0;
            med_total = 0;
			window_cnt = 0;
            arousal_total = last_arousal = 0;
			liking_total = last_liking = 0;
			heartTouching_total = last_heartTouching = 0;
        }

        public void reset()
        {
            // poorSignal edge transitions need to be synchronous.
            // Set flag now and wait until while loop is idle.
            reset_needed = true;
        }

        public bool isAppreciationReady()
        {
            if (this.window_cnt > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 before any window is done, and otherwise a value clamped to 1..9, so 0 can be
        /// read as not ready.
        /// </summary>
        public int getAppreciation()
        {
            int appreciation=0;
            if (this.window_cnt > 0)
            {
                switch (this.calc_style){
                    case Appreciation.CalcStyle.spread_edges_liking:
                    appreciation = (int)(this.liking_total / this.window_cnt * this.calc_scale + 0.5f);
                    break;
                    case Appreciation.CalcStyle.spread_edges_arousal:
                    // Centres the mean arousal on 5.6 and stretches it by five: a mean of 6.4644
                    // gives 0.8644·5 + 0.5 = 4.822, which truncates to 4. Low means go negative
                    // and are clamped up to 1.
                    appreciation = (int)((this.arousal_total / this.window_cnt - 5.6) * 5f * this.calc_scale  + 0.5f);
                    break;
                    case Appreciation.CalcStyle.original_liking:
                    default:
                    appreciation = (int)(this.liking_total / this.window_cnt * this.calc_scale + 0.5f);
                    break;
                }
                if (appreciation < 1) { appreciation = 1; }
                else
                    if (appreciation > 9) { appreciation = 9; }
            }
            return appreciation;
        }

        public int getLastArousal()
        {
            int arousal = 0;
            if (this.window_cnt > 0)
            {
                // Adding 0.5 and truncating rounds to nearest for non-negative values; a liking of
                // 6.6576 reports as 7.
                arousal = (int)(this.last_arousal * this.calc_scale + 0.5f);
            }
            return arousal;
        }

        public int getLastLiking()
        {
            int liking = 0;
            if (this.window_cnt > 0)
            {
                liking = (int)(this.last_liking * this.calc_scale + 0.5f);
            }
            return liking;
        }

        public int getLastHeartTouching()
        {
            int heartTouching = 0;
            if (this.window_cnt > 0)
            {
                heartTouching = (int)(this.last_heartTouching * this.calc_scale + 0.5f);
            }
            return heartTouching;
        }

        // Appreciation should be called every second
        public bool update_att(byte attention, byte poorSignal)
        {
            // The reset waits for matching counts, so an attention reading is never cleared apart
            // from its meditation partner.
            if (reset_needed)
            {
                if (att_sample_cnt == med_sample_cnt)
                {
                    low_reset();
                    reset_needed = false;
                }
            }
            // A zero reading is treated like a bad signal. The sample is dropped and the whole
            // state is flagged for clearing.
            if ((poorSignal < 128) && (attention != 0))
            {
                att_total += attention;
                att_sample_cnt++;
                if (att_sample_cnt >= SAMPLE_WINDOW_SIZE)
                {
                    return this.update_calc();
                }
            }
            else
            {
                reset();
            }
            return false;
        }

        public bool update_med(byte meditation, byte poorSignal)
        {
            if (reset_needed)
            {
                if (att_sample_cnt == med_sample_cnt)
                {
                    low_reset();
                    reset_needed = false;
                }
            }
            if ((poorSignal < 128) && (meditation != 0))
            {
                med_total += meditation;
                med_sample_cnt++;
                if (att_sample_cnt >= SAMPLE_WINDOW_SIZE)
                {
                    return this.update_calc();
                }
            }
            else
            {
                reset();
            }
            return false;
        }

        private bool update_calc()
        {
            // Computes only when each attention reading has its meditation partner, so the call
            // from update_att on the 120th attention does nothing until the 120th meditation
            // arrives.
            if ((att_sample_cnt == med_sample_cnt) && (att_sample_cnt >= SAMPLE_WINDOW_SIZE))
            {

                this.window_cnt++;
                double arousal, liking, heartTouching;
                
                double avgAtt = att_total / SAMPLE_WINDOW_SIZE;
                double avgMed = med_total / SAMPLE_WINDOW_SIZE;

                // With averages of 50 and 50 this gives 4.3544 + 0.64 + 1.47 = 6.4644, which lies
                // between the edges and is kept.
                arousal = 4.3544 + 0.0128 * avgAtt + 0.0294 * avgMed;

                if (this.calc_style == CalcStyle.spread_edges_liking || this.calc_style == CalcStyle.spread_edges_arousal)
                {
                    // Each edge line meets the central line near its edge and stretches the range:
                    // averages of 0 and 0 give 1, and averages of 100 and 100 give 3.15659 + 1.772
                    // + 4.071 ≈ 9. Averages of 20 and 20 fall below 5.6 and become 1 + 0.944 +
                    // 2.168 = 4.112.
                    if (arousal < 5.6)
                    {
                        arousal = 1 + 0.0472 * avgAtt + 0.1084 * avgMed;
                    }
                    else if (arousal > 7.5)
                    {
                        arousal = 3.15659 + 0.01772 * avgAtt + 0.04071 * avgMed;
                    }
                }

                liking = 2.4809 + 0.6461 * arousal;

                if (this.calc_style == CalcStyle.spread_edges_liking || this.calc_style == CalcStyle.spread_edges_arousal)
                {
                    // Both liking lines meet at arousal 2, where liking is about 3.77, and the
                    // steep line reaches 1 at arousal 1.
                    if (liking < 3.77)
                    {
                        liking = -1.7731 + 2.7731 * arousal;
                    }
                }

                heartTouching = 1.5769 + 0.7356 * arousal;

                if (this.calc_style == CalcStyle.spread_edges_liking || this.calc_style == CalcStyle.spread_edges_arousal)
                {
                    // As with liking, the two heartTouching lines cross at arousal 2, giving about
                    // 3.05, and the steep line gives 1 at arousal 1.
                    if (heartTouching < 3.05)
                    {
                        heartTouching = -1.0481 + 2.0481 * arousal;
                    }
                }
                
                last_arousal = arousal;
                last_liking = liking;
                last_heartTouching = heartTouching;
                // The totals run over every window since the last reset, so getAppreciation
                // averages the whole session rather than a recent span.
                arousal_total += arousal;
                liking_total += liking;
                heartTouching_total += heartTouching;
                
                System.Console.WriteLine("---App Calc: avgAtt  : " + avgAtt);
                System.Console.WriteLine("---App Calc: avgMed  : " + avgMed );
                System.Console.WriteLine("---App Calc: arousal : " + arousal);
                System.Console.WriteLine("---App Calc: liking  : " + liking );
                System.Console.WriteLine("---App Calc: heartTo : " + heartTouching );
                
                System.Console.WriteLine("---App Calc: wndw cnt: " + this.window_cnt);
                System.Console.WriteLine("---App Calc: ars totl: " + this.arousal_total	);
                System.Console.WriteLine("---App Calc: lkg totl: " + this.liking_total	);
                System.Console.WriteLine("---App Calc: ht totl : " + this.heartTouching_total );

                // Clearing the counts and sums starts the next window from scratch. window_cnt and
                // the score totals are kept.
                att_sample_cnt = 0;
                med_sample_cnt = 0;
                att_total = 0;
                med_total = 0;
                return true;
            }
            return false;
        }
    }
}

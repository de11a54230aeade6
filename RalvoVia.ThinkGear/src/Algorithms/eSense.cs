/*
 * Computes a 0–100 attention or meditation level from EEG band powers, once per update. Each call
 * turns a ratio of band-power sums into an integer log2 difference with three fractional bits. It
 * then follows the recent minimum and maximum of that ratio and keeps a slower, wider output range
 * around them. The ratio's position inside that range becomes a percentage, which is averaged over
 * four updates, mapped onto a curve, and damped into a 0–10 level. ESENSE_reset must run first to
 * set the type and starting state. ESENSE_update then runs once per new set of powers, and the
 * getters read its latest results.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithms
{
    /// <summary>
    /// All state is held in public fields and changes in place on each update, so one instance
    /// follows exactly one eSense type.
    /// </summary>
    public class eSense
    {
        public const byte ESENSE_ATTENTION = 0x01;
        public const byte ESENSE_MEDITATION = 0x02;

        const int LEVEL_HISTORY_SIZE = 4;

        /// <summary>
        /// Damping factors: a drop moves prevScaledLevel by 20% of the gap plus 1, and a rise moves
        /// it by 55%. FLOOR and EFFECTIVE_RANGE map 60..90 onto 0..10.
        /// </summary>
        const float DROP_SPEED = 0.2f;
        const float LIFT_SPEED = 0.55f;
        const float EFFECTIVE_RANGE = 30.0f;
        const int FLOOR = 60;
        const int GRANULARITY = 10;

        const int INTEGER_EEGPOWERS_AVAILABLE = 0;

        /// <summary>
        /// The first four updates only gather history. The output range is set at the end of the
        /// fourth, and the getters return 0 until then.
        /// </summary>
        const int NUM_INIT_RATIOS = 4;
        const int NEUTRAL_LEVEL = 44;

        const int EEG_DELTA = 0;
        const int EEG_THETA = 1;
        const int EEG_ALPHA1 = 2;
        const int EEG_ALPHA2 = 3;
        const int EEG_BETA1 = 4;
        const int EEG_BETA2 = 5;
        const int EEG_GAMMA1 = 6;
        const int EEG_GAMMA2 = 7;

        public byte type; /* ESENSE_ATTENTION or ESENSE_MEDITATION */

        /// <summary>
        /// Counts updates and stops at 6. Values 0–3 mean initialization, and from 6 on the history
        /// bounds can contract.
        /// </summary>
        public int ratioIndex; /* index of next write */

        public int rawRatio;
        /// <summary>
        /// The last four unclamped percentages, oldest first, averaged into smoothedLevel.
        /// </summary>
        public uint[] levels = new uint[LEVEL_HISTORY_SIZE];
        public int historyMin;
        public int historyMax;
        public int historyAmp;
        public int historyMinContractionCounter;
        public int historyMaxContractionCounter;
        public int rangeMin;
        public int rangeMax;
        public bool initRangeMinContractionCounter;
        public bool initRangeMaxContractionCounter;
        public int rangeMinContractionCounter;
        public int rangeMaxContractionCounter;
        public bool rangeMinContractionAllowed;
        public bool rangeMaxContractionAllowed;
        public int dampenedLevel;
        public int prevScaledLevel;
        public int smoothedLevel;
        public int scaledLevel;

        

        public eSense()
        {
        }

        /// <summary>
        /// REset
        /// </summary>
        /// <param name="eSenseType"></param>
        public void ESENSE_reset(byte eSenseType)
        {
            // Sets both contraction counters to 31 and marks them for re-initialization. Fills the
            // level history with 44, so the first smoothed values start from neutral rather than
            // from zero.
            int i = 0;
            this.type = eSenseType;


            rawRatio = 0;

            ratioIndex = 0;

            historyMin = 0;
            historyMax = 0;
            historyAmp = 0;
            historyMinContractionCounter = 0;
            historyMaxContractionCounter = 0;

            rangeMin = 0;
            rangeMax = 0;
            initRangeMinContractionCounter = true;
            initRangeMaxContractionCounter = true;
            rangeMinContractionCounter = 31;
            rangeMaxContractionCounter = 31;
            rangeMinContractionAllowed = false;
            rangeMaxContractionAllowed = false;

            dampenedLevel = FLOOR;

            prevScaledLevel = 0;

            for (i = 0; i < LEVEL_HISTORY_SIZE; i++)
            {
                levels[i] = NEUTRAL_LEVEL;
            }
            smoothedLevel = 0;
            scaledLevel = 0;

        }
  
        /// <summary>
        /// Update, called once a second per Mindset.
        /// Attention and meditation are calculated
        /// from different eegPowers.
        /// If eegPower is null, it does the previous
        /// rawRatio again.
        /// </summary>
        /// <param name="eegPowers">EEG band powers, or null</param>
        public void ESENSE_update(double[] eegPowers)
        {
            // Locals only. out3 holds the gap that sets a contraction counter's start value, and
            // out2 the step between the damped and the new scaled level.
            double numerator = 0.0;
            double denominator = 0.0;
            uint level = 0;
            uint Dstep = 0; /* potential denominator for scaling */
            uint out1 = 0, out3 = 0;
            int out2 = 0;
            uint j = 0;
            bool lessThanMin = false;
            bool greaterThanMax = false;
            bool rangeLessThanMin = false;
            bool rangeGreaterThanMax = false;

            if (eegPowers != null)
            {
                // The powers are indexed by the EEG_* constants, so at least six entries are
                // needed. A type that matches neither case leaves both sums at 0 and rawRatio at
                // 0.
                switch (this.type)
                {
                case ESENSE_ATTENTION:
                    {
                        numerator = eegPowers[EEG_BETA2];
                        denominator = eegPowers[EEG_THETA] + eegPowers[EEG_ALPHA1] +
                        eegPowers[EEG_ALPHA2];
                    }
                    break;
                case ESENSE_MEDITATION:
                    {
                        numerator = eegPowers[EEG_ALPHA1] + eegPowers[EEG_ALPHA2];
                        denominator = eegPowers[EEG_THETA] + eegPowers[EEG_BETA1] +
                        eegPowers[EEG_BETA2];
                    }
                    break;
                }
                // The sums are truncated to whole numbers, and the result is a log2 difference in
                // eighths. For example, numerator 12 gives 28, denominator 3 gives 12, and
                // rawRatio is 16, about log2(4) = 2 times 8.
                this.rawRatio = approxLog2((ulong)numerator) - approxLog2((ulong)denominator);
            }

            // On the first update the history collapses onto the first ratio, so the min/max tests
            // below start from it.
            if (ratioIndex < 1)
            {
                historyMin = rawRatio;
                historyMax = rawRatio;
            }

            lessThanMin = rawRatio < historyMin;
            greaterThanMax = rawRatio > historyMax;

            // During initialization the output range stays 0..0, which makes level computation
            // fall back to the neutral value.
            if (ratioIndex < NUM_INIT_RATIOS)
            {
                rangeLessThanMin = false;
                rangeGreaterThanMax = false;
                rangeMinContractionAllowed = false;
                rangeMaxContractionAllowed = false;
            }
            if (ratioIndex < NUM_INIT_RATIOS)
            {
                rangeMin = 0;
                rangeMax = 0;
            }

            // After six updates, a new extreme resets its bound at once. A bound that is not
            // reached for 15 updates moves inward by one per update until the ratio touches or
            // passes it again.
            if (ratioIndex > 5)
            {
                if (lessThanMin)
                {
                    historyMin = rawRatio;
                    historyMinContractionCounter = 0;
                }
                else
                {
                    if (rawRatio == historyMin)
                    {
                        historyMinContractionCounter = 0;
                    }
                    else
                    {
                        // The counter stays at 15 once reached, so contraction continues on every
                        // later update rather than once per 15.
                        if (historyMinContractionCounter == 15)
                        {
                            historyMin++;
                        }
                        else
                        {
                            historyMinContractionCounter++;
                        }
                    }
                }
                if (greaterThanMax)
                {
                    historyMax = rawRatio;
                    historyMaxContractionCounter = 0;
                }
                else
                {
                    if (rawRatio == historyMax)
                    {
                        historyMaxContractionCounter = 0;
                    }
                    else
                    {
                        if (historyMaxContractionCounter == 15)
                        {
                            historyMax--;
                        }
                        else
                        {
                            historyMaxContractionCounter++;
                        }
                    }
                }
            }
            else
            {
                if (lessThanMin)
                    historyMin = rawRatio;
                if (greaterThanMax)
                    historyMax = rawRatio;
            }

            // historyAmp is the width of the recent ratio spread, used as the margin the output
            // range may keep beyond the history bounds.
            historyAmp = historyMax - historyMin;

            if (initRangeMinContractionCounter)
            {
                initRangeMinContractionCounter = false;
                // Gap between the lower bound of the history zone (historyMin - historyAmp) and
                // rangeMin. A gap over 63 starts the counter at 0 (contract now), over 31 at 1,
                // over 15 at 3, and otherwise at 6. A zero gap gives 31 and re-arms the
                // initialization.
                out3 = (uint)(historyMin - historyAmp - rangeMin);
                if (out3 > 63)
                {
                    rangeMinContractionCounter = 0;
                }
                else if (out3 > 31)
                {
                    rangeMinContractionCounter = 1;
                }
                else if (out3 > 15)
                {
                    rangeMinContractionCounter = 3;
                }
                else if (out3 > 0)
                {
                    rangeMinContractionCounter = 6;
                }
                else
                {
                    rangeMinContractionCounter = 31;
                }
                if (out3 <= 0)
                {
                    initRangeMinContractionCounter = true;
                }
            }

            if (initRangeMaxContractionCounter)
            {
                initRangeMaxContractionCounter = false;
                // Same mapping as for the minimum, measured from the top of the history zone
                // (historyMax + historyAmp) up to rangeMax.
                out3 = (uint)(rangeMax - (historyMax + historyAmp));
                if (out3 > 63)
                {
                    rangeMaxContractionCounter = 0;
                }
                else if (out3 > 31)
                {
                    rangeMaxContractionCounter = 1;
                }
                else if (out3 > 15)
                {
                    rangeMaxContractionCounter = 3;
                }
                else if (out3 > 0)
                {
                    rangeMaxContractionCounter = 6;
                }
                else
                {
                    rangeMaxContractionCounter = 31;
                }
                if (out3 <= 0)
                {
                    initRangeMaxContractionCounter = true;
                }
            }

            // A range bound may contract only while it lies more than one historyAmp beyond the
            // matching history bound.
            if (ratioIndex >= NUM_INIT_RATIOS)
            {
                rangeLessThanMin = rawRatio < rangeMin;
                rangeGreaterThanMax = rawRatio > rangeMax;
                rangeMinContractionAllowed = rangeMin <
                                      historyMin - historyAmp;
                rangeMaxContractionAllowed = rangeMax > historyMax + historyAmp;
            }

            // The range widens at once to cover any new ratio. It narrows by one step at most per
            // update, only while it is wider than GRANULARITY (10), contraction is allowed and
            // that side's counter is 0.
            if (ratioIndex >= NUM_INIT_RATIOS)
            {
                if (rangeLessThanMin)
                {
                    rangeMin = rawRatio;
                }
                else if (rangeMax - rangeMin > GRANULARITY &&
                      rangeMinContractionAllowed &&
                      rangeMinContractionCounter == 0)
                {
                    rangeMin++;
                }
                if (rangeGreaterThanMax)
                {
                    rangeMax = rawRatio;
                }
                else if (rangeMax - rangeMin > GRANULARITY &&
                      rangeMaxContractionAllowed && rangeMaxContractionCounter == 0)
                {
                    rangeMax--;
                }
            }

            // When contraction is not allowed or the counter has reached 0, the counter goes back
            // to 31 and the next update recomputes its start from the gap. Otherwise it counts
            // down by one.
            if (!initRangeMinContractionCounter)
            {
                if (!rangeMinContractionAllowed || (rangeMinContractionCounter == 0))
                {
                    rangeMinContractionCounter = 31;
                    initRangeMinContractionCounter = true;
                }
                else
                {
                    rangeMinContractionCounter--;
                    initRangeMinContractionCounter = false;
                }
            }
            if (!initRangeMaxContractionCounter)
            {
                if (!rangeMaxContractionAllowed || (rangeMaxContractionCounter == 0))
                {
                    rangeMaxContractionCounter = 31;
                    initRangeMaxContractionCounter = true;
                }
                else
                {
                    rangeMaxContractionCounter--;
                    initRangeMaxContractionCounter = false;
                }
            }

            /* calculate latest rawRatio value */

            if (rangeMax == rangeMin)
            {
                /* don't divide by zero */
                level = NEUTRAL_LEVEL;
                Dstep = 1;
            }
            else
            {
                // (raw - min) * 50 divided by half the width is the percentage position of
                // rawRatio in the range. For example, raw 30 in 20..40 gives 500 / 10 = 50.
                level = (uint)((rawRatio - rangeMin) * 32 +
                               (rawRatio - rangeMin) * 16 +
                               (rawRatio - rangeMin) * 2);
                Dstep = (uint)((rangeMax - rangeMin) >> 1);
                /* protect against divide-by-zero */
                if (Dstep == 0)
                {
                    /* insure a minimum value */
                    Dstep = 1;
                }
            }

            // Integer division. If the range is equal, this yields 44 with Dstep 1.
            out1 = level / Dstep;

            /* bound the output value */
            if (out1 > 100)
            {
                out1 = 100;
            }

            /* time-window average levels */
            for (j = 1; j < LEVEL_HISTORY_SIZE; j++)
            {
                // Drops the oldest entry and appends the new percentage, so the window always
                // holds exactly four entries.
                levels[j - 1] = levels[j];
            }
            levels[LEVEL_HISTORY_SIZE - 1] = out1;

            this.smoothedLevel = 0;
            for (j = 0; j < LEVEL_HISTORY_SIZE; j++)
            {
                this.smoothedLevel += (int)levels[j];
            }
            // Shifting right by 2 divides by four, which gives the integer mean of the four
            // entries.
            this.smoothedLevel >>= 2;

            /* bound for minumum 1 to flag noisy readings */
            if (this.smoothedLevel < 21)
            {
                // Averages below 21 are pinned to 1, which is kept apart from the 0 that the
                // getters return during initialization.
                this.scaledLevel = 1; /* POOR_SIGNAL condition */
            }
            else if (this.smoothedLevel < 40)
            {
                // About 1.625 * s - 32. For example, 30 gives 30 + 15 + 3 - 32 = 16 and 39 gives
                // 30.
                this.scaledLevel = this.smoothedLevel +
                                            (this.smoothedLevel >> 1) +
                                            (this.smoothedLevel >> 3) -
                                            32;
            }
            else if (this.smoothedLevel < 80)
            {
                // About 1.656 * s - 32. For example, neutral 44 gives 44 + 22 + 5 + 1 - 32 = 40,
                // 50 gives 50, and 79 gives 97.
                this.scaledLevel = this.smoothedLevel +
                                            (this.smoothedLevel >> 1) +
                                            (this.smoothedLevel >> 3) +
                                            (this.smoothedLevel >> 5) -
                                            32;
            }
            else
            {
                this.scaledLevel = 100;
            }

            /* * Dampened with fast drop rate, gives a sense of urgency.
             *      Lift rate of half more per sec (ALL INTEGERS)
             */
            out2 = this.prevScaledLevel - this.scaledLevel;

            if (this.scaledLevel < this.prevScaledLevel)
            {
                // A drop moves 20% of the gap plus 1, and never below FLOOR. For example, prev 90
                // and scaled 40 give 50 * 0.2 + 1 = 11, so prev becomes 79.
                this.prevScaledLevel -= (int)(out2 * DROP_SPEED + 1);
                if (this.prevScaledLevel < FLOOR)
                {
                    this.prevScaledLevel = FLOOR;
                }
            }
            else
            {
                // out2 is zero or negative here, so the fast 55% step lifts the level. For
                // example, prev 60 and scaled 100 give (int)(-40 * 0.55 + 1) = -21, so prev
                // becomes 81.
                this.prevScaledLevel -= (int)(out2 * LIFT_SPEED + 1);
            }
            // Maps prevScaledLevel from 60..90 onto 0..10. For example, 81 gives 21 / 30 * 10 = 7
            // after truncation.
            dampenedLevel = (int)(((this.prevScaledLevel - FLOOR) / EFFECTIVE_RANGE) * GRANULARITY);
            if (this.dampenedLevel > GRANULARITY)
            {
                this.dampenedLevel = GRANULARITY;
            }
            else if (this.dampenedLevel < 0)
            {
                /* below the floor, e.g. still lifting from 0 after a reset */
                this.dampenedLevel = 0;
            }

            // On the fourth update (index 3) the output range is set to the history bounds widened
            // by half the history spread on each side.
            if (this.ratioIndex == 3)
            {
                this.rangeMin = this.historyMin - (this.historyAmp >> 1);
                this.rangeMax = this.historyMax + (this.historyAmp >> 1);
            }
            // The index stops at 6, which keeps the later ratioIndex > 5 and >= 4 checks true from
            // then on.
            if (this.ratioIndex <= NUM_INIT_RATIOS + 1)
            {
                this.ratioIndex++;
            }

        }

        /// <summary>
        /// Get results
        /// </summary>
        /// <returns></returns>
        public byte ESENSE_getValue()
        {
            // Returns 0 until four updates have run, and then the latest scaled level, which lies
            // between 1 and 100.
            if (this.ratioIndex < NUM_INIT_RATIOS)
            {
                return 0;
            }
            else
            {
                return (byte)this.scaledLevel;
            }
        }

        /// <summary>
        /// Get results
        /// </summary>
        /// <returns></returns>
        public byte ESENSE_getDampenedValue()
        {
            // Returns 0 until four updates have run, and then the damped level from 0 to 10.
            if (this.ratioIndex < NUM_INIT_RATIOS)
            {
                return 0;
            }
            else
            {
                return (byte)this.dampenedLevel;
            }
        }
        
    /// <summary>
    /// Fixed-point log2 with three fractional bits: eight times the position of the highest set
    /// bit, plus the three bits under it read as a binary fraction. For example, 12 (binary 1100)
    /// gives 3 * 8 + 4 = 28. A value of 1 gives 0.
    /// </summary>
    int approxLog2(UInt64 value)
    {
        uint i = 0;
        UInt64 bitMask = 0;
        uint top = 0;

        bitMask = 0x8000000000000000;
        i = 63;

        // Scans down from bit 63 to the highest set bit, leaving its index in i.
        while ((bitMask != 0) && ((value & bitMask) == 0))
        {
            bitMask >>= 1;
            i--;
        }
        if (bitMask == 0)
        {
            /* value = 0 is invalid input */
            return 0;
        }

        /* find the first set bit */
        top = i * 8;

        /* 
         *  * inside this 8-bit segment
         *      * locate the 4-bit nibble with the set bit
         *      */
        bitMask >>= 1;
        // Each of the next three lower bits adds 4, 2 and 1 eighths. Under bit 2 fewer than three
        // bits exist, and the mask becomes 0 and adds nothing.
        if ((value & bitMask) != 0)
        {
            top += 4;
        }
        bitMask >>= 1;
        if ((value & bitMask) != 0)
        {
            top += 2;
        }
        bitMask >>= 1;
        if ((value & bitMask) != 0)
        {
            top += 1;
        }

        return (int)top;
    }
	
    }; /* end structure */

}

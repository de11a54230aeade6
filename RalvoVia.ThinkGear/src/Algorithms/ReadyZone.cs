/*
 * Converts a stream of attention and meditation samples into a zone from 0 to 9, kept in shared
 * fields. The constructor calls reset, which clears the sample history and marks the zone as
 * undetermined (255). Each update shifts the previous sample into the *_last fields and picks the
 * highest attention band that both the previous and current samples reach. It then either moves to
 * that band's zone or steps one below it when meditation falls. getZone only reads the value that
 * update last wrote.
 */
namespace RalvoVia.ThinkGear.Algorithms
{
    public class ReadyZone
    {
        /// <summary>
        /// Only the previous and current attention samples are kept, and a band needs both to reach
        /// its threshold, so the lower of the two decides the zone.
        /// </summary>
        byte attention_current;
        byte attention_last;
        byte meditation_current;
        byte meditation_last;

        /// <summary>
        /// Meditation level recorded when the zone last changed; a later sample more than 4 below
        /// it steps the zone down one and becomes the new reference.
        /// </summary>
        byte meditation_threshold;
        /// <summary>
        /// Holds ZONE_IMPOSSIBLE until the first update after a reset, then a value from 0 to 9.
        /// </summary>
        byte zone_current;
        byte zone_last;

        const byte ZONE_IMPOSSIBLE = 0xFF;
        const byte ZONE_9 = 9;
        const byte ZONE_8 = 8;
        const byte ZONE_7 = 7;
        const byte ZONE_6 = 6;
        const byte ZONE_5 = 5;
        const byte ZONE_4 = 4;
        const byte ZONE_3 = 3;
        const byte ZONE_2 = 2;
        const byte ZONE_1 = 1;
        const byte ZONE_0 = 0;

        public ReadyZone()
        {
            // Starts a new instance in the same state that reset produces, so a fresh object and a
            // reset one behave alike.
            reset();
        }

        public void reset()
        {
            // With the attention history at 0, the first update sees a previous attention of 0,
            // which fails every band. That call therefore always lands in zone 0 and returns true,
            // because the zone was 255.
            attention_last = attention_current = 0;
            meditation_last = meditation_current = 0;
            zone_last = zone_current = ZONE_IMPOSSIBLE;
            meditation_threshold = 0;
        }


        /// <summary>
        /// The user-defined Zone
        /// </summary>
        /// <returns>Zone on success; 255 if a Zone has not yet been determined</returns>
        public byte getZone()
        {
            return zone_current;
        }

        /// <summary>
        /// Provides a new Attention and Meditation update to the 
        /// Zone Algorithm, to be evaluated for a potentially new
        /// Zone reading.
        /// </summary>
        /// <param name="attention">The user's Attention</param>
        /// <param name="meditation">The user's Meditation</param>
        /// <returns>
        /// true if a new Zone has been determined; 
        /// false otherwise</returns>
        public bool update(byte attention, byte meditation)
        {
            // Stays false when the sample leaves both the zone and the meditation reference
            // unchanged.
            bool update_ret = false;

            /* save current state as last state */
            attention_last = attention_current;
            // The shift has to happen before the new values are stored, otherwise the two-sample
            // band tests would compare the new sample with itself.
            meditation_last = meditation_current;

            /* update state with new sample */
            attention_current = attention;
            meditation_current = meditation;


            /* check if ready for Zone 9 */
            if (attention_current >= 94
                && attention_last >= 94)
            {
                // Any zone other than 9 is replaced, including 8 left by an earlier step-down in
                // this band, and the meditation reference is re-armed at the current sample.
                if (zone_current != ZONE_9)
                {
                    zone_current = ZONE_9;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
                else if (meditation_current < (meditation_threshold - 4))
                {
                    // The limit is computed in int, so a reference below 4 gives a negative limit
                    // that no byte can fall under. For example, a reference of 60 steps down at
                    // meditation 55 but not at 56.
                    zone_current--;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
            }
            /* check if ready for Zone 8 */
            else if (attention_current >= 88
                && attention_last >= 88)
            {
                // Reached when both samples are at least 88 but not both at least 94. For example,
                // a previous 95 and a current 90 give zone 8.
                if (zone_current != ZONE_8)
                {
                    zone_current = ZONE_8;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
                else if (meditation_current < (meditation_threshold - 4))
                {
                    // The lowered zone lasts only until the next sample in this band, which no
                    // longer matches 8 and so restores it through the branch above.
                    zone_current--;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
            }
            /* check if ready for Zone 7 */
            else if (attention_current >= 82
                && attention_last >= 82)
            {
                if (zone_current != ZONE_7)
                {
                    zone_current = ZONE_7;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
                else if (meditation_current < (meditation_threshold - 4))
                {
                    zone_current--;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
            }
            /* check if ready for Zone 6 */
            else if (attention_current >= 73
                && attention_last >= 73)
            {
                if (zone_current != ZONE_6)
                {
                    zone_current = ZONE_6;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
                else if (meditation_current < (meditation_threshold - 4))
                {
                    zone_current--;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
            }
            /* check if ready for Zone 5 */
            else if (attention_current >= 64
                && attention_last >= 64)
            {
                if (zone_current != ZONE_5)
                {
                    zone_current = ZONE_5;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
                else if (meditation_current < (meditation_threshold - 4))
                {
                    zone_current--;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
            }
            /* check if ready for Zone 4 */
            else if (attention_current >= 55
                && attention_last >= 55)
            {
                if (zone_current != ZONE_4)
                {
                    zone_current = ZONE_4;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
                else if (meditation_current < (meditation_threshold - 4))
                {
                    zone_current--;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
            }
            /* check if ready for Zone 3 */
            else if (attention_current >= 46
                && attention_last >= 46)
            {
                if (zone_current != ZONE_3)
                {
                    zone_current = ZONE_3;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
                else if (meditation_current < (meditation_threshold - 4))
                {
                    zone_current--;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
            }
            /* check if ready for Zone 2 */
            else if (attention_current >= 37
                && attention_last >= 37)
            {
                if (zone_current != ZONE_2)
                {
                    zone_current = ZONE_2;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
                else if (meditation_current < (meditation_threshold - 4))
                {
                    zone_current--;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
            }
            /* check if ready for Zone 1 */
            else if (attention_current >= 28
                && attention_last >= 28)
            {
                if (zone_current != ZONE_1)
                {
                    zone_current = ZONE_1;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
                else if (meditation_current < (meditation_threshold - 4))
                {
                    // From zone 1 the decrement yields 0. Zone 0 has no step-down branch, so the
                    // byte never wraps below 0.
                    zone_current--;
                    meditation_threshold = meditation_current;
                    update_ret = true;
                }
            }
            /* highest potential Zone not yet reached (Zone 0) */
            else
            {
                // Reached when either sample is below 28, including the first update after a
                // reset.
                if (zone_current != ZONE_0)
                {
                    zone_current = ZONE_0;
                    // Zone 0 keeps no meditation reference, so meditation alone cannot change it.
                    meditation_threshold = 0;
                    update_ret = true;
                }
            }

            // True for entering a band, returning to one after a step-down, or a step-down itself;
            // getZone then returns the new value.
            return update_ret;
        }
    }
}

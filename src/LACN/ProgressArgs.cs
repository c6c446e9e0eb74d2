/*
 * Event data that reports progress on one Step: how many items are done and an upper bound. Step
 * and count are fixed when constructed, while the maximum can still be set afterwards.
 */
using System;

namespace LACN
{
    public class ProgressArgs : EventArgs
    {
        private Step step;
        private int count;
        private int max_count;

        public int MaxCount
        {
            get
            {
                return max_count;
            }
            set
            {
                max_count = value;
            }
        }

        public Step Step
        {
            get
            {
                return step;
            }
        }

        public int Count
        {
            get
            {
                return count;
            }
        }

        /// <summary>
        /// Leaving out max gives MaxCount 0 until a bound is assigned.
        /// </summary>
        public ProgressArgs(Step step, int count, int max = 0)
        {
            this.step = step;
            this.count = count;
            max_count = max;
        }
    }
}

/*
 * Times repeated spans of work: Track returns a disposable that runs a shared stopwatch for one
 * span, and disposing it files the span in a per-millisecond histogram and updates the maximum.
 * Because the stopwatch runs only inside spans, it holds their summed time, which Average divides
 * by the sample count.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;

namespace AgentCommon
{
    public class TimingTracker
    {
        private readonly Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Histogram keyed by span length in whole milliseconds, truncated, so a 2.7 ms span counts
        /// under key 2; each value is how many spans fell in that bucket.
        /// </summary>
        private readonly SortedDictionary<long, int> times = new SortedDictionary<long, int>();
        private TimeSpan max = TimeSpan.Zero;

        public IDisposable Track()
        {
            return new Disposable(this);
        }

        private sealed class Disposable: IDisposable
        {
            private readonly TimingTracker tracker;
            private readonly TimeSpan elapsedStart;

            internal Disposable(TimingTracker tracker)
            {
                this.tracker = tracker;
                // Records the running total before starting so Dispose can subtract it and keep
                // only this span's time.
                this.elapsedStart = tracker.stopwatch.Elapsed;
                tracker.stopwatch.Start();
            }

            public void Dispose()
            {
                tracker.stopwatch.Stop();
                var elapsed = tracker.stopwatch.Elapsed - elapsedStart;
                if (elapsed > tracker.max)
                {
                    tracker.max = elapsed;
                }
                var ms = elapsed.Ticks / TimeSpan.TicksPerMillisecond;
                var count = 0;
                tracker.times.TryGetValue(ms, out count);
                tracker.times[ms] = count + 1;
            }
        }

        public int SampleCount { get { return times.Sum(x => x.Value); } }
        public TimeSpan Elapsed { get { return stopwatch.Elapsed; } }
        /// <summary>
        /// Uses the full-precision stopwatch total rather than the truncated millisecond buckets.
        /// </summary>
        public TimeSpan Average { get { return (times.Count == 0) ? TimeSpan.Zero : new TimeSpan(stopwatch.Elapsed.Ticks / SampleCount); } }
        public TimeSpan Max { get { return max; } }
        public IEnumerable<KeyValuePair<long,int>> Distribution { get { return times.AsEnumerable(); } }

        public TimeSpan Median
        {
            get
            {
                var median = TimeSpan.Zero;

                if (times.Count == 0)
                {
                    return median;
                }

                var size = SampleCount;
                // Worked case: spans of 1, 3, 5 and 7 ms give size 4 and midPoint 3; the walk
                // stops at key 5, and because two samples lie before that bucket and prev holds
                // key 3, the result becomes (5 + 3) / 2 = 4 ms. The halving is integer, so keys 3
                // and 4 give 3 ms.
                var midPoint = (size / 2) + 1;
                var processed = 0;
                var prev = default(KeyValuePair<long,int>);

                foreach (var item in times)
                {
                    processed += item.Value;
                    if (processed >= midPoint)
                    {
                        median = TimeSpan.FromMilliseconds(item.Key);
                        if (size % 2 == 0 &&
                             (midPoint - 1) <= (processed - item.Value) && // Make sure all the even time are present
                              prev.Value > 0)  // Make sure the previous item is valid
                        {
                            median = TimeSpan.FromMilliseconds((item.Key + prev.Key) / 2L);
                        }
                        break;
                    }
                    prev = item;
                }
                return median;
            }
        }

        public override string ToString()
        {
            return Elapsed.ToString() + " (Count: " + SampleCount + "; Avg: " + Average + "; Max: " + Max + "; Median: " + Median + ")";
        }
    }
}

/*
 * Helpers that treat times as offsets within a week, a TimeSpan counted from Sunday midnight, and
 * reshape lists of SimpleInterval active-hour spans on that scale. GetOffset maps a DateTime onto
 * the scale; the interval helpers shift, merge, widen or filter spans. ConnectAdjacentAhs and
 * ExpandAhsWithMargin assign through the foreach variable, so SimpleInterval is a reference type
 * and their base inputs are changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutonomicMgr
{
    static class TimeTools
    {
        static TimeTools()
        {
            ASunday = new DateTime(2019, 6, 9, 0, 0, 0);
        }

        public static DateTime ASunday { get; }

        /// <summary>
        /// Example: Tuesday 13:30:05 becomes 2.13:30:05, since DayOfWeek counts Sunday as 0;
        /// results lie in [0, 7 days).
        /// </summary>
        public static TimeSpan GetOffset(this DateTime time)
        {
            return new TimeSpan((int)time.DayOfWeek, time.Hour, time.Minute, time.Second, time.Millisecond);
        }

        /// <summary>
        /// Copies the spans into the previous, current and following week, then merges neighbours
        /// in list order whose end exactly equals the next start, so spans crossing the week
        /// boundary join. Example: 6.22:00–7.00:00 shifted back a week ends at 0.00:00, where the
        /// current week's 0.00:00–0.02:00 starts, giving -0.02:00–0.02:00. Input must be sorted by
        /// Start for merging to find its neighbours.
        /// </summary>
        internal static IEnumerable<SimpleInterval> GroupExtendedIntervals(this IEnumerable<SimpleInterval> intervals)
        {
            if (!intervals.Any()) return Enumerable.Empty<SimpleInterval>();

            var extIntervals = new List<SimpleInterval>();
            var offset = -TimeSpan.FromDays(7);
            for (int i = 0; i < 3; i++) // Add three weeks
            {
                foreach (var interval in intervals)
                {
                    extIntervals.Add(
                        new SimpleInterval() { Start = interval.Start + offset, End = interval.End + offset }
                        );
                }
                offset = offset + TimeSpan.FromDays(7);
            }

            var unifiedIntervals = new List<SimpleInterval>();
            var x = extIntervals.First().Start;
            var y = extIntervals.First().End;
            for (int i = 1; i < extIntervals.Count(); i++)
            {
                if (y == extIntervals.ElementAt(i).Start)
                {
                    y = extIntervals.ElementAt(i).End;
                }
                else
                {
                    unifiedIntervals.Add(
                       new SimpleInterval() { Start = x, End = y }
                       );

                    x = extIntervals.ElementAt(i).Start;
                    y = extIntervals.ElementAt(i).End;
                }
            }
            unifiedIntervals.Add(
                   new SimpleInterval() { Start = x, End = y }
                   );

            return unifiedIntervals;
        }

        /// <summary>
        /// For each base span, if an added span covers its start from earlier, the start moves to
        /// the first such span's start; likewise the end extends to the first added span crossing
        /// it. Example: base 1.09:00–1.17:00 with added 1.08:00–1.09:30 becomes 1.08:00–1.17:00.
        /// </summary>
        internal static IEnumerable<SimpleInterval> ConnectAdjacentAhs(this IEnumerable<SimpleInterval> ahs_base, IEnumerable<SimpleInterval> ahs_add)
        {
            var extAhs = new List<SimpleInterval>();
            foreach (var baseAh in ahs_base)
            {
                var candidate1 = ahs_add.Where(x => baseAh.Start <= x.End && x.Start < baseAh.Start);
                if (candidate1.Any())
                {
                    baseAh.Start = candidate1.First().Start;
                }
                var candidate2 = ahs_add.Where(x => x.Start <= baseAh.End && baseAh.End < x.End);
                if (candidate2.Any())
                {
                    baseAh.End = candidate2.First().End;
                }

                extAhs.Add(new SimpleInterval() { Start = baseAh.Start, End = baseAh.End });
            }
            return extAhs;
        }

        /// <summary>
        /// Moves one edge outward in 15-minute steps. Steps where the edge lies inside an
        /// occasional span are free; other steps spend 15 minutes of margin, and the loop stops
        /// once the margin goes negative. Example with no occasionals: a margin of 30 extends by
        /// 30, 20 by 15, and 0 by nothing.
        /// </summary>
        internal static IEnumerable<SimpleInterval> ExpandAhsWithMargin(this IEnumerable<SimpleInterval> ahs_base, IEnumerable<SimpleInterval> occasionals, int marginMinutes, bool expandToPast)
        {
            var extAhs = new List<SimpleInterval>();
            foreach (var ah in ahs_base)
            {
                var margin = marginMinutes;
                while (true)
                {
                    if (!occasionals
                        .Where(oc => expandToPast ? ah.Start <= oc.End && oc.Start < ah.Start : oc.Start <= ah.End && ah.End < oc.End)
                        .Any())
                    {
                        margin = margin - 15;
                        if (margin < 0)
                        {
                            break;
                        }
                    }

                    if (expandToPast)
                    {
                        ah.Start -= TimeSpan.FromMinutes(15);
                    }
                    else
                    {
                        ah.End += TimeSpan.FromMinutes(15);
                    }
                }

                extAhs.Add(new SimpleInterval() { Start = ah.Start, End = ah.End });
            }
            return extAhs;
        }

        /// <summary>
        /// Unlike the helpers above, builds new spans and leaves the inputs unchanged.
        /// </summary>
        internal static IEnumerable<SimpleInterval> AddMarginsToAhs(IEnumerable<SimpleInterval> ahs, TimeSpan preMargin, TimeSpan postMargin)
        {
            var paddedAhs = new List<SimpleInterval>();

            foreach (var ah in ahs)
            {
                paddedAhs.Add(new SimpleInterval() { Start = ah.Start - preMargin, End = ah.End + postMargin });
            }

            return paddedAhs;
        }

        /// <summary>
        /// Assumes spans sorted by Start and merges any whose gap is at most PromoteHibernateLength
        /// minutes, keeping the later end, so spans contained in an earlier one vanish.
        /// </summary>
        internal static IEnumerable<SimpleInterval> JoinAhs(this IEnumerable<SimpleInterval> ahs)
        {
            var unifiedAhs = new List<SimpleInterval>();
            if (ahs.Any())
            {
                var x = ahs.First().Start;
                var y = ahs.First().End;
                for (int i = 1; i < ahs.Count(); i++)
                {
                    if (y + TimeSpan.FromMinutes(Constants.PromoteHibernateLength) >= ahs.ElementAt(i).Start)
                    {
                        y = ahs.ElementAt(i).End > y ? ahs.ElementAt(i).End : y;
                    }
                    else
                    {
                        unifiedAhs.Add(
                           new SimpleInterval() { Start = x, End = y }
                           );

                        x = ahs.ElementAt(i).Start;
                        y = ahs.ElementAt(i).End;
                    }
                }
                unifiedAhs.Add(
                    new SimpleInterval() { Start = x, End = y }
                    );
            }
            return unifiedAhs;
        }

        internal static IEnumerable<SimpleInterval> TakeCurrentWeekAhs(this IEnumerable<SimpleInterval> ahs)
        {
            foreach (var ah in ahs)
            {
                // Only Start is tested, so a kept span may end past 7 days.
                if (ah.Start >= TimeSpan.FromDays(0) && ah.Start < TimeSpan.FromDays(7))
                {
                    yield return new SimpleInterval() { Start = ah.Start, End = ah.End };
                }
            }
        }
    }
}

/*
 * Data types for weekly away intervals: raw offsets within a week, intervals stored as time spans
 * from a base time for the XML contract, away intervals that carry a confidence, and total time
 * per confidence.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace AutonomicMgr
{
    public class RawInterval
    {
        public long WeeklyStartOffsetInUs { get; set; }
        public long WeeklyEndOffsetInUs { get; set; }
        public int Confidence { get; set; }
    }

    /// <summary>
    /// An empty namespace keeps the serialized element names free of the default contract
    /// namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class SimpleInterval
    {
        [DataMember]
        public TimeSpan Start { get; set; }
        [DataMember]
        public TimeSpan End { get; set; }
        /// <summary>
        /// Start and End are offsets from baseTime; ToString applies them to TimeTools.ASunday, so
        /// its output shows a weekday and a time rather than a date.
        /// </summary>
        public DateTime GetAbsStart(DateTime baseTime) { return baseTime + Start; }
        public DateTime GetAbsEnd(DateTime baseTime) { return baseTime + End; }
        public override string ToString()
        {
            var aSunday = TimeTools.ASunday;
            return string.Format("{0}-{1}", GetAbsStart(aSunday).ToString("ddd HH:mm", CultureInfo.InvariantCulture),
                GetAbsEnd(aSunday).ToString("ddd HH:mm", CultureInfo.InvariantCulture));
        }
    }

    [DataContract(Namespace = "")]
    public class AwayInterval : SimpleInterval
    {
        // Away Confidence 80, 75, Unknown 40, Active 0
        [DataMember]
        public int Confidence { get; set; }

        public override string ToString()
        {
            return string.Format("{0}: {1}", base.ToString(), Confidence);
        }
    }


    public class IntervalSummary
    {
        public int Confidence { get; set; }
        public TimeSpan TotalTime { get; set; }

        public override string ToString()
        {
            // Hours are truncated to a whole number and minutes come from the remainder, e.g. 25.5
            // hours prints as 25h 30m.
            return string.Format("Away Confidence {0}: {1}h {2}m", Confidence, (int)TotalTime.TotalHours, TotalTime.Minutes);
        }
    }
}

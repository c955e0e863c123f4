using System;

namespace AutonomicMgr
{
    /// <summary>
    /// Plain data holder; the three properties are set independently and never checked against each
    /// other.
    /// </summary>
    class TimeZoneMarker
    {
        public DateTime TimeOfEvent { get; set; }
        public TimeSpan UtcOffset { get; set; }
        public TimeZoneInfo Timezone { get; set; }
    }
}

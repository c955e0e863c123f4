/*
 * Turns wake events from the event log into DateTimeOffset values carrying the local offset in
 * force when each wake happened. GetTimeZoneChangeDates reduces time zone change events to a list
 * of offset entries, each stamped with when it took effect, using the bias fields read by
 * GetEventData. AssociateAutoWakesWithTimeOffset then gives every wake the offset of the last
 * entry before it. PrintTimeZoneHistory prints that same list for inspection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using EventLogger.Net;

namespace AutonomicMgr
{
    static class AutoWakeBuilder
    {
        /// <summary>
        /// Any failure while querying either log is logged at informational level and yields an
        /// empty sequence instead of propagating.
        /// </summary>
        public static IEnumerable<DateTimeOffset> GetAutoWakeEventTimes()
        {
            List<EventRecord> wakeEvents;
            List<DateTimeOffset> timeZoneChangeDates;
            try
            {
                var reporter = new SsEventReporter(Constants.PresenceInfoLifetime);
                wakeEvents = reporter.FindEvents();
                var reporter2 = new KernelGeneralEventReporter(Constants.PresenceInfoLifetime + 7);
                timeZoneChangeDates = GetTimeZoneChangeDates(reporter2.GetTimeZoneChangeEvents());
            }
            catch (Exception e)
            {
                Logging.Write(EtwLogger.Level.Informational, "Exception in getting auto wake events. Probably no wake event was found. : {0}", e.Message);
                return Enumerable.Empty<DateTimeOffset>();
            }

            // The association runs lazily when the caller enumerates the result, which happens
            // outside this try block.
            return AssociateAutoWakesWithTimeOffset(wakeEvents, timeZoneChangeDates);
        }

        public static void PrintTimeZoneHistory(string systemLogPath = null)
        {
            // Without a path the live system log is queried; with one, that log file is read and
            // 3000 is passed in place of the lifetime-based argument.
            var reporter = string.IsNullOrEmpty(systemLogPath) ? new KernelGeneralEventReporter(Constants.PresenceInfoLifetime + 7) : new KernelGeneralEventReporter(3000, systemLogPath);
            var timeZoneChangeDates = GetTimeZoneChangeDates(reporter.GetTimeZoneChangeEvents());
            foreach (var item in timeZoneChangeDates)
            {
                Console.WriteLine(item);
            }
        }

        public static IEnumerable<DateTimeOffset> AssociateAutoWakesWithTimeOffset(IEnumerable<EventRecord> wakeEvents, IEnumerable<DateTimeOffset> timeZoneChangeDates)
        {
            foreach (var wakeEvt in wakeEvents)
            {
                if (wakeEvt.TimeCreated.HasValue)
                {
                    DateTime evtTimeUtc = wakeEvt.TimeCreated.Value.ToUniversalTime();
                    // Entries are taken in their stored order as chronological, and Last picks the
                    // newest one strictly before the wake; it throws InvalidOperationException if
                    // none precedes it.
                    TimeSpan offset = timeZoneChangeDates.Last(d => d.UtcDateTime < evtTimeUtc).Offset;
                    // Example: a wake at 10:00 UTC with offset +09:00 gives local 19:00, stored as
                    // 19:00+09:00, the same instant; the kind must be Unspecified because
                    // DateTimeOffset rejects a UTC-kind DateTime paired with a non-zero offset.
                    var localTime = DateTime.SpecifyKind(evtTimeUtc + offset, DateTimeKind.Unspecified);
                    yield return new DateTimeOffset(localTime, offset);
                }
            }
        }

        /// <summary>
        /// Bias is in minutes with the sign opposite to the offset, so a NewBias of -540 gives
        /// +09:00. The first event with OldBias and a creation time adds a single seed entry at a
        /// fixed early timestamp holding the pre-change offset, so wakes before the first change
        /// can still be matched.
        /// </summary>
        public static List<DateTimeOffset> GetTimeZoneChangeDates(IEnumerable<EventRecord> timeZoneChangeEvents)
        {
            var timeZoneChangeDates = new List<DateTimeOffset>();
            var hasOldBiasInformation = true;
            foreach (var timeZoneChangeEvt in timeZoneChangeEvents)
            {
                if (hasOldBiasInformation)
                {
                    var oldBias = GetEventData(timeZoneChangeEvt, "OldBias");
                    if (oldBias.HasValue)
                    {
                        if (timeZoneChangeEvt.TimeCreated.HasValue)
                        {
                            var offsetOldBias = TimeSpan.FromMinutes(-1 * oldBias.Value);
                            timeZoneChangeDates.Add(new DateTimeOffset(2016, 1, 1, 0, 0, 0, offsetOldBias));
                            hasOldBiasInformation = false;
                        }
                    }
                }

                var newBias = GetEventData(timeZoneChangeEvt, "NewBias");
                if (newBias.HasValue)
                {
                    if (timeZoneChangeEvt.TimeCreated.HasValue)
                    {
                        var offsetNewBias = TimeSpan.FromMinutes(-1 * newBias.Value);
                        DateTime localTime = DateTime.SpecifyKind(timeZoneChangeEvt.TimeCreated.Value.ToUniversalTime() + offsetNewBias, DateTimeKind.Unspecified);
                        timeZoneChangeDates.Add(new DateTimeOffset(localTime, offsetNewBias));
                    }
                }
            }
            // With no usable change events, the current local offset is assumed for the whole
            // history.
            if (timeZoneChangeDates.Count == 0)
            {
                timeZoneChangeDates.Add(new DateTimeOffset(2016, 1, 1, 0, 0, 0, TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow)));
            }
            return timeZoneChangeDates;
        }

        private static int? GetEventData(EventRecord eventRecord, string dataName)
        {
            if (eventRecord == null) return null;
            var record = eventRecord as EventLogRecord;
            if (record == null) return null;
            // The XPath selects the named Data element; only a boxed int counts as a value, so a
            // missing element or any other type gives null.
            using (var selector = new EventLogPropertySelector(new[] { $"Event/EventData/Data[@Name='{dataName}']" }))
            {
                var evtdataValue = record.GetPropertyValues(selector).FirstOrDefault();
                if (evtdataValue is int value)
                {
                    return value;
                }
            }

            return null;
        }
    }
}

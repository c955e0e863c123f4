/*
 * Base for readers of Windows event logs or saved log files. Subclasses call InitReader once to
 * open a reader filtered by provider and by a recent time window. FindEvents then scans every
 * matching record with a predicate and rewinds afterwards, so the next search starts from the
 * beginning again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;

namespace AutonomicMgr
{
    public abstract class EventReporter
    {
        /// <summary>
        /// Set only by InitReader, so FindEvents fails with a null reference if a subclass never
        /// called it.
        /// </summary>
        protected EventLogReader elReader;

        // Initialization. Subclasses call it.
        protected void InitReader(PathType pathType, string path, string provider, int durationDays,
                                  string queryStringForEventData = "")
        {
            if (pathType == PathType.FilePath && !File.Exists(path))
                throw new FileNotFoundException();

            // XPath filter on the System element using UTC times in sortable format; e.g.
            // durationDays 7 selects events created from seven days before now up to now, and any
            // extra EventData clause is appended inside the outer brackets.
            var eventQuery = string.Format(
                " *[System[Provider[@Name='{0}'] and TimeCreated[@SystemTime >= '{1}' and @SystemTime <= '{2}']]{3}]",
                provider,
                DateTime.UtcNow.AddDays(-1 * durationDays).ToString("s"),
                DateTime.UtcNow.ToString("s"),
                queryStringForEventData);
            var elQuery = new EventLogQuery(path, pathType, eventQuery);

            elReader = new EventLogReader(elQuery);
        }

        // No search condition == all events
        public List<EventRecord> FindEvents() => FindEvents(x => true);

        // search the event which includes "eventStr" in the description about the event.
        public List<EventRecord> FindEvents(string eventStr) => FindEvents(x => x.FormatDescription()?.Contains(eventStr) ?? false);
        public List<EventRecord> FindEvents(int eventId) => FindEvents(x => x.Id == eventId);
        public List<EventRecord> FindEvents(Predicate<EventRecord> predicate)
        {
            var result = new List<EventRecord>();
            EventRecord target;

            while ((target = elReader.ReadEvent()) != null)
            {
                if (predicate(target)) result.Add(target);
            };
            // Rewinds after reaching the end, so repeated calls each see the full filtered set.
            elReader.Seek(SeekOrigin.Begin, 0);

            return result;
        }
    }
}

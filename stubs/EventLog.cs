// Stand-in for the Windows Event Log reader (System.Diagnostics.Eventing.Reader), which Mono's
// System.Core lacks. A log is an XML file of Event elements as `wevtutil qe /f:xml` prints them,
// under one root element: a FilePath query reads the file given, a LogName query reads
// %SystemRoot%\System32\winevt\Logs\<log name, '/' written as %4>.evtx. Only the members that
// the program calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            PathType = pathType;
            Query = query;
        }

        internal string Path { get; }
        internal PathType PathType { get; }
        internal string Query { get; }
    }

    public class EventLogPropertySelector : IDisposable
    {
        public EventLogPropertySelector(IEnumerable<string> propertyQueries)
        {
            PropertyQueries = propertyQueries.ToList();
        }

        internal List<string> PropertyQueries { get; }

        // Holds no native handle here, so there is nothing to release.
        public void Dispose()
        {
        }
    }

    public abstract class EventRecord
    {
        public abstract int Id { get; }
        public abstract DateTime? TimeCreated { get; }
        public abstract string FormatDescription();
    }

    public class EventLogRecord : EventRecord
    {
        // The event with its namespace removed, so that XPath paths such as
        // Event/EventData/Data[@Name='OldBias'] apply as written.
        private readonly XElement evt;

        internal EventLogRecord(XElement evt)
        {
            this.evt = evt;
        }

        public override int Id => (int)evt.Element("System").Element("EventID");

        public override DateTime? TimeCreated
        {
            get
            {
                var systemTime = (string)evt.Element("System")?.Element("TimeCreated")?.Attribute("SystemTime");
                return systemTime == null ? (DateTime?)null : DateTime.Parse(systemTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToLocalTime();
            }
        }

        public override string FormatDescription() => (string)evt.Element("RenderingInfo")?.Element("Message");

        /// <summary>
        /// The value of each path on the event: an int where the text is an integer, else the text;
        /// null where the path finds nothing.
        /// </summary>
        public IList<object> GetPropertyValues(EventLogPropertySelector propertySelector)
        {
            return propertySelector.PropertyQueries.Select(path =>
            {
                var text = new XDocument(evt).XPathSelectElement(path)?.Value;
                return int.TryParse(text, out int number) ? number : (object)text;
            }).ToList();
        }
    }

    public class EventLogReader
    {
        private readonly List<EventLogRecord> events;
        private int position;

        /// <summary>
        /// Applies the query that EventReporter builds: the provider name, the SystemTime window
        /// and an optional EventData[Data[@Name='…'] = '…'] condition.
        /// </summary>
        public EventLogReader(EventLogQuery eventQuery)
        {
            var file = eventQuery.PathType == PathType.FilePath ? eventQuery.Path
                : Path.Combine(Environment.ExpandEnvironmentVariables("%SystemRoot%"), "System32", "winevt", "Logs", eventQuery.Path.Replace("/", "%4") + ".evtx");
            var provider = Regex.Match(eventQuery.Query, @"Provider\[@Name='([^']*)'\]").Groups[1].Value;
            var earliest = QueryTime(eventQuery.Query, ">=");
            var latest = QueryTime(eventQuery.Query, "<=");
            var data = Regex.Match(eventQuery.Query, @"EventData\[Data\[@Name='([^']*)'\] = '([^']*)'\]");

            events = (from e in XElement.Load(file).Elements().Select(StripNamespace)
                      let record = new EventLogRecord(e)
                      let time = record.TimeCreated?.ToUniversalTime()
                      where (string)e.Element("System")?.Element("Provider")?.Attribute("Name") == provider && earliest <= time && time <= latest
                      where !data.Success || (e.Element("EventData")?.Elements("Data").Any(d => (string)d.Attribute("Name") == data.Groups[1].Value && d.Value == data.Groups[2].Value) ?? false)
                      select record).ToList();
        }

        private static DateTime QueryTime(string query, string comparison)
        {
            var text = Regex.Match(query, "@SystemTime " + comparison + " '([^']*)'").Groups[1].Value;
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        private static XElement StripNamespace(XElement element) =>
            new XElement(element.Name.LocalName, element.Attributes().Where(a => !a.IsNamespaceDeclaration),
                element.Nodes().Select(n => n is XElement child ? StripNamespace(child) : n));

        /// <summary>
        /// The next event, or null past the last one.
        /// </summary>
        public EventRecord ReadEvent() => position < events.Count ? events[position++] : null;

        public void Seek(SeekOrigin origin, long offset)
        {
            position = (int)offset + (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.End ? events.Count : position);
        }
    }
}

/*
 * Keeps a record of automatic wake events in an XML file and decides, for each one, whether it
 * disturbed the learned presence pattern. BuildAndSave reads the stored records and loads presence
 * analyzers from timestamped away-interval files. It then re-judges records that are still
 * unconfirmed, adds wake times newer than the latest stored one, and rewrites the file. A wake is
 * judged by comparing the confidence from an analyzer shortly before it with one from a few days
 * after it. Once an analyzer exists more than seven days past the wake, the verdict is marked
 * confirmed, and later runs copy it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;


namespace AutonomicMgr
{
    /// <summary>
    /// One wake event as it appears in the serialized list; HasConfirmed means AffectsPresence is
    /// final and is carried forward without being judged again.
    /// </summary>
    [DataContract]
    class AutoWake
    {
        [DataMember]
        public DateTimeOffset EventTime { get; set; }

        [DataMember]
        public bool AffectsPresence { get; set; }

        [DataMember]
        public bool HasConfirmed { get; set; }

        public override string ToString()
        {
            // Invariant culture keeps the day name and digits the same whatever the machine locale
            // is.
            return string.Format("Time: {0}, AffectsPresence: {1}, HasConfirmed: {2}", EventTime.ToString("yyyy-MM-dd (ddd) HH:mm:ss", CultureInfo.InvariantCulture), AffectsPresence, HasConfirmed);
        }
    }


    static class AutoWakeXml
    {
        private static readonly string xmlPath = Path.Combine(Constants.MyProgramDataFolder, Constants.AutoWakesXml);

        public static void BuildAndSave()
        {
            var autoWakes = new List<AutoWake>();
            var autoWakeEventTimes = AutoWakeBuilder.GetAutoWakeEventTimes();
            // Records older than DataRetentionDays (90) are filtered out here, so they are absent
            // from the next save.
            var prevAutoWakes = ReadFromXml().Where(a => a.EventTime.LocalDateTime > DateTime.Now.AddDays(-1 * Constants.DataRetentionDays));
            // Earliest date the analyzers must cover is the oldest unconfirmed wake, or 30 days
            // before today when every record is confirmed; e.g. an oldest unconfirmed wake 10 days
            // ago gives 10, and the four-day step below then loads analyzers from 14 days ago on.
            var prevDate = prevAutoWakes.Any(p => !p.HasConfirmed) ? prevAutoWakes.Where(p => !p.HasConfirmed).Min(p => p.EventTime.LocalDateTime) :
                DateTime.Today.AddDays(-1 * Constants.PresenceInfoLifetime);
            prevDate = prevDate.AddDays(-4); // includes data for past four days
            var analyzers = GetAnalyzers(prevDate);

            foreach (var prevAutoWake in prevAutoWakes)
            {
                if (prevAutoWake.HasConfirmed)
                {
                    autoWakes.Add(new AutoWake {
                        EventTime = prevAutoWake.EventTime,
                        AffectsPresence = prevAutoWake.AffectsPresence,
                        HasConfirmed = true
                    });
                }
                else if (prevAutoWake.EventTime.LocalDateTime >= DateTime.Today.AddDays(-1 * Constants.PresenceInfoLifetime))
                {
                    // Unconfirmed records are judged again with the current analyzers; unconfirmed
                    // ones older than 30 days before today match neither branch and are dropped.
                    autoWakes.Add(JudgeAutoWakeAffected(analyzers, prevAutoWake.EventTime));
                }
            }

            // Only wake times later than the newest stored one are judged, so wakes already
            // recorded are not added twice; with no stored records every reported time is taken.
            var newEventTimes = prevAutoWakes.Any() ? autoWakeEventTimes.Where(a => a > prevAutoWakes.Max(p => p.EventTime)) : autoWakeEventTimes;

            foreach (var newEventTime in newEventTimes)
            {
                autoWakes.Add(JudgeAutoWakeAffected(analyzers, newEventTime));
            }

            // When nothing remains, the existing file is left as it is rather than overwritten
            // with an empty list.
            if (autoWakes.Any())
                SaveToXml(autoWakes);
        }


        /// <summary>
        /// Any failure to open or parse, including a missing file on the first run, is logged as a
        /// warning and yields an empty sequence, which callers treat as no history.
        /// </summary>
        public static IEnumerable<AutoWake> ReadFromXml()
        {
            try
            {
                using (var reader = XmlReader.Create(xmlPath)) {
                    return new DataContractSerializer(typeof(AutoWake[])).ReadObject(reader) as AutoWake[];
                }
            }
            catch (Exception e) {
                Logging.Write(EventLogger.Net.EtwLogger.Level.Warning, "Exception occurred in reading AutoWakes.xml: {0}", e.Message);
                return Enumerable.Empty<AutoWake>();
            }
        }

        private static void SaveToXml(IEnumerable<AutoWake> autoWakes)
        {
            var settings = new XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true };
            using (var sw = XmlWriter.Create(xmlPath, settings)) {
                new DataContractSerializer(autoWakes.GetType()).WriteObject(sw, autoWakes);

                Logging.Write(EventLogger.Net.EtwLogger.Level.Informational, "Saved Auto Wake XML.");
            }
        }

        private static AutoWake JudgeAutoWakeAffected(IEnumerable<PresenceAnalyzer> analyzers, DateTimeOffset autoWakeTime)
        {
            // auto wake affects presence if the confidence from the 4 days preceding autoWakeTime is at least 25 higher than the one from 1 to 7 days after it, or the latter is 0
            var isAffected = false;
            // Becomes HasConfirmed; it is set when the wake is judged affected, or when data from
            // beyond the seven-day window already exists.
            var fixAffection = false;
            // Analyzers arrive sorted by file name, and so by time, so LastOrDefault picks the
            // latest one dated strictly inside the four days before the wake.
            var prevAnalyzer = analyzers.LastOrDefault(a => autoWakeTime.LocalDateTime.AddDays(-4) < a.presenceInfo.EventTime && a.presenceInfo.EventTime < autoWakeTime.LocalDateTime);
            var nextAnalyzer = analyzers.LastOrDefault(a => autoWakeTime.LocalDateTime.AddDays(1) < a.presenceInfo.EventTime && a.presenceInfo.EventTime < autoWakeTime.LocalDateTime.AddDays(7));
            if (prevAnalyzer != null && nextAnalyzer != null)
            {
                // Both confidences are read at the wake's own clock time; e.g. 80 before and 40
                // after differ by 40 and count as affected, while 80 and 60 differ by only 20 and
                // do not.
                var nextConfidence = nextAnalyzer.presenceInfo.GetConfidence(autoWakeTime.DateTime);
                if (prevAnalyzer.presenceInfo.GetConfidence(autoWakeTime.DateTime) - nextConfidence >= 25
                 || nextConfidence == 0)
                {
                    Logging.Write(EventLogger.Net.EtwLogger.Level.Warning,
                        "Affects presence. Event time: {0}",
                        autoWakeTime.DateTime.ToString("yyyy-MM-dd (ddd) HH:mm:ss", CultureInfo.InvariantCulture));
                    isAffected = true;
                    fixAffection = true;
                }
            }

            if (!fixAffection) {
                // An unaffected verdict becomes final only once some analyzer is dated more than
                // seven days after the wake; otherwise the record stays unconfirmed and is judged
                // again on the next run.
                if (analyzers.Any(a => autoWakeTime.LocalDateTime.AddDays(7) < a.presenceInfo.EventTime)) {
                    fixAffection = true;
                }
            }

            return new AutoWake {
                EventTime = autoWakeTime,
                AffectsPresence = isAffected,
                HasConfirmed = fixAffection
            };
        }

        /// <summary>
        /// File names embed a yyyy-MM-dd-HH-mm-ss timestamp, so comparing them with a name built
        /// from fromDate keeps files strictly later than it, and sorting by name sorts by time,
        /// which JudgeAutoWakeAffected relies on.
        /// </summary>
        private static IEnumerable<PresenceAnalyzer> GetAnalyzers(DateTime fromDate)
        {
            var d = new System.IO.DirectoryInfo(Constants.MyProgramDataFolder);
            var analyzers = new List<PresenceAnalyzer>();
            foreach (var f in d.EnumerateFiles(Constants.AwayIntervalsXmlSearchPattern)
                .Where(f => string.Compare(f.Name, string.Format("AwayIntervals-{0}.xml", fromDate.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture))) > 0)
                .OrderBy(f => f.Name)) {
                // A file the analyzer cannot load is skipped, so one bad file does not stop the
                // others from loading.
                try {
                    analyzers.Add(new PresenceAnalyzer(f.FullName));
                }
                catch (Exception) {
                    // File is empty or User is not present.
                }
            }
            return analyzers;
        }
    }
}

/*
 * Loads an event trace XML, prunes it down to the last event of task 24 or 25, and builds a
 * PresenceInfo from that event. The file is either a path given by the caller or the
 * greatest-named matching file in the program data folder. PredictActiveHours derives active hours
 * from the PresenceInfo's frequent and occasional away intervals through the interval extension
 * methods. SaveActiveHoursToRegistry writes those hours out, and ExtractToShortXml saves the
 * pruned single-event document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EventLogger.Net;

namespace AutonomicMgr
{
    internal class PresenceAnalyzer
    {
        /// <summary>
        /// BuildDocAndEvents removes elements from this document in place, so after construction
        /// its root holds exactly one event.
        /// </summary>
        private XDocument presenceDoc;
        public PresenceInfo presenceInfo { get; set; }
        public FileInfo TargetXml { get; }

        public PresenceAnalyzer()
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(Constants.MyProgramDataFolder);
            // Names sort descending, so the greatest name wins; First throws
            // InvalidOperationException when no file matches the pattern.
            TargetXml = (from f in directoryInfo.EnumerateFiles(Constants.AwayIntervalsXmlSearchPattern)
                         orderby f.Name descending
                         select f).First();
            BuildDocAndEvents();
        }

        public PresenceAnalyzer(string xmlToExamine)
        {
            string targetPath = Path.GetFullPath(xmlToExamine);
            if (!File.Exists(targetPath))
            {
                throw new FileNotFoundException($"File {targetPath} does not exist.");
            }
            TargetXml = new FileInfo(targetPath);
            BuildDocAndEvents();
        }

        private void BuildDocAndEvents()
        {
            Console.WriteLine("File: {0}", TargetXml.FullName);
            presenceDoc = XDocument.Load(TargetXml.FullName);

            // Keep only events of tasks 24 and 25
            IEnumerable<XElement> events = presenceDoc?.Root?.Elements();
            // An event with no System/Task element casts to null, which differs from both 24 and
            // 25, so it is removed too.
            events?.Where(x =>
                (int?)x?.Element(Constants.XmlNs + "System")?.Element(Constants.XmlNs + "Task") != 24 &&
                (int?)x?.Element(Constants.XmlNs + "System")?.Element(Constants.XmlNs + "Task") != 25).Remove();

            // events is a deferred query over the root's children, so here it is re-evaluated and
            // sees only what survived the removal above.
            if (events is null || !events.Any())
            {
                throw new Exception("No event found. Aborted.");
            }
            Console.WriteLine($"{events.Count()} event(s) found.");

            // Keep only the last event
            events.Take(events.Count() - 1)?.Remove();

            // Removing the first Count-1 events leaves only the last in document order; e.g. with
            // three matches, Take(2) removes the first two.
            presenceInfo = new PresenceInfo(events.First());
        }

        public string ExtractToShortXml(string outputDir)
        {
            string shortFileName = TargetXml.Name.Replace("user-not-present-trace", "AwayIntervals");

            string outputDirPath = Path.GetFullPath(outputDir);
            string outputPath = Path.Combine(outputDirPath, shortFileName);

            presenceDoc.Save(outputPath);
            return shortFileName;
        }

        public static bool HasExtractedXml(FileInfo etl)
        {
            // Maps user-not-present-trace-X.etl to AwayIntervals-X.xml in the program data folder;
            // a name the pattern doesn't match is checked unchanged.
            string extractedXmlPath = Path.Combine(
                Constants.MyProgramDataFolder,
                Regex.Replace(etl.Name, @"user-not-present-trace-(.*)\.etl", @"AwayIntervals-$1.xml"));
            return File.Exists(extractedXmlPath);
        }

        /// <summary>
        /// Both an invalid result and the absence of frequent intervals yield an empty sequence, so
        /// callers can't tell the two cases apart.
        /// </summary>
        public IEnumerable<SimpleInterval> PredictActiveHours()
        {
            IEnumerable<SimpleInterval> frequentIntervals = presenceInfo.GetFrequents();
            // Frequent means confidence 60 or lower; without any, occasional intervals are never
            // read.
            if (!frequentIntervals.Any())
            {
                return Enumerable.Empty<SimpleInterval>();
            }

            IEnumerable<SimpleInterval> occasionalIntervals = presenceInfo.GetOccasionals();

            // Frequent and occasional intervals are grouped separately. The occasional groups are
            // then passed to the connecting step and to both margin expansions, pre-active margin
            // first and post-active second, before a final join.
            IEnumerable<SimpleInterval> frequentIntervalsGrouped = frequentIntervals.GroupExtendedIntervals();
            IEnumerable<SimpleInterval> occasionallyExtendedIntervals = occasionalIntervals.GroupExtendedIntervals();

            // Connect adjacent, overlapped or close AHs
            IEnumerable<SimpleInterval> connectedAhs = frequentIntervalsGrouped.ConnectAdjacentAhs(occasionallyExtendedIntervals);

            // Expand the intervals for AH prolongation
            IEnumerable<SimpleInterval> prolongedAhs = connectedAhs.ExpandAhsWithMargin(occasionallyExtendedIntervals, Constants.PreActiveMarginMinutes, true)
                                                                   .ExpandAhsWithMargin(occasionallyExtendedIntervals, Constants.PostActiveMarginMinutes, false)
                                                                   .JoinAhs();

            // Get only current week AHs out of whole array
            IEnumerable<SimpleInterval> currentWeekActiveHours = prolongedAhs.TakeCurrentWeekAhs();

            // Active hours validition
            return ValidateActiveHours(currentWeekActiveHours) ? currentWeekActiveHours : Enumerable.Empty<SimpleInterval>();
        }

        public static void SaveActiveHoursToRegistry(IEnumerable<SimpleInterval> activeHours)
        {
            List<string> ahStrList = new List<string>();
            string ahsText = "Active Hours saved to registry: ";
            // Each interval is formatted as D.HH:MM-D.HH:MM, with D the whole days of the offset;
            // e.g. Start 1d 8h30m and End 1d 17h give 1.08:30-1.17:00.
            foreach (SimpleInterval ah in activeHours)
            {
                // Format the AHs into D.HH:MM-D.HH:MM strings
                ahStrList.Add($"{ah.Start:d\\.hh\\:mm}-{ah.End:d\\.hh\\:mm}");

                ahsText += $"<{ah}> ";
            }

            // Save active hours to registry
            RegistryAccess.SetSmartActiveHours(ahStrList.ToArray());

            Logging.Write(EtwLogger.Level.Informational, ahsText);
        }

        private static bool ValidateActiveHours(IEnumerable<SimpleInterval> activeHours)
        {
            // Start must lie within the week but End may run up to one day past it (below 8 days),
            // so an interval starting late on the last day can cross the week's end. An empty set
            // counts as invalid.
            bool valid = activeHours.Any() &&
                         activeHours.All(ah => ah.Start < ah.End) &&
                         activeHours.All(ah => TimeSpan.FromDays(0) <= ah.Start && ah.Start < TimeSpan.FromDays(7)) &&   // 0d <= Start < 7d
                         activeHours.All(ah => TimeSpan.FromDays(0) < ah.End && ah.End < TimeSpan.FromDays(8));         // 0d < End < 8d

            if (!valid)
            {
                string ah_str = "";
                activeHours.ToList().ForEach(x => ah_str += $"<{x}> ");
                Console.WriteLine("Computed active hours " + ah_str + "are considered as INVALID.");
            }

            return valid;
        }
    }
}

/*
 * Builds a week of away intervals with confidence levels from one presence event, after checking
 * that the raw microsecond intervals cover the week contiguously. UpdatePresenceDataProperties
 * derives summary flags from those intervals. ApplyAdjustmentByAutoWake splits the intervals into
 * 15-minute slots, raises the confidence of slots hit by recent autowakes, merges equal neighbours
 * back and recomputes the flags. GenerateXml persists the interval list and the data-member flags
 * with DataContractSerializer, and PrintAdjustedIntervalsFromXml reads them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using EventLogger.Net;

namespace AutonomicMgr
{
    [DataContractAttribute(Namespace = "")]
    internal class PresenceInfo
    {
        // Serializable members
        [DataMemberAttribute]
        private List<AwayInterval> awayIntervals;
        [DataMemberAttribute]
        public bool HasNon100Interval { get; private set; }
        [DataMemberAttribute]
        public bool IsPresenceDataSufficient { get; private set; }
        [DataMemberAttribute]
        public DateTime EventTime { get; private set; }
        [DataMemberAttribute]
        public DateTime ReportGenerated { get; private set; }

        // Non-serializable members
        public bool IsAgedEnough { get; private set; }
        /// <summary>
        /// These three aren't data members, so an instance read back by DataContractSerializer,
        /// which runs no constructor, leaves them at their defaults.
        /// </summary>
        public TimeSpan TotalFrequentTime { get; private set; }
        public int FrequentDayOfWeekNum { get; private set; }


        public PresenceInfo(XElement presenceEvent)
        {
            awayIntervals = new List<AwayInterval>();

            // Retrieve actual event time from the XML
            string timestamp = presenceEvent?.Element(Constants.XmlNs + "System")?.Element(Constants.XmlNs + "TimeCreated")?.Attribute("SystemTime")
                               ?.Value ?? "2001-01-01T00:00:00";
            // A fixed fallback timestamp is used when TimeCreated/SystemTime is absent;
            // DateTime.Parse still throws on a malformed value.
            EventTime = DateTime.Parse(timestamp);
            Console.WriteLine($"Event taken at: {EventTime}");

            var eventData = presenceEvent?.Element(Constants.XmlNs + "EventData");
            // IntervalCount is only printed; the loop below counts the Data elements itself.
            int? intervalCount = (int?)eventData?.Elements(Constants.XmlNs + "Data")?.FirstOrDefault(x => x.Attribute("Name")?.Value == "IntervalCount");
            Console.WriteLine($"IntervalCount: {intervalCount}");

            IEnumerable<XElement> intervals = eventData?.Element(Constants.XmlNs + "ComplexData")?.Elements(Constants.XmlNs + "Data");

            var rawIntervals = new List<RawInterval>();
            // Data elements are read as triples: start offset, inclusive end offset in
            // microseconds within the week, then confidence. A count not divisible by three makes
            // ElementAt throw on the partial triple.
            for (int i = 0; i < intervals.Count(); i += 3)
            {
                RawInterval ri = new RawInterval
                {
                    WeeklyStartOffsetInUs = (long)intervals.ElementAt(i),
                    WeeklyEndOffsetInUs = (long)intervals.ElementAt(i + 1),
                    Confidence = (int)intervals.ElementAt(i + 2)
                };
                rawIntervals.Add(ri);
            }

            // Validate raw intervals
            ValidateRawIntervals(rawIntervals);

            // One microsecond is 10 ticks, and the +1 turns the inclusive end into an exclusive
            // one; e.g. raw 0–899999999 becomes 00:00–00:15, and the final end 604799999999
            // becomes exactly 7 days.
            foreach (RawInterval ri in rawIntervals)
            {
                var awayInterval = new AwayInterval
                {
                    Start = TimeSpan.FromTicks(ri.WeeklyStartOffsetInUs * 10),
                    End = TimeSpan.FromTicks((ri.WeeklyEndOffsetInUs + 1) * 10),
                    Confidence = ri.Confidence
                };
                awayIntervals.Add(awayInterval);
            }

            UpdatePresenceDataProperties();
        }

        public int GetConfidence(DateTime dateTime)
        {
            TimeSpan offset = dateTime.GetOffset();

            // Returns confidence of first interval that contains the offset of argument
            return awayIntervals.First(i => i.Start <= offset && offset < i.End).Confidence;
        }

        /// <summary>
        /// The query is deferred over the live list, so enumerating it after
        /// ApplyAdjustmentByAutoWake sees the rebuilt intervals. Confidence 100 is in neither this
        /// set nor GetOccasionals, which takes 61–99.
        /// </summary>
        public IEnumerable<SimpleInterval> GetFrequents()
        {
            return awayIntervals.Where(x => x.Confidence <= 60);
        }

        public IEnumerable<SimpleInterval> GetOccasionals()
        {
            return awayIntervals.Where(x => 60 < x.Confidence && x.Confidence < 100);
        }

        public void ApplyAdjustmentByAutoWake()
        {
            // Keeps autowakes flagged as affecting presence whose local time is later than today's
            // midnight minus PresenceInfoLifetime days.
            IEnumerable<DateTimeOffset> affectedAutoWakes = (from a in AutoWakeXml.ReadFromXml()
                                                             where a.AffectsPresence && DateTime.Today.AddDays(-1 * Constants.PresenceInfoLifetime) < a.EventTime.LocalDateTime
                                                             select a.EventTime);
            if (!affectedAutoWakes.Any())
            {
                return; // No (new) autowake that affects presense has occurred since last time.
            }

            List<AwayInterval> griddedAwayIntervals = MakeGriddedAwayIntervals();
            bool modified = false;

            foreach (DateTimeOffset ag in affectedAutoWakes)
            {
                // DateTimeOffset.DateTime is the clock time in the event's own offset, not
                // converted to local time, and that clock time is what gets mapped into the week.
                DateTime affectedTime = ag.DateTime;
                TimeSpan offset = affectedTime.GetOffset();

                // Only the 15-minute slot is raised, not the whole original interval; several
                // autowakes in one slot raise it once each, e.g. 25 to 50 to 75.
                griddedAwayIntervals.Where(i => i.Start <= offset && offset < i.End).ToList().ForEach(i =>
                {
                    // Found the interval that contains the offset of affected time
                    string targetText = $"Fixing affected autowake... {affectedTime.ToString("yyyy-MM-dd (ddd) HH:mm:ss", CultureInfo.InvariantCulture)}, Confidence: {i.Confidence}";
                    i.Confidence = IncrementConfidence(i.Confidence);
                    string resetText = $" -> {i.Confidence}";

                    modified = true;
                    Logging.Write(EtwLogger.Level.Informational, targetText + resetText);
                });
            }

            if (modified)
            {
                // Rebuilding replaces awayIntervals with merged runs before the flags are
                // recomputed from them.
                BuildConnectedAwayIntervals(griddedAwayIntervals);
                UpdatePresenceDataProperties();
            }
        }

        public void GenerateXml()
        {
            if (!HasNon100Interval)
            {
                return; // Created XML won't have any of frequent nor occasional intervals. Prohibited because of meaningless data.
            }

            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = Encoding.UTF8,
                Indent = true
            };

            // XmlWriter.Create replaces any existing file at this path.
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(Constants.MyProgramDataFolder, Constants.PresenceInfoXml), settings))
            {
                DataContractSerializer serializer = new DataContractSerializer(this.GetType());
                serializer.WriteObject(writer, this);

                Logging.Write(EtwLogger.Level.Informational, "Saved Presence Info XML.");
            }
        }

        public void PrintIntervals()
        {
            awayIntervals.ForEach(Console.WriteLine);
        }

        public void PrintIntervalSummary()
        {
            GetIntervalSummaries().ForEach(Console.WriteLine);
        }

        /// <summary>
        /// Sums durations per distinct confidence, sorted by confidence descending; e.g. 100 for 2h
        /// and 1h plus 50 for 30m gives [100: 3h, 50: 30m].
        /// </summary>
        public List<IntervalSummary> GetIntervalSummaries()
        {
            List<IntervalSummary> summaries = new List<IntervalSummary>();
            foreach (AwayInterval interval in awayIntervals)
            {
                if (summaries.Any(x => x.Confidence == interval.Confidence))
                {
                    summaries.First(x => x.Confidence == interval.Confidence).TotalTime += interval.End - interval.Start;
                }
                else
                {
                    summaries.Add(new IntervalSummary
                    {
                        Confidence = interval.Confidence,
                        TotalTime = interval.End - interval.Start
                    });
                }
            }

            summaries.Sort((a, b) => b.Confidence - a.Confidence);

            return summaries;
        }

        public string GetSufficientInfoText()
        {
            string head_string = $"Presence data is {(IsPresenceDataSufficient ? "" : "NOT ")}sufficient";

            // TotalHours is truncated and Minutes is only the minute component, so 1 day 2h 30m
            // prints as 26h 30m.
            return $"{head_string} (Aged: {IsAgedEnough}, " +
                   $"Frequent period: {(int)TotalFrequentTime.TotalHours}h {TotalFrequentTime.Minutes}m, " +
                   $"Frequent days: {FrequentDayOfWeekNum}).";
        }

        public void PrintUserPresenceMap()
        {
            int[] thresholds = { 100, 75, 50, 25 };

            for (int ti = 0; ti < thresholds.Length; ti++)
            {
                int confidenceToShow = thresholds[ti];
                TimeSpan step = TimeSpan.FromSeconds(900);
                TimeSpan halfStep = TimeSpan.FromSeconds(450);
                DateTime targetDt = TimeTools.ASunday;

                Console.WriteLine($"  Predicted user presence " +
                                  $"[*= User AWAY with confidence level {confidenceToShow}%{(confidenceToShow == 100 ? "" : $" or greater confidence")}]\r\n" +
                                  $"            \r\n" +
                                  $"       0   1   2   3   4   5   6   7   8   9   10  11  12  13  14  15  16  17  18  19  20  21  22  23  24\r\n" +
                                  $"       +---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+");

                IEnumerable<AwayInterval> filteredIntervals = awayIntervals.Where(x => x.Confidence >= confidenceToShow);

                for (int day = 0; day < 7; day++)
                {
                    string line = $"  {targetDt.ToString("ddd", CultureInfo.InvariantCulture)}: ";
                    // Each row holds 96 cells of 15 minutes, each sampled at its midpoint because
                    // halfStep starts at 7.5 minutes. A row ends when halfStep's Days moves past
                    // the row's day, and halfStep carries on into the next row.
                    while (halfStep.Days == day)
                    {
                        bool presence = false;
                        foreach (AwayInterval ai in filteredIntervals)
                        {
                            if (halfStep >= ai.Start && halfStep < ai.End)
                            {
                                presence = true;
                                break;
                            }
                        }
                        line += presence ? "*" : "-";
                        halfStep += step;
                    }
                    Console.WriteLine(line);
                    targetDt = targetDt.AddDays(1);
                }
                Console.WriteLine();
            }
        }

        public static void PrintAdjustedIntervalsFromXml(string filePath = "")
        {
            if (filePath == "")
            {
                filePath = Path.Combine(Constants.MyProgramDataFolder, Constants.PresenceInfoXml);
            }

            // A missing file prints nothing.
            if (File.Exists(filePath))
            {
                Console.WriteLine("File: {0}", Path.GetFullPath(filePath));
                using (XmlReader reader = XmlReader.Create(filePath))
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(PresenceInfo));
                    PresenceInfo pi = serializer.ReadObject(reader) as PresenceInfo;
                    pi.awayIntervals.ForEach(Console.WriteLine);
                }
            }
        }

        /// <summary>
        /// Each check throws ArgumentOutOfRangeException. The intervals must tile the week: the
        /// first start is 0, the last end is 604799999999 (one week in microseconds minus one,
        /// since ends are inclusive), and each start is exactly one past the previous end. An empty
        /// list makes First throw InvalidOperationException instead.
        /// </summary>
        private void ValidateRawIntervals(IReadOnlyList<RawInterval> rawIntervals)
        {
            if (rawIntervals.Any(r => r.Confidence < 0 || r.Confidence > 100))
            {
                throw new ArgumentOutOfRangeException("Confidence level out of range.");
            }

            if (rawIntervals.First().WeeklyStartOffsetInUs != 0)
            {
                throw new ArgumentOutOfRangeException("WeeklyStartOffsetInUs does NOT begin with 0.");
            }

            if (rawIntervals.Last().WeeklyEndOffsetInUs != 604799999999)
            {
                throw new ArgumentOutOfRangeException("WeeklyEndOffsetInUs does NOT end with 604799999999.");
            }

            for (int i = 0; i < rawIntervals.Count; i++)
            {
                if (rawIntervals[i].WeeklyStartOffsetInUs >= rawIntervals[i].WeeklyEndOffsetInUs)
                {
                    throw new ArgumentOutOfRangeException("WeeklyEndOffsetInUs is NOT greater than WeeklyStartOffsetInUs.");
                }

                if (i >= 1 && rawIntervals[i].WeeklyStartOffsetInUs != rawIntervals[i - 1].WeeklyEndOffsetInUs + 1)
                {
                    throw new ArgumentOutOfRangeException("Raw intervals NOT contiguous.");
                }
            }
        }

        private void UpdatePresenceDataProperties()
        {
            // Update the members derived from the away intervals

            ReportGenerated = DateTime.Now;
            HasNon100Interval = awayIntervals.Any(x => x.Confidence < 100);
            // Depends only on whether some interval has exactly confidence 25 or 75.
            IsAgedEnough = awayIntervals.Any(x => x.Confidence == 25 || x.Confidence == 75);
            // Counts distinct weekdays of the frequent intervals' starts, placed on the week that
            // begins at TimeTools.ASunday; an interval spanning two days counts only its start
            // day.
            FrequentDayOfWeekNum = GetFrequents().Select(x => x.GetAbsStart(TimeTools.ASunday).DayOfWeek).Distinct().Count();
            TotalFrequentTime = TimeSpan.Zero;
            foreach (SimpleInterval freqSi in GetFrequents())
            {
                TotalFrequentTime += freqSi.End - freqSi.Start;
            }
            // A non-null registry value RequiredFrequentHours overrides the default; e.g. with 20
            // required hours, 26h30m of frequent time and aged data, the data is sufficient.
            IsPresenceDataSufficient = IsAgedEnough &&
                                       TotalFrequentTime >= TimeSpan.FromHours(RegistryAccess.GetDWordValue("RequiredFrequentHours") ?? Constants.RequiredFrequentHours);
        }

        private List<AwayInterval> MakeGriddedAwayIntervals()
        {
            var griddedIntervals = new List<AwayInterval>();

            // Make 15-minute-gridded versions
            foreach (AwayInterval ai in awayIntervals)
            {
                // Slots are aligned to each interval's own start, not to a global quarter-hour;
                // e.g. 00:00–00:40 yields 00:00–00:15, 00:15–00:30 and 00:30–00:40.
                TimeSpan sectionStart = ai.Start;
                // A remainder shorter than 15 minutes at the end of an interval gets a shorter
                // slot of its own, so the slots cover the whole week.
                for (TimeSpan i = ai.Start + TimeSpan.FromMinutes(15); sectionStart < ai.End; i += TimeSpan.FromMinutes(15))
                {
                    AwayInterval griddedAi = new AwayInterval
                    {
                        Start = sectionStart,
                        End = i < ai.End ? i : ai.End,
                        Confidence = ai.Confidence
                    };
                    griddedIntervals.Add(griddedAi);
                    sectionStart += TimeSpan.FromMinutes(15);
                }
            }

            return griddedIntervals;
        }

        /// <summary>
        /// Merges consecutive slots of equal confidence, emitting a run when confidence changes and
        /// the final run at the last index. Runs join across former interval boundaries; e.g. a
        /// slot raised from 50 to 75 next to an existing 75 interval merges into it.
        /// </summary>
        private void BuildConnectedAwayIntervals(IReadOnlyList<AwayInterval> griddedIntervals)
        {
            awayIntervals.Clear();
            TimeSpan adjustedStart = griddedIntervals.First().Start;
            TimeSpan adjustedEnd = griddedIntervals.First().End;
            int adjustedConf = griddedIntervals.First().Confidence;

            for (int i = 1; i < griddedIntervals.Count(); i++)
            {
                AwayInterval ai = griddedIntervals[i];
                if (ai.Confidence == adjustedConf)
                {
                    adjustedEnd = ai.End;
                }
                else
                {
                    AwayInterval connected = new AwayInterval
                    {
                        Start = adjustedStart,
                        End = adjustedEnd,
                        Confidence = adjustedConf
                    };
                    awayIntervals.Add(connected);

                    adjustedStart = ai.Start;
                    adjustedEnd = ai.End;
                    adjustedConf = ai.Confidence;
                }

                if (i == (griddedIntervals.Count() - 1))
                {
                    AwayInterval connected = new AwayInterval
                    {
                        Start = adjustedStart,
                        End = adjustedEnd,
                        Confidence = adjustedConf
                    };
                    awayIntervals.Add(connected);
                }
            }
        }

        /// <summary>
        /// Raises confidence one level: 0, 25, 50 and 75 go up by 25, and 33 becomes 66; 66 and any
        /// other value become 100.
        /// </summary>
        private int IncrementConfidence(int original)
        {
            switch (original)
            {
                case 0:
                case 25:
                case 50:
                case 75:
                    return original + 25;

                case 33:
                    return original + 33;

                case 66: // fall-through
                default:
                    return 100;
            }
        }
    }
}

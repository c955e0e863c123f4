/*
 * Tests the rules behind active hours, presence data, auto wakes and the end of dailyAnalysis.
 * ActiveHoursTests call the TimeTools extension steps directly on intervals given as hour pairs
 * from Sunday 00:00, and compare the results as start..end text. The other classes build
 * PresenceInfo, AutoWakeBuilder and the event reporters in-process, or run the built program on a
 * Machine with AutoWakes.xml and AwayIntervals files saved beforehand. Wake times are placed on
 * last week's UTC Sunday, so each one falls at a known hour of the weekly grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace AutonomicMgr.Tests
{
    /// <summary>
    /// The steps of PresenceAnalyzer.PredictActiveHours, in TimeTools, on intervals in hours.
    /// </summary>
    public class ActiveHoursTests
    {
        /// <summary>
        /// Reads the values as start-then-end pairs of hours; an odd last value is dropped.
        /// </summary>
        static SimpleInterval[] Hours(params double[] startEnd) =>
            Enumerable.Range(0, startEnd.Length / 2).Select(i => new SimpleInterval { Start = TimeSpan.FromHours(startEnd[2 * i]), End = TimeSpan.FromHours(startEnd[2 * i + 1]) }).ToArray();

        static string Text(IEnumerable<SimpleInterval> intervals) => string.Join(" ", intervals.Select(i => $"{i.Start.TotalHours}..{i.End.TotalHours}"));

        [Fact]
        public void IntervalsAcrossSundayMidnightAreJoined()
        {
            // Three copies of the week are expected, shifted by -168, 0 and +168 hours. In the
            // middle copy, 167.5..168 and 0..2 are joined across midnight into -0.5..2 and
            // 167.5..170. The outer copies keep their cut edges (-168..-166, 335.5..336).
            Assert.Equal("-168..-166 -2..-1 -0.5..2 166..167 167.5..170 334..335 335.5..336", Text(Hours(0, 2, 166, 167, 167.5, 168).GroupExtendedIntervals()));
        }

        [Fact]
        public void TouchingOccasionalsExtendAFrequentInterval()
        {
            // 8..10 and 12..13 touch the frequent 10..12 and are taken in; 14..15 leaves a gap
            // after 13, so it is not.
            Assert.Equal("8..13", Text(Hours(10, 12).ConnectAdjacentAhs(Hours(8, 10, 12, 13, 14, 15))));
        }

        [Fact]
        public void MarginsGrowInQuarterHoursOnlyWhileOccasionalsOverlap()
        {
            var occasionals = Hours(9, 10);
            // The start moves from 10 to 8.25, which is 45 minutes before the start of the
            // overlapping 9..10. The end has nothing overlapping and grows only by the 15-minute
            // margin, to 12.25.
            Assert.Equal("8.25..12.25", Text(Hours(10, 12).ExpandAhsWithMargin(occasionals, 45, true).ExpandAhsWithMargin(occasionals, 15, false)));
        }

        [Fact]
        public void GapsOfUpToAnHourAreJoined()
        {
            // The one-hour gap from 1 to 2 is closed; the 1.25-hour gap up to 4.25 is not.
            Assert.Equal("0..3 4.25..5", Text(Hours(0, 1, 2, 3, 4.25, 5).JoinAhs()));
            // Unsorted input, with 1..2 lying inside 0..3, merges to 0..3.
            Assert.Equal("0..3", Text(Hours(0, 3, 1, 2).JoinAhs()));
        }

        [Fact]
        public void OnlyTheCurrentWeekIsKept()
        {
            // Kept are the intervals starting in [0, 168): -2..1 and 168..169 go, while 167..170
            // stays even though it runs past 168.
            Assert.Equal("0..1 167..170", Text(Hours(-2, 1, 0, 1, 167, 170, 168, 169).TakeCurrentWeekAhs()));
        }

        [Fact]
        public void NothingFrequentGivesNoHours()
        {
            using (var m = new Machine())
            {
                // Only confidences 100 and 75 appear, and no active hours are expected.
                string trace = TraceXml.Save(m.Root, "trace.xml", TraceXml.Event(24, DateTime.Now, 0, 100, 10, 75, 20, 100));
                Assert.Empty(new PresenceAnalyzer(trace).PredictActiveHours());
            }
        }
    }

    public class PresenceInfoTests
    {
        /// <summary>
        /// 604799999999 µs is one week less one microsecond. The last case leaves 10 uncovered,
        /// between the end at 9 and the start at 11.
        /// </summary>
        [Theory]
        [InlineData("Confidence level out of range.", 0, 604799999999, 101)]
        [InlineData("WeeklyStartOffsetInUs does NOT begin with 0.", 1, 604799999999, 50)]
        [InlineData("WeeklyEndOffsetInUs does NOT end with 604799999999.", 0, 604799999998, 50)]
        [InlineData("WeeklyEndOffsetInUs is NOT greater than WeeklyStartOffsetInUs.", 0, 0, 50, 1, 604799999999, 50)]
        [InlineData("Raw intervals NOT contiguous.", 0, 9, 50, 11, 604799999999, 50)]
        public void InvalidRawIntervalsAreRejected(string error, params long[] triples)
        {
            // The rule that is broken is reported through ParamName, not through the message.
            var e = Assert.Throws<ArgumentOutOfRangeException>(() => new PresenceInfo(TraceXml.RawEvent(24, DateTime.Now, triples)));
            Assert.Equal(error, e.ParamName);
        }

        [Fact]
        public void SummaryAddsUpEachConfidenceAndSufficiencyNeedsAnAgedInterval()
        {
            // Confidence 0 spans hours 32-42 and 56-66, 20h in all, yet with 60 as the middle
            // confidence the data is expected to be not sufficient.
            var info = new PresenceInfo(TraceXml.Event(24, DateTime.Now, 0, 100, 32, 0, 42, 60, 56, 0, 66, 100));
            Assert.Equal(new[] { "Away Confidence 100: 134h 0m", "Away Confidence 60: 14h 0m", "Away Confidence 0: 20h 0m" }, info.GetIntervalSummaries().Select(s => s.ToString()));
            Assert.False(info.IsPresenceDataSufficient);
        }

        [Fact]
        public void RequiredFrequentHoursComeFromTheRegistry()
        {
            using (var m = new Machine())
            {
                // The Sufficient week has 20 frequent hours, which pass by default in
                // printAnalysis; requiring 21 turns the same trace into InsufficientData.
                m.SetRegistry("RequiredFrequentHours", 21);
                string trace = TraceXml.Save(m.Root, "trace.xml", TraceXml.Sufficient(DateTime.Now));
                var result = m.Run("printAnalysis", trace);
                Assert.Equal((int)ExitCode.InsufficientData, result.ExitCode);
                Assert.Contains("Presence data is NOT sufficient (Aged: True, Frequent period: 20h 0m", result.Output);
            }
        }

        [Fact]
        public void AutoWakesRaiseTheConfidenceOfTheirSlotByOneStep()
        {
            using (var m = new Machine())
            {
                // Eight ten-hour intervals from Sunday 00:00, at 0, 25, 50, 75, 33, 66, 10 and
                // 100.
                string trace = TraceXml.Save(m.Root, "trace.xml", TraceXml.Event(24, DateTime.Now, 0, 0, 10, 25, 20, 50, 30, 75, 40, 33, 50, 66, 60, 10, 70, 100));
                // Sunday of the previous week in UTC: today's date, minus a week, minus its
                // day-of-week number.
                var sunday = DateTime.UtcNow.Date.AddDays(-7 - (int)DateTime.UtcNow.Date.DayOfWeek);
                // Each wake falls five minutes into the given hour, whole weeks earlier when
                // daysBefore is set; every wake has HasConfirmed set.
                AutoWake Wake(int hour, bool affects = true, int daysBefore = 0) =>
                    new AutoWake { EventTime = new DateTimeOffset(sunday.AddHours(hour).AddMinutes(5).AddDays(-7 * daysBefore), TimeSpan.Zero), AffectsPresence = affects, HasConfirmed = true };
                // Wake(65) does not affect presence and Wake(66) lies four weeks back; neither is
                // expected to raise a slot, so Tue 13:15-22:00 stays at 10.
                m.SaveAutoWakes(Wake(1), Wake(11), Wake(21), Wake(31), Wake(41), Wake(51), Wake(61), Wake(65, affects: false), Wake(66, daysBefore: 4));

                string output = m.Run("-w", "printIntervals", trace).Output;

                // Expected raises are 0 to 25, 25 to 50, 50 to 75, 75 to 100, 33 to 66, 66 to 100
                // and 10 to 100. Each covers one 15-minute slot that starts on the wake's hour:
                // hour 31 is Mon 07:00, 51 is Tue 03:00, 61 is Tue 13:00.
                foreach (var slot in new[] { "Sun 01:00-Sun 01:15: 25", "Sun 11:00-Sun 11:15: 50", "Sun 21:00-Sun 21:15: 75", "Mon 07:00-Mon 07:15: 100",
                                             "Mon 17:00-Mon 17:15: 66", "Tue 03:00-Tue 03:15: 100", "Tue 13:00-Tue 13:15: 100", "Tue 13:15-Tue 22:00: 10" })
                {
                    Assert.Contains(slot + "\n", output);
                }
            }
        }

        [Fact]
        public void SlotsCoverIntervalsThatAreNotWholeQuarterHours()
        {
            using (var m = new Machine())
            {
                // 599999999 µs ends the first interval at Sun 00:10, off the quarter hours; the
                // rest of the week is at 0.
                string trace = TraceXml.Save(m.Root, "trace.xml", TraceXml.RawEvent(24, DateTime.Now, 0, 599999999, 50, 600000000, 604799999999, 0));
                var sunday = DateTime.UtcNow.Date.AddDays(-7 - (int)DateTime.UtcNow.Date.DayOfWeek);
                m.SaveAutoWakes(new AutoWake { EventTime = new DateTimeOffset(sunday.AddMinutes(20), TimeSpan.Zero), AffectsPresence = true, HasConfirmed = true });

                // The wake at 00:20 raises a slot that starts on the interval's 00:10 boundary
                // rather than at 00:15, so it runs 00:10-00:25; after that, 0 holds up to the
                // wrap.
                Assert.EndsWith("Sun 00:00-Sun 00:10: 50\nSun 00:10-Sun 00:25: 25\nSun 00:25-Sun 00:00: 0\n", m.Run("-w", "printIntervals", trace).Output);
            }
        }
    }

    public class AutoWakeTests
    {
        [Fact]
        public void EachWakeTakesTheOffsetInForceAtItsTime()
        {
            using (var m = new Machine())
            {
                const string kernelGeneral = "Microsoft-Windows-Kernel-General", smartStandby = "Evritra-Power-SmartStandby";
                DateTime change1 = DateTime.UtcNow.AddDays(-20), change2 = DateTime.UtcNow.AddDays(-10);
                string system = TraceXml.Save(m.Root, "System.xml",
                    TraceXml.LogEvent(kernelGeneral, 22, change1, "OldBias", "0", "NewBias", "-540"),
                    TraceXml.LogEvent(kernelGeneral, 22, change2, "OldBias", "-540", "NewBias", "300"));
                // The wakes fall a day before the first change, a day after it, and a day after
                // the second change.
                var wakeTimes = new[] { change1.AddDays(-1), change1.AddDays(1), change2.AddDays(1) };
                string wakes = TraceXml.Save(m.Root, "Wakes.xml", wakeTimes.Select(t => TraceXml.LogEvent(smartStandby, 1, t, "MessageString", "The wake was initiated by Smart Standby.")).ToArray());

                // The reporters read the XML files given by path; the change dates then decide the
                // offset of each wake.
                var changes = AutoWakeBuilder.GetTimeZoneChangeDates(new KernelGeneralEventReporter(3000, system).GetTimeZoneChangeEvents());
                var local = AutoWakeBuilder.AssociateAutoWakesWithTimeOffset(new SsEventReporter(3000, wakes).FindEvents(), changes);

                // Expected offsets are 0, +9 and -5 hours. Before any change the first OldBias of
                // 0 applies; after that come NewBias -540 and then 300 minutes.
                Assert.Equal(new[] { 0, 9, -5 }.Select((h, i) => new DateTimeOffset(wakeTimes[i]).ToOffset(TimeSpan.FromHours(h)).ToString("o")), local.Select(l => l.ToString("o")));
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("th_TH.UTF-8")]
        public void StoredWakesAreKeptJudgedAgainOrDropped(string language)
        {
            using (var m = new Machine(language))
            {
                m.SetRegistry("UsesExistingXml", 1);
                // Noon UTC twelve days back. AwayIntervals sit at 100 two days before it and at 50
                // three days after it.
                var judged = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-12).AddHours(12), TimeSpan.Zero);
                foreach (var (days, confidence) in new[] { (-2, 100), (3, 50) })
                {
                    var time = judged.AddDays(days).LocalDateTime;
                    m.SaveAwayIntervals(time, TraceXml.Event(24, time, 0, confidence));
                }
                // Stored wakes at -88 days (confirmed), -28 days (unconfirmed), the judged time
                // (unconfirmed) and one hour later (confirmed).
                m.SaveAutoWakes(
                    new AutoWake { EventTime = judged.AddDays(-88), HasConfirmed = true },
                    new AutoWake { EventTime = judged.AddDays(-28) },
                    new AutoWake { EventTime = judged },
                    new AutoWake { EventTime = judged.AddHours(1), HasConfirmed = true });

                Assert.Equal(0, m.Run("dailyAnalysis").ExitCode);

                // The two older wakes are expected to be dropped. The unconfirmed wake at the
                // judged time comes back as affecting presence and confirmed. The confirmed one an
                // hour later is kept with AffectsPresence false. Both locales expect the same
                // result.
                Assert.Equal(new[] { (judged, true, true), (judged.AddHours(1), false, true) },
                    m.ReadAutoWakes().Select(w => (w.EventTime, w.AffectsPresence, w.HasConfirmed)));
            }
        }
    }

    public class DailyAnalysisEndTests
    {
        [Fact]
        public void OldFilesAreRemovedAndStaleDataIsNotSufficient()
        {
            using (var m = new Machine())
            {
                m.SetRegistry("UsesExistingXml", 1);
                // One file 91 days old and one 40 days old.
                DateTime old = DateTime.Now.AddDays(-91), stale = DateTime.Now.AddDays(-40);
                m.SaveAwayIntervals(old, TraceXml.Sufficient(old));
                m.SaveAwayIntervals(stale, TraceXml.Sufficient(stale));

                Assert.Equal(0, m.Run("dailyAnalysis").ExitCode);

                // Only the 40-day-old file remains.
                Assert.Equal(new[] { $"AwayIntervals-{TraceXml.Stamp(stale)}.xml" }, Directory.GetFiles(m.DataFolder, "AwayIntervals-*").Select(Path.GetFileName));
                // Active hours are still written from the 40-day-old week, yet
                // IsPresenceDataSufficient is expected to be 0.
                Assert.Equal("1.07:15-2.18:15", m.RegistryValue("SmartActiveHours").Element("string").Value);
                Assert.Equal("0", m.RegistryValue("IsPresenceDataSufficient").Value);
            }
        }
    }
}

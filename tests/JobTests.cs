/*
 * Runs the built program once per job on a fresh Machine, checks the exit code and printed output,
 * and reads any files and registry values that the job leaves. Traces and AwayIntervals files are
 * built with TraceXml, mostly from the Sufficient week, so the expected text can be worked out by
 * hand from its hours. Counted from Sunday 00:00, hour 32 is Monday 08:00, hour 42 Monday 18:00,
 * hour 56 Tuesday 08:00 and hour 66 Tuesday 18:00.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AutonomicMgr.Tests
{
    /// <summary>
    /// One test a job: the built program started as a process on a stand-in machine.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Usage()
        {
            using (var m = new Machine())
            {
                var none = m.Run();
                Assert.Equal((int)ExitCode.UndefinedOption, none.ExitCode);
                Assert.Contains("printAnalysis <XmlFilePath>", none.Output);

                // Other tests run -w printIntervals successfully, so here the unknown job name,
                // not the flag, is what gets rejected.
                var unknown = m.Run("-w", "frobnicate");
                Assert.Equal((int)ExitCode.UndefinedOption, unknown.ExitCode);
                Assert.Contains("Unknown option.", unknown.Output);
            }
        }

        [Fact]
        public void ExtractKeepsTheLastPresenceEvent()
        {
            using (var m = new Machine())
            {
                var time = DateTime.Now.AddDays(-1);
                string stamp = TraceXml.Stamp(time);
                // Two task-24 events come before a later task-10 event; extract is expected to
                // keep only the Sufficient event, the last one of task 24.
                string trace = TraceXml.Save(m.Root, $"user-not-present-trace-{stamp}.xml",
                    TraceXml.Event(24, time.AddHours(-2), 0, 0),
                    TraceXml.Sufficient(time),
                    TraceXml.Event(10, time.AddHours(1), 0, 50));

                var result = m.Run("extract", trace);

                Assert.Equal(0, result.ExitCode);
                // The output lands in the working directory, which is Machine's Root, and is named
                // with the trace's stamp.
                var events = XElement.Load(Path.Combine(m.Root, $"AwayIntervals-{stamp}.xml")).Elements().ToList();
                Assert.Single(events);
                Assert.Equal(TraceXml.Sufficient(time).ToString(), events[0].ToString());
            }
        }

        [Fact]
        public void PrintIntervalsOfTheNewestAwayIntervals()
        {
            using (var m = new Machine())
            {
                // The older file holds a whole week at 50, so the expected text can only come from
                // the newer Sufficient file.
                m.SaveAwayIntervals(DateTime.Now.AddDays(-2), TraceXml.Event(24, DateTime.Now.AddDays(-2), 0, 50));
                m.SaveAwayIntervals(DateTime.Now.AddDays(-1), TraceXml.Sufficient(DateTime.Now.AddDays(-1)));

                var result = m.Run("printIntervals");

                Assert.Equal(0, result.ExitCode);
                // Sun 00:00-Mon 08:00 covers hours 0 to 32; the last interval ends at the wrap
                // back to Sun 00:00.
                Assert.Contains("Sun 00:00-Mon 08:00: 100\nMon 08:00-Mon 18:00: 0\nMon 18:00-Tue 08:00: 75\nTue 08:00-Tue 18:00: 25\nTue 18:00-Sun 00:00: 100\n", result.Output);
            }
        }

        [Fact]
        public void PrintAnalysis()
        {
            using (var m = new Machine())
            {
                string sufficient = TraceXml.Save(m.Root, "sufficient.xml", TraceXml.Sufficient(DateTime.Now));
                // Same as Sufficient up to hour 50, where confidence returns to 100, so only the
                // 10 hours at 0 remain and there is no 25.
                string insufficient = TraceXml.Save(m.Root, "insufficient.xml", TraceXml.Event(24, DateTime.Now, 0, 100, 32, 0, 42, 75, 50, 100));

                var result = m.Run("printAnalysis", sufficient);
                Assert.Equal((int)ExitCode.Success, result.ExitCode);
                // The 134h at 100 is hours 0-32 plus 66-168. The 20h frequent period equals the
                // 10h at 0 plus the 10h at 25.
                Assert.Contains("Away Confidence 100: 134h 0m\nAway Confidence 75: 14h 0m\nAway Confidence 25: 10h 0m\nAway Confidence 0: 10h 0m\n", result.Output);
                Assert.Contains("Presence data is sufficient (Aged: True, Frequent period: 20h 0m, Frequent days: 2).", result.Output);
                // The active hours close the output: Mon 08:00-Tue 18:00, widened to 07:15-18:15.
                Assert.EndsWith("\nMon 07:15-Tue 18:15\n", result.Output);

                result = m.Run("printAnalysis", insufficient);
                // A frequent period of 10h falls short, so the exit code is InsufficientData (3).
                Assert.Equal((int)ExitCode.InsufficientData, result.ExitCode);
                Assert.Contains("Presence data is NOT sufficient (Aged: True, Frequent period: 10h 0m", result.Output);
            }
        }

        [Fact]
        public void PrintAdjustedXml()
        {
            using (var m = new Machine())
            {
                // PresenceInfo.xml is written by hand with xsd:duration values: P1DT6H is 30 hours
                // from Sunday 00:00, which is Monday 06:00, and P7D is the wrap back to Sunday
                // 00:00.
                File.WriteAllText(Path.Combine(m.DataFolder, Constants.PresenceInfoXml),
                    "<PresenceInfo xmlns:i='http://www.w3.org/2001/XMLSchema-instance'><awayIntervals>" +
                    "<AwayInterval><End>P1DT6H</End><Start>PT0S</Start><Confidence>100</Confidence></AwayInterval>" +
                    "<AwayInterval><End>P7D</End><Start>P1DT6H</Start><Confidence>33</Confidence></AwayInterval>" +
                    "</awayIntervals></PresenceInfo>");

                var result = m.Run("printAdjustedXml");

                Assert.Equal(0, result.ExitCode);
                Assert.EndsWith("\nSun 00:00-Mon 06:00: 100\nMon 06:00-Sun 00:00: 33\n", result.Output);
            }
        }

        [Fact]
        public void DailyAnalysisWithExistingXml()
        {
            using (var m = new Machine())
            {
                m.SetRegistry("UsesExistingXml", 1);
                m.SaveAwayIntervals(DateTime.Now.AddDays(-1), TraceXml.Sufficient(DateTime.Now.AddDays(-1)));

                var result = m.Run("dailyAnalysis");

                Assert.Equal(0, result.ExitCode);
                var presenceInfo = XElement.Load(Path.Combine(m.DataFolder, Constants.PresenceInfoXml));
                // Five intervals are expected, one for each interval of the Sufficient week.
                Assert.Equal(5, presenceInfo.Element("awayIntervals").Elements().Count());
                // SmartActiveHours is stored as string child elements; exactly one is expected.
                Assert.Equal(new[] { "1.07:15-2.18:15" }, m.RegistryValue("SmartActiveHours").Elements("string").Select(s => s.Value));
                // LastUpdate must begin with today's date in yyyy-MM-dd form.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), m.RegistryValue("LastUpdate").Value.Substring(0, 10));
                Assert.Equal("1", m.RegistryValue("IsPresenceDataSufficient").Value);
            }
        }
    }
}

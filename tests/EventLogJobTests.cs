/*
 * Feeds event logs in wevtutil XML form to the built program and checks what it prints and stores.
 * TraceXml.LogEvent builds each event from a provider, an ID, a UTC time and named Data values.
 * TraceXml.Save writes the events under one Events root, either into the machine's winevt Logs
 * folder, where a log name resolves to <name>.evtx, or to a path passed on the command line. One
 * test checks the printed time zone history; the other follows a Smart Standby wake through
 * dailyAnalysis into AutoWakes.xml, PresenceInfo.xml and the printed slots.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AutonomicMgr.Tests
{
    /// <summary>
    /// The jobs that read the event logs of the stand-in Windows folder.
    /// </summary>
    public class EventLogJobTests
    {
        const string KernelGeneral = "Microsoft-Windows-Kernel-General";

        [Fact]
        public void PrintTimezoneHistory()
        {
            using (var m = new Machine())
            {
                DateTime first = DateTime.UtcNow.AddDays(-20), second = DateTime.UtcNow.AddDays(-10);
                // Only the two ID-22 Kernel-General events are expected to count as time zone
                // changes; the ID-1 event and the other provider's event are ignored.
                var events = new[]
                {
                    TraceXml.LogEvent(KernelGeneral, 22, first, "OldBias", "0", "NewBias", "-540"),
                    TraceXml.LogEvent(KernelGeneral, 1, first.AddDays(1), "OldBias", "60", "NewBias", "60"),
                    TraceXml.LogEvent("Other", 22, first.AddDays(2), "OldBias", "60", "NewBias", "60"),
                    TraceXml.LogEvent(KernelGeneral, 22, second, "OldBias", "-540", "NewBias", "300")
                };
                TraceXml.Save(m.LogsFolder, "System.evtx", events);
                string file = TraceXml.Save(m.Root, "System.xml", events);
                // Bias is in minutes, with the opposite sign to the offset: NewBias -540 gives
                // +09:00 and 300 gives -05:00. The first line is 2016-01-01 00:00 at +00:00,
                // matching the first change's OldBias of 0.
                string expected = string.Join("\n",
                    new DateTimeOffset(2016, 1, 1, 0, 0, 0, TimeSpan.Zero),
                    new DateTimeOffset(first).ToOffset(TimeSpan.FromHours(9)),
                    new DateTimeOffset(second).ToOffset(TimeSpan.FromHours(-5))) + "\n";

                // Without an argument the System log is read from the Logs folder; with one, the
                // given XML file is read; both runs must print the same text.
                Assert.Equal((0, expected), m.Run("printTimezoneHistory"));
                Assert.Equal((0, expected), m.Run("printTimezoneHistory", file));

                // Keeping only the two ignored events leaves no change at all, and the single line
                // then takes the machine's current UTC offset.
                TraceXml.Save(m.LogsFolder, "System.evtx", events.Skip(1).Take(2).ToArray());
                var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                Assert.Equal((0, new DateTimeOffset(2016, 1, 1, 0, 0, 0, offset) + "\n"), m.Run("printTimezoneHistory"));
            }
        }

        [Fact]
        public void DailyAnalysisRaisesTheSlotOfAnAffectingAutoWake()
        {
            using (var m = new Machine())
            {
                // With UsesExistingXml set, the run is expected to work from stored AwayIntervals
                // files, with no SleepStudy folder present.
                m.SetRegistry("UsesExistingXml", 1);
                var wake = DateTime.UtcNow.Date.AddDays(-10).AddHours(12);
                // An empty System log means no time zone changes, so the wake keeps the current
                // offset.
                TraceXml.Save(m.LogsFolder, "System.evtx");
                // %4 in the file name stands for the '/' in the Operational log name. Only the
                // first event names Smart Standby as the initiator, and exactly one wake is
                // expected to be stored.
                TraceXml.Save(m.LogsFolder, "Evritra-Power-SmartStandby%4Operational.evtx",
                    TraceXml.LogEvent("Evritra-Power-SmartStandby", 1, wake, "MessageString", "The wake was initiated by Smart Standby."),
                    TraceXml.LogEvent("Evritra-Power-SmartStandby", 1, wake.AddDays(1), "MessageString", "The wake was initiated by the user."));
                // Away at 100 two days before the wake, at 50 three days after it: the wake affects presence.
                foreach (var (days, confidence) in new[] { (-2, 100), (3, 50) })
                {
                    // Stamp formats the DateTime as it is, so the UTC time is made local before it
                    // names the file.
                    var time = wake.AddDays(days).ToLocalTime();
                    m.SaveAwayIntervals(time, TraceXml.Event(24, time, 0, confidence));
                }
                // The wake in local clock time at today's offset, rounded down to its quarter
                // hour. For example, at +05:30 a 12:00 UTC wake gives 17:30 and the slot
                // 17:30-17:45.
                var local = wake + TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                var slot = local.AddMinutes(-(local.Minute % 15));
                string raised = string.Format(CultureInfo.InvariantCulture, "{0:ddd HH:mm}-{1:ddd HH:mm}: 75\n", slot, slot.AddMinutes(15));

                var result = m.Run("dailyAnalysis");

                Assert.Equal(0, result.ExitCode);
                // The AwayIntervals file after the wake holds the whole week at 50, and the wake's
                // slot goes up one step, to 75.
                Assert.Contains($"Fixing affected autowake... {local.ToString("yyyy-MM-dd (ddd) HH:mm:ss", CultureInfo.InvariantCulture)}, Confidence: 50 -> 75", result.Output);
                var wakes = XElement.Load(Path.Combine(m.DataFolder, Constants.AutoWakesXml)).Elements().ToList();
                Assert.Equal("true", wakes.Single().Elements().First(e => e.Name.LocalName == "AffectsPresence").Value);
                var presenceInfo = XElement.Load(Path.Combine(m.DataFolder, Constants.PresenceInfoXml));
                // PresenceInfo therefore splits the week into 50, the raised 75 slot, then 50
                // again.
                Assert.Equal(new[] { "50", "75", "50" }, presenceInfo.Descendants("Confidence").Select(c => c.Value));
                // Both the adjusted XML print and the -w interval print must show the raised slot.
                Assert.Contains(raised, m.Run("printAdjustedXml").Output);
                Assert.Contains(raised, m.Run("-w", "printIntervals").Output);
            }
        }
    }
}

/*
 * Runs the built program against SleepStudy trace files in a temporary machine's Sysnative folder,
 * then checks the files and registry values that each job leaves. TraceXml.SaveEtl puts the stamp
 * of each trace's time into its file name. The assertions find the outputs by that same stamp:
 * AwayIntervals files in the working directory or the data folder, and converted XML in the temp
 * folder. Each test makes and disposes its own Machine, so no folder or registry value carries
 * over from one test to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AutonomicMgr.Tests
{
    /// <summary>
    /// The jobs that convert ETL traces with the stand-in tracerpt, and record them with wpr.
    /// </summary>
    public class EtlJobTests
    {
        /// <summary>
        /// Gives file names only, ordered, so that a whole list can be compared with an expected
        /// array; a folder without matching files gives an empty array.
        /// </summary>
        static string[] Names(string folder, string pattern) => Directory.GetFiles(folder, pattern).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Fact]
        public void ExportThenExtract()
        {
            using (var m = new Machine())
            {
                // SleepStudy goes under Sysnative, which Machine also links as System32, so either
                // path reaches it.
                var sleepStudy = Directory.CreateDirectory(Path.Combine(m.SystemRoot, "Sysnative", "SleepStudy")).FullName;
                DateTime older = DateTime.Now.AddDays(-2), newer = DateTime.Now.AddDays(-1);
                string olderEtl = TraceXml.SaveEtl(sleepStudy, older, TraceXml.Event(24, older, 0, 50));
                // Setting the older trace's write time back two days leaves the newer trace as the
                // latest-written file; the export and extract below, run without arguments, are
                // expected to work on the newer one.
                File.SetLastWriteTime(olderEtl, older);
                // The newer trace holds a task-10 event and then the Sufficient task-24 event; the
                // assertion below expects only the Sufficient event in the AwayIntervals file.
                TraceXml.SaveEtl(sleepStudy, newer, TraceXml.Event(10, newer, 0, 50), TraceXml.Sufficient(newer));

                Assert.Equal(0, m.Run("export").ExitCode);
                Assert.Equal(0, m.Run("extract").ExitCode);
                Assert.Equal(TraceXml.Sufficient(newer).ToString(), XElement.Load(Path.Combine(m.Root, $"AwayIntervals-{TraceXml.Stamp(newer)}.xml")).Elements().Single().ToString());

                // Given a path, export converts just that file into the temp folder and keeps its
                // stamp in the new name.
                Assert.Equal(0, m.Run("export", olderEtl).ExitCode);
                var xml = XElement.Load(Path.Combine(m.TempFolder, $"user-not-present-trace-{TraceXml.Stamp(older)}.xml"));
                Assert.Equal(TraceXml.Event(24, older, 0, 50).ToString(), xml.Elements().Single().ToString());
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("th_TH.UTF-8")]
        public void DailyAnalysisFromSleepStudyTraces(string language)
        {
            using (var m = new Machine(language))
            {
                // With no SleepStudy folder yet, dailyAnalysis is expected to fail with
                // GeneralError.
                Assert.Equal((int)ExitCode.GeneralError, m.Run("dailyAnalysis").ExitCode);

                var sleepStudy = Directory.CreateDirectory(Path.Combine(m.SystemRoot, "Sysnative", "SleepStudy")).FullName;
                // Midnight three, two and one days back; day1 gets two traces, at 01:00 and at
                // 05:00.
                DateTime day1 = DateTime.Today.AddDays(-3), day2 = DateTime.Today.AddDays(-2), day3 = DateTime.Today.AddDays(-1);
                TraceXml.SaveEtl(sleepStudy, day1.AddHours(1), TraceXml.Event(24, day1.AddHours(1), 0, 50));
                TraceXml.SaveEtl(sleepStudy, day1.AddHours(5), TraceXml.Sufficient(day1.AddHours(5)));
                TraceXml.SaveEtl(sleepStudy, day2, TraceXml.Event(24, day2, 0, 100));
                // A date already extracted is skipped: its AwayIntervals file stays as it is.
                TraceXml.SaveEtl(sleepStudy, day3, TraceXml.Event(24, day3, 0, 50));
                m.SaveAwayIntervals(day3, TraceXml.Sufficient(day3));
                // A trace older than the 90 days is left out.
                var old = DateTime.Today.AddDays(-91);
                TraceXml.SaveEtl(sleepStudy, old, TraceXml.Sufficient(old));

                var result = m.Run("dailyAnalysis");

                Assert.Equal(0, result.ExitCode);
                // The 91-day-old trace's stamp must not appear anywhere in the printed output.
                Assert.DoesNotContain(TraceXml.Stamp(old), result.Output);

                // Only day1's 05:00 trace and the existing day3 file end as AwayIntervals; day1's
                // 01:00 trace and day2's all-100 week leave none.
                Assert.Equal(new[] { $"AwayIntervals-{TraceXml.Stamp(day1.AddHours(5))}.xml", $"AwayIntervals-{TraceXml.Stamp(day3)}.xml" }, Names(m.DataFolder, "AwayIntervals-*"));
                Assert.Equal(TraceXml.Sufficient(day1.AddHours(5)).ToString(), XElement.Load(Path.Combine(m.DataFolder, $"AwayIntervals-{TraceXml.Stamp(day1.AddHours(5))}.xml")).Elements().Single().ToString());
                // The converted trace XML in the temp folder is expected to be gone after the run.
                Assert.Empty(Directory.GetFiles(m.TempFolder));
                Assert.True(File.Exists(Path.Combine(m.DataFolder, Constants.PresenceInfoXml)));
                // 1.07:15-2.18:15 is day 1 (Monday) 07:15 to day 2 (Tuesday) 18:15: the Sufficient
                // week's Mon 08:00-Tue 18:00, widened by 45 minutes before and 15 after. The same
                // text is expected under th_TH.UTF-8.
                Assert.Equal("1.07:15-2.18:15", m.RegistryValue("SmartActiveHours").Element("string").Value);
                Assert.Equal("1", m.RegistryValue("IsPresenceDataSufficient").Value);
            }
        }

        [Fact]
        public void DailyAnalysisOnWindows11RecordsATraceWithWpr()
        {
            using (var m = new Machine())
            {
                // Setup differs from the other dailyAnalysis tests only in CurrentBuild 22000 and
                // a PresenceEvents.xml in Sysnative; no SleepStudy folder is made.
                m.SetRegistry("CurrentBuild", "22000", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                File.WriteAllText(Path.Combine(m.SystemRoot, "Sysnative", "PresenceEvents.xml"), TraceXml.Sufficient(DateTime.Now).ToString());

                Assert.Equal(0, m.Run("dailyAnalysis").ExitCode);

                // Exactly one user-not-present-trace .etl is expected in the data folder's etl
                // subfolder; Single throws otherwise.
                string etl = Names(Path.Combine(m.DataFolder, "etl"), "user-not-present-trace-*.etl").Single();
                // The AwayIntervals name comes from that .etl name: same stamp, with the prefix
                // and extension swapped.
                Assert.Equal(new[] { etl.Replace("user-not-present-trace", "AwayIntervals").Replace(".etl", ".xml") }, Names(m.DataFolder, "AwayIntervals-*"));
                Assert.Equal("1.07:15-2.18:15", m.RegistryValue("SmartActiveHours").Element("string").Value);
            }
        }
    }
}

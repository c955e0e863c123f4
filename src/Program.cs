/*
 * Command-line entry point that dispatches a subcommand to the presence analysis pipeline and maps
 * the outcome to an exit code. An optional leading -w flag makes the print commands apply the
 * auto-wake adjustment first. dailyAnalysis runs the full pipeline: it ensures AwayIntervals XML
 * exists, either through a registry switch or by converting per-date ETL traces, builds the
 * auto-wake data, predicts active hours, writes them with a sufficiency flag to the registry, then
 * prunes old files. The file helpers compare timestamped names as strings, which works because the
 * embedded yyyy-MM-dd-HH-mm-ss stamp sorts in time order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EventLogger.Net;

namespace AutonomicMgr
{
    internal class Program
    {
        /// <summary>
        /// Returns UndefinedOption for a missing or unknown subcommand, InsufficientData only from
        /// printAnalysis, GeneralError for any exception escaping a subcommand, and Success
        /// otherwise.
        /// </summary>
        private static int Main(string[] args)
        {
            List<string> argList = args.ToList();
            try
            {
                bool applyAutoWake = false;
                if (argList.Count >= 1 && argList[0] == "-w")
                {
                    applyAutoWake = true;
                    // The flag is removed so the subcommand is at index 0 afterwards; -w is
                    // recognised only in first position.
                    argList.RemoveAt(0);
                }

                if (argList.Count < 1)
                {
                    ShowHelp();
                    return (int)ExitCode.UndefinedOption;
                }

                // Subcommand names are matched case-insensitively.
                if (string.Compare(argList[0], "export", true) == 0)
                {
                    var converter = argList.Count < 2 ? new EtlConverter() : new EtlConverter(argList[1]);
                    converter.ConvertToXml();
                }
                else if (string.Compare(argList[0], "extract", true) == 0)
                {
                    // Use the newest one if not specified
                    var targetXmlPath = argList.Count >= 2 ? argList[1] : new System.IO.DirectoryInfo(Constants.MyTempFolder).EnumerateFiles($"{Constants.UserTraceSearchPattern}.xml").OrderByDescending(f => f.Name).First().FullName;
                    // The default above picks the trace XML whose name sorts last, the newest
                    // given the timestamp naming; if none exists, First throws and Main returns
                    // GeneralError.
                    var analyzer = new PresenceAnalyzer(targetXmlPath);
                    // The short XML is written to the current directory.
                    analyzer.ExtractToShortXml(".");
                }
                else if (string.Compare(argList[0], "printIntervals", true) == 0)
                {
                    var analyzer = argList.Count < 2 ? new PresenceAnalyzer() : new PresenceAnalyzer(argList[1]);
                    if (applyAutoWake)
                    {
                        analyzer.presenceInfo.ApplyAdjustmentByAutoWake();
                    }
                    analyzer.presenceInfo.PrintIntervals();
                }
                else if (string.Compare(argList[0], "printAdjustedXml", true) == 0)
                {
                    if (argList.Count < 2)
                    {
                        PresenceInfo.PrintAdjustedIntervalsFromXml("");
                    }
                    else
                    {
                        PresenceInfo.PrintAdjustedIntervalsFromXml(argList[1]);
                    }
                }
                else if (string.Compare(argList[0], "printAnalysis", true) == 0)
                {
                    var analyzer = argList.Count < 2 ? new PresenceAnalyzer() : new PresenceAnalyzer(argList[1]);
                    if (applyAutoWake)
                    {
                        analyzer.presenceInfo.ApplyAdjustmentByAutoWake();
                    }
                    analyzer.presenceInfo.PrintIntervalSummary();
                    Console.WriteLine(analyzer.presenceInfo.GetSufficientInfoText());
                    // Active hours are predicted and printed only when the data is sufficient;
                    // otherwise the distinct InsufficientData code is returned.
                    if (analyzer.presenceInfo.IsPresenceDataSufficient)
                    {
                        analyzer.PredictActiveHours().ToList().ForEach(Console.WriteLine);
                        return (int)ExitCode.Success;
                    }
                    else
                    {
                        return (int)ExitCode.InsufficientData;
                    }
                }
                else if (string.Compare(argList[0], "dailyAnalysis", true) == 0)
                {
                    Logging.Write(EtwLogger.Level.Informational, "Begin daily analysis by {0}.", System.Environment.UserName);

                    // The || short-circuits: when the registry switch is on, no ETL conversion
                    // runs and existing XML is used as is. If neither source yields XML, analysis
                    // and the registry update are skipped, but the recency check and cleanup below
                    // still run.
                    if (UsesExistingXml() || ExtractAllDatesEtls())
                    {
                        try
                        {
                            // A failure here is logged as critical but does not stop the analysis.
                            AutoWakeXml.BuildAndSave();
                        }
                        catch (Exception e)
                        {
                            Logging.Write(EtwLogger.Level.Critical, "Exception occurred in creating AutoWakes.xml: {0}", e.Message);
                        }

                        var analyzer = new PresenceAnalyzer();
                        Logging.Write(EtwLogger.Level.Verbose, "Data source: {0}", analyzer.TargetXml.FullName);
                        analyzer.presenceInfo.ApplyAdjustmentByAutoWake();
                        analyzer.presenceInfo.GenerateXml();
                        Logging.Write(EtwLogger.Level.Informational, analyzer.presenceInfo.GetSufficientInfoText());

                        if (analyzer.presenceInfo.IsPresenceDataSufficient)
                        {
                            var ahs = analyzer.PredictActiveHours();

                            // An empty prediction is treated as invalid: stored active hours are
                            // cleared and the flag set to 0, the same as for insufficient data.
                            if (ahs.Any())
                            {
                                PresenceAnalyzer.SaveActiveHoursToRegistry(ahs);
                                RegistryAccess.SetValue("IsPresenceDataSufficient", 1, Microsoft.Win32.RegistryValueKind.DWord);
                            }
                            else
                            {
                                Logging.Write(EtwLogger.Level.Critical, "Computed active hours are considered as INVALID.");
                                RegistryAccess.SetSmartActiveHours(new string[] { });
                                RegistryAccess.SetValue("IsPresenceDataSufficient", 0, Microsoft.Win32.RegistryValueKind.DWord);
                            }
                        }
                        else
                        {
                            RegistryAccess.SetSmartActiveHours(new string[] { });
                            RegistryAccess.SetValue("IsPresenceDataSufficient", 0, Microsoft.Win32.RegistryValueKind.DWord);
                        }
                    }

                    // Runs after the branch above and can override a flag of 1 just written, when
                    // no AwayIntervals file is stamped within the lifetime window.
                    if (HasRecentAwayIntervalsXml(Constants.PresenceInfoLifetime) == false)
                    {
                        Logging.Write(EtwLogger.Level.Informational, $"AwayIntervals XML has not created within {Constants.PresenceInfoLifetime} days.");
                        RegistryAccess.SetValue("IsPresenceDataSufficient", 0, Microsoft.Win32.RegistryValueKind.DWord);
                    }

                    // Old files are pruned on every dailyAnalysis run, whether or not analysis
                    // took place.
                    CleanupAwayIntervalsXml(Constants.DataRetentionDays);
                }
                else if (string.Compare(argList[0], "printTimezoneHistory", true) == 0)
                {
                    // Passes null when no log path is given, which selects the live system log.
                    AutoWakeBuilder.PrintTimeZoneHistory(argList.Count >= 2 ? argList[1] : null);
                }
                else
                {
                    Console.WriteLine("Unknown option.");
                    return (int)ExitCode.UndefinedOption;
                }

                // Every branch that has not returned earlier ends here with Success, including
                // export and printAdjustedXml.
                return (int)ExitCode.Success;
            }
            catch (Exception e)
            {
                Logging.Write(EtwLogger.Level.Critical, "Exception caught: {0}", e.Message);
                // Only the message is logged; the stack trace is not recorded.
                return (int)ExitCode.GeneralError;
            }
        }

        /// <summary>
        /// Any positive DWORD value enables the switch; a missing value, a non-DWORD value or zero
        /// disables it.
        /// </summary>
        private static bool UsesExistingXml()
        {
            var switch_UsesExistingXml = RegistryAccess.GetDWordValue("UsesExistingXml");
            if (switch_UsesExistingXml.HasValue && switch_UsesExistingXml.Value > 0)
            {
                Logging.Write(EtwLogger.Level.Informational, "Registry switch is enabled to refer to existing AwayIntervals xml.");
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when at least one per-date ETL already has its extracted XML or produces
        /// one in this run; false if none does, including when there are no ETLs.
        /// </summary>
        private static bool ExtractAllDatesEtls()
        {
            bool isXmlGenerated = false;

            // Only on Windows 11 is a fresh trace generated here, after old traces are pruned; the
            // outcome is logged only on success.
            if (Constants.IsWindows11)
            {
                if (!System.IO.Directory.Exists(Constants.EtlFolder))
                {
                    System.IO.Directory.CreateDirectory(Constants.EtlFolder);
                }

                CleanupMyEtl(Constants.DataRetentionDays);
                // The invariant-culture timestamp makes trace names sort chronologically, which
                // CleanupMyEtl relies on.
                var myEtlBaseName = $"user-not-present-trace-{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture)}.etl";
                if (EtlGenerator.Generate(Constants.EtlFolder + "\\" + myEtlBaseName))
                {
                    Logging.Write(EtwLogger.Level.Informational, $"Generated {myEtlBaseName}.");
                }
            }

            foreach (var etlFileInfo in EtlConverter.EnumerateEtlsPerDate(Constants.DataRetentionDays))
            {
                // ETLs already extracted are skipped but still count toward a true result.
                if (PresenceAnalyzer.HasExtractedXml(etlFileInfo))
                {
                    isXmlGenerated = true;
                    continue;
                }

                string xmlPath = null;

                try
                {
                    var converter = new EtlConverter(etlFileInfo.FullName);
                    xmlPath = converter.ConvertToXml();
                    var analyzer = new PresenceAnalyzer(xmlPath);
                    // Only traces whose presence info reports HasNon100Interval yield a short XML
                    // in the program data folder; the others leave nothing behind.
                    if (analyzer.presenceInfo.HasNon100Interval)
                    {
                        var extractedPath = analyzer.ExtractToShortXml(Constants.MyProgramDataFolder);
                        Logging.Write(EtwLogger.Level.Informational, "Generated {0}.", extractedPath);
                        isXmlGenerated = true;
                    }
                }
                catch (Exception e)
                {
                    // Per-file failures are logged verbosely and skipped so one bad trace does not
                    // stop the rest.
                    Logging.Write(EtwLogger.Level.Verbose, $"Exception occurred in generating xml from {etlFileInfo.FullName} ({xmlPath ?? "xml: null"}): {e.Message}");
                    continue;
                }
                finally
                {
                    // The intermediate full XML is removed on success or failure; File.Exists
                    // returns false for a null path, which covers a failed conversion.
                    if (System.IO.File.Exists(xmlPath))
                    {
                        System.IO.File.Delete(xmlPath);
                    }
                }
            }

            return isXmlGenerated;
        }

        /// <summary>
        /// Deletes AwayIntervals files whose names sort before the name stamped retentionDays ago;
        /// for example, with 30 days, a file stamped 31 days ago sorts lower and is removed.
        /// </summary>
        private static void CleanupAwayIntervalsXml(int retentionDays)
        {
            var targetFolder = new System.IO.DirectoryInfo(Constants.MyProgramDataFolder);

            TryDeleteFiles(
                targetFolder.EnumerateFiles(Constants.AwayIntervalsXmlSearchPattern).Where(
                    f => string.Compare(
                        f.Name,
                        string.Format("AwayIntervals-{0}.xml", DateTime.Now.AddDays(-1 * retentionDays).ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture))
                    ) < 0)
                );
        }

        /// <summary>
        /// True if any AwayIntervals file name sorts at or after the name stamped daysAgo days
        /// before now, meaning it was created within that window.
        /// </summary>
        private static bool HasRecentAwayIntervalsXml(int daysAgo)
        {
            var targetFolder = new System.IO.DirectoryInfo(Constants.MyProgramDataFolder);
            return targetFolder.EnumerateFiles(Constants.AwayIntervalsXmlSearchPattern).Any(
                    f => string.Compare(
                        f.Name,
                        string.Format("AwayIntervals-{0}.xml", DateTime.Now.AddDays(-1 * daysAgo).ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture))
                    ) >= 0);
        }

        /// <summary>
        /// Same pruning as CleanupAwayIntervalsXml, applied to the trace files named in
        /// ExtractAllDatesEtls.
        /// </summary>
        private static void CleanupMyEtl(int retentionDays)
        {
            var targetFolder = new System.IO.DirectoryInfo(Constants.EtlFolder);

            TryDeleteFiles(
                targetFolder.EnumerateFiles(Constants.UserTraceSearchPattern).Where(
                    f => string.Compare(
                        f.Name,
                        string.Format("user-not-present-trace-{0}.etl", DateTime.Now.AddDays(-1 * retentionDays).ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture))
                    ) < 0)
                );
        }

        /// <summary>
        /// Each deletion is attempted on its own; failures such as a locked file are ignored so the
        /// remaining files are still tried.
        /// </summary>
        private static void TryDeleteFiles(IEnumerable<System.IO.FileInfo> files)
        {
            foreach (var f in files)
            {
                try
                {
                    f.Delete();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Defaults shown in the text are built from the same constants the commands use, so the
        /// help follows them.
        /// </summary>
        private static void ShowHelp()
        {
            Console.WriteLine(@"Usage: " + AppDomain.CurrentDomain.FriendlyName + @" <options> <filepath>
Options:
<-w> subcommand
        If you add -w option prior to the print commands, the AutoWake workaround will be applied to the result.
export <EtlFilePath>    
        Exports ETL to an XML into " + Constants.MyTempFolder + @".
        Default target is the latest " + Constants.UserTraceSearchPattern + @".etl under " + Constants.EtlFolder + @".
        This may need admin privilege.
extract <XmlFilePath>    
        Extracts events with Task 24 from the XML, and output to AwayIntervals-yyyy-mm-dd-HH-MM-SS.xml.
        Default target is " + Constants.UserTraceSearchPattern + @".xml named with the newest date under " + Constants.MyTempFolder + @".
printIntervals <XmlFilePath>
        Prints all intervals in the XML.
        Default target is " + Constants.AwayIntervalsXmlSearchPattern + @" named with the newest date under " + Constants.MyProgramDataFolder + @".
printAnalysis <XmlFilePath>
        Prints analysis of SmartUserPresence data from the XML.
        Default target is " + Constants.AwayIntervalsXmlSearchPattern + @" named with the newest date under " + Constants.MyProgramDataFolder + @".
printAdjustedXml <XmlFilePath>
        Prints all intervals in the XML, which has the normalized format to be passed to the UI.
        Default target is " + System.IO.Path.Combine(Constants.MyProgramDataFolder, Constants.PresenceInfoXml) + @".
dailyAnalysis
        Exports the latest ETL to an XML, extracts it to an XML only with the event, 
        then analyze it to active hours and write it to the registry.
        This would require admin or the service privilege.
printTimezoneHistory <EventLogPath>
        Prints Timezone history on the system, or of a System Event Log file (evtx).
        If the time zone change event is not found, current system's time zone is assumed.");
        }
    }
}

/*
 * Holds the folders, file name patterns, registry key and tuning numbers shared across the
 * program; the trace folder is chosen once, from the OS build number, when the class is first
 * used.
 */
using System;
using System.Xml.Linq;

namespace AutonomicMgr
{
    static class Constants
    {
        #region Values which better to be configured by Registry.
        public static readonly string MyProgramDataFolder = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Lenovo\Power Manager\PresenceData");
        public static readonly string MyTempFolder = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\Lenovo\PowerManager");
        public static readonly string AutonomicRegKey = @"SOFTWARE\Evritra\PWRMGRV\ConfKeys\Data\SmartCharge";
        public static readonly string UserTraceSearchPattern = @"user-not-present-trace-*";
        /// <summary>
        /// Matches away-interval files whose names carry a timestamp in the yyyy-MM-dd-HH-mm-ss
        /// layout that AutoWakeXml compares against.
        /// </summary>
        public static readonly string AwayIntervalsXmlSearchPattern = @"AwayIntervals-????-??-??-??-??-??.xml";
        public static readonly string AutoWakesXml = "AutoWakes.xml";
        public static readonly string PresenceInfoXml = @"PresenceInfo.xml";
        public static readonly XNamespace XmlNs = "http://schemas.microsoft.com/win/2004/08/events/event";

        /// <summary>
        /// Unconfirmed auto wakes older than this many days are dropped, and when all wakes are
        /// confirmed it also sets how far back analyzers are loaded.
        /// </summary>
        public static readonly int PresenceInfoLifetime = 30; // Days
        /// <summary>
        /// Stored auto wake records older than this many days are discarded on the next save.
        /// </summary>
        public static readonly int DataRetentionDays = 90; // Days

        public static readonly int PreActiveMarginMinutes = 45;
        public static readonly int PostActiveMarginMinutes = 15;
        public static readonly int HibernateIdleOvertime = 90; // Minutes
        public static readonly int PromoteHibernateLength = 60; // Minutes
        public static readonly uint RequiredFrequentHours = 18;
        #endregion

        // Windows 11 distinction
        // for using scattered files in WinPE.
        public static readonly bool IsWindows11;
        private const int Windows11MinimumBuildNumber = 21000;
        public static readonly string EtlFolder;

        /// <summary>
        /// Runs before any member is first used, so IsWindows11 and EtlFolder are already set by
        /// then; at or above build 21000 traces are read from an etl subfolder of the data folder,
        /// otherwise from the system SleepStudy folder reached through Sysnative.
        /// </summary>
        static Constants() {
            IsWindows11 = RegistryAccess.GetWindowsBuildNumber() >= Windows11MinimumBuildNumber;
            EtlFolder = IsWindows11 ? MyProgramDataFolder + @"\etl" : Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Sysnative\SleepStudy");
        }
    }
}

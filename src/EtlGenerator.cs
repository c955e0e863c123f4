/*
 * Records a trace with the Windows Performance Recorder. Generate starts a named recording from
 * the profile file next to the executable, then stops it straight away and writes the result to
 * the given path. Each step runs wpr hidden and waits for it, and a failed start skips the stop.
 */
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AutonomicMgr
{
    static class EtlGenerator
    {
        static readonly string wprPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Sysnative\wpr.exe");
        static readonly string profilePath = AppDomain.CurrentDomain.BaseDirectory + "umps.wprp";
        static readonly string profileName = "umps";
        /// <summary>
        /// Start and stop pass the same instance name, so the stop ends exactly the recording that
        /// was started.
        /// </summary>
        static readonly string instanceName = "PowerMgr";

        public static bool Generate(string etlPath)
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = wprPath;
            // The profile is given as file!profile; swapping Sysnative for System32 gives the
            // 64-bit wpr a path it can resolve.
            startInfo.Arguments = "-start \"" + profilePath.Replace("Sysnative", "System32") + "\"!" + profileName + " " + "-instancename " + instanceName;

            if (!LaunchProcess(startInfo)) return false;

            return LaunchProcess(new ProcessStartInfo
            {
                FileName = wprPath,
                Arguments = "-stop \"" + etlPath.Replace("Sysnative", "System32")+ "\"" + " " + "-instancename " + instanceName
            });
        }


        /// <summary>
        /// Logs an error and returns false if the process cannot start or exits with a non-zero
        /// code; otherwise it waits for exit and returns true.
        /// </summary>
        static bool LaunchProcess(ProcessStartInfo processInfo)
        {
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = false;

            Process p = Process.Start(processInfo);

            if (p == null)
            {
                Logging.Write(EventLogger.Net.EtwLogger.Level.Error, "Could not launch " + processInfo.FileName + ".");
                return false;
            }

            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                Logging.Write(EventLogger.Net.EtwLogger.Level.Error, string.Format("{0} returned an error: {1}", processInfo.FileName, p.ExitCode));
                return false;
            }

            return true;
        }
    }
}

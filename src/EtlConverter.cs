/*
 * Turns a user-not-present trace (.etl) into an XML report by running the system tracerpt tool.
 * The constructor fixes the target trace: either the given path or the newest matching file in the
 * trace folder. ConvertToXml writes the report into a folder and returns its path.
 * EnumerateEtlsPerDate separately lists, for each recent day, the last trace recorded on that day.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutonomicMgr
{
    class EtlConverter
    {
        /// <summary>
        /// Sysnative reaches the real 64-bit System32 only from a 32-bit process, which is why the
        /// constructor refuses to run in a 64-bit one.
        /// </summary>
        static readonly string tracerptPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Sysnative\tracerpt.exe");
        private readonly FileInfo targetEtl;

        public EtlConverter(string etlToExamine = null)
        {
            if (Environment.Is64BitProcess)
            {
                throw new Exception("Please build this as a 32bit app.");
            }

            if (string.IsNullOrEmpty(etlToExamine))
            {
                var etlDir = new DirectoryInfo(Constants.EtlFolder);
                try
                {
                    // Takes the most recently written matching trace; First throws on an empty
                    // folder, and that error, like an access failure, is rethrown with its message
                    // appended.
                    this.targetEtl = etlDir.EnumerateFiles(Constants.UserTraceSearchPattern + ".etl")
                        .OrderByDescending(f => f.LastWriteTime).First();
                    Console.WriteLine("The latest etl: {0}", this.targetEtl);
                }
                catch (Exception e)
                {
                    throw new Exception("Please run this app as Administrator (or possibly etl file not found).\n" + e.Message);
                }
            }
            else {
                this.targetEtl = new FileInfo(etlToExamine);
                if (!this.targetEtl.Exists)
                {
                    throw new FileNotFoundException(string.Format("File {0} does not exist.", this.targetEtl.FullName));
                }
            }
        }

        public string ConvertToXml()
        {
            return ConvertToXml(Constants.MyTempFolder);
        }

        public string ConvertToXml(string outputDir)
        {
            // Directory calls from this 32-bit process go through Sysnative so they reach the real
            // System32 rather than the redirected one; Create does nothing if the folder already
            // exists.
            var parentDir = new DirectoryInfo(Regex.Replace(outputDir, "System32", "Sysnative", RegexOptions.IgnoreCase));
            try {
                parentDir.Create();
            }
            catch (UnauthorizedAccessException e) {
                throw new Exception("Could not access the target directory.\n" + e.Message);
            }
            // Output is named after the trace, e.g. user-not-present-trace-X.etl becomes
            // user-not-present-trace-X.xml in the chosen folder.
            var outputPath = string.Format(@"{0}\{1}.xml", parentDir.FullName, Path.GetFileNameWithoutExtension(this.targetEtl.Name));
            // Paths handed to tracerpt swap Sysnative back to System32, because the tool started
            // from Sysnative runs as 64-bit, and Sysnative does not exist there; -y suppresses
            // prompts.
            using (var p = Process.Start(new ProcessStartInfo
            {
                FileName = tracerptPath,
                Arguments = string.Format(@"""{0}"" -o ""{1}"" -y", targetEtl.FullName.Replace("Sysnative", "System32"), outputPath.Replace("Sysnative", "System32")),
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            }))
            {
                if (p == null)
                {
                    throw new Exception("Could not launch tracerpt.");
                }
                // Waits for tracerpt to finish so the returned file is complete; a non-zero exit
                // code becomes an exception.
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new Exception(string.Format("tracerpt returned an error: {0}", p.ExitCode));
                }
            }

            return outputPath;
        }

        /// <summary>
        /// Runs lazily as an iterator, so the access error below appears only when enumeration
        /// starts; names embed timestamps, so the string comparison keeps traces from validDays
        /// before now onward, in time order.
        /// </summary>
        public static IEnumerable<FileInfo> EnumerateEtlsPerDate(int validDays)
        {
            var etlDir = new DirectoryInfo(Constants.EtlFolder);
            var etlEvents = new List<FileInfo>();
            try
            {
                etlEvents = etlDir.EnumerateFiles(Constants.UserTraceSearchPattern + ".etl")
                    .Where(f => string.Compare(f.Name, string.Format(@"user-not-present-trace-{0}.etl", DateTime.Now.AddDays(-1 * validDays).ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture))) >= 0)
                    .OrderBy(f => f.Name)
                    .ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Please run this app as Administrator.\n" + e.Message);
            }

            foreach (var etlEvent in etlEvents) {
                // Extract the latest file of the same date as target
                var lastEvent = etlDir.EnumerateFiles(Regex.Replace(etlEvent.Name, @"(user-not-present-trace-\d{4}-[01]\d-[0-3]\d).*\.etl", "$1-*.etl"))
                    .OrderByDescending(f => f.Name)
                    .FirstOrDefault();

                // The regex turns a name into a pattern for every trace of its date, e.g.
                // trace-YYYY-MM-DD-hh-mm-ss.etl becomes trace-YYYY-MM-DD-*.etl; a file is yielded
                // only if it sorts last for that date, so each day yields one trace.
                if (etlEvent.Name == lastEvent.Name)
                    yield return etlEvent;
            }
        }
    }
}

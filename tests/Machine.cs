using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace AutonomicMgr.Tests
{
    /// <summary>
    /// A temporary stand-in machine for one test: its own ProgramData, LOCALAPPDATA, SystemRoot and
    /// Mono registry store, on which the built AutonomicMgr.exe runs as a process.
    /// </summary>
    sealed class Machine : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "autonomic-" + Guid.NewGuid().ToString("N"));
        public string DataFolder => Local(Constants.MyProgramDataFolder, "ProgramData");
        public string TempFolder => Local(Constants.MyTempFolder, "LOCALAPPDATA");
        public string SystemRoot => Path.Combine(Root, "SystemRoot");
        public string LogsFolder => Path.Combine(SystemRoot, "Sysnative", "winevt", "Logs");
        readonly string language;

        /// <summary>
        /// Makes the data folder, and the stand-in Windows folder whose System32 is Sysnative, with
        /// the tools of stubs/windows (no SleepStudy: a test makes it). language: the program's
        /// locale (LC_ALL), such as th_TH.UTF-8, whose calendar is not Gregorian.
        /// </summary>
        public Machine(string language = null)
        {
            this.language = language;
            Directory.CreateDirectory(DataFolder);
            Directory.CreateDirectory(LogsFolder);
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/windows"));
            Process.Start("ln", $"-s Sysnative \"{SystemRoot}/System32\"").WaitForExit();
            Process.Start("ln", $"-s \"{stubs}/tracerpt.exe\" \"{stubs}/wpr.exe\" \"{SystemRoot}/Sysnative\"").WaitForExit();
        }

        string Local(string constant, string variable) =>
            constant.Replace(Environment.ExpandEnvironmentVariables($"%{variable}%"), Path.Combine(Root, variable)).Replace('\\', '/');

        public (int ExitCode, string Output) Run(params string[] args)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutonomicMgr.exe"),
                string.Join(" ", args.Select(a => $"\"{a}\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Root
            };
            startInfo.EnvironmentVariables["ProgramData"] = Path.Combine(Root, "ProgramData");
            startInfo.EnvironmentVariables["LOCALAPPDATA"] = Path.Combine(Root, "LOCALAPPDATA");
            startInfo.EnvironmentVariables["SystemRoot"] = SystemRoot;
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (language != null) startInfo.EnvironmentVariables["LC_ALL"] = language;
            using (var p = Process.Start(startInfo))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        /// <summary>
        /// The values.xml of a key in Mono's registry store for HKLM (a folder per key, lower-cased).
        /// </summary>
        string RegistryFile(string key) =>
            Path.Combine(Root, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");

        public void SetRegistry(string name, object value, string key = null)
        {
            string file = RegistryFile(key ?? Constants.AutonomicRegKey);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
            values.Save(file);
        }

        public XElement RegistryValue(string name) =>
            XElement.Load(RegistryFile(Constants.AutonomicRegKey)).Elements("value").SingleOrDefault(v => (string)v.Attribute("name") == name);

        /// <summary>
        /// An AwayIntervals file in the data folder, stamped with time, holding the presence event.
        /// </summary>
        public void SaveAwayIntervals(DateTime time, XElement presenceEvent) =>
            TraceXml.Save(DataFolder, $"AwayIntervals-{TraceXml.Stamp(time)}.xml", presenceEvent);

        public void SaveAutoWakes(params AutoWake[] wakes)
        {
            using (var writer = XmlWriter.Create(Path.Combine(DataFolder, Constants.AutoWakesXml)))
            {
                new DataContractSerializer(typeof(AutoWake[])).WriteObject(writer, wakes);
            }
        }

        public AutoWake[] ReadAutoWakes()
        {
            using (var reader = XmlReader.Create(Path.Combine(DataFolder, Constants.AutoWakesXml)))
            {
                return (AutoWake[])new DataContractSerializer(typeof(AutoWake[])).ReadObject(reader);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Trace XML as tracerpt writes it: Event elements whose ComplexData holds (start µs, end µs,
    /// confidence) triples covering one week from Sunday 00:00.
    /// </summary>
    static class TraceXml
    {
        public static string Stamp(DateTime time) => time.ToString("yyyy-MM-dd-HH-mm-ss");

        /// <summary>
        /// hourAndConfidence: the start hour of each interval from Sunday 00:00, then its confidence.
        /// </summary>
        public static XElement Event(int task, DateTime time, params int[] hourAndConfidence)
        {
            const long hour = 3600000000L;
            return RawEvent(task, time, Enumerable.Range(0, hourAndConfidence.Length / 2).SelectMany(i => new[] {
                hourAndConfidence[2 * i] * hour,
                2 * i + 2 < hourAndConfidence.Length ? hourAndConfidence[2 * i + 2] * hour - 1 : 604799999999,
                hourAndConfidence[2 * i + 1] }).ToArray());
        }

        public static XElement RawEvent(int task, DateTime time, params long[] triples)
        {
            XNamespace ns = Constants.XmlNs;
            return new XElement(ns + "Event",
                new XElement(ns + "System", new XElement(ns + "Task", task), new XElement(ns + "TimeCreated", new XAttribute("SystemTime", time.ToUniversalTime().ToString("o")))),
                new XElement(ns + "EventData", new XElement(ns + "Data", new XAttribute("Name", "IntervalCount"), triples.Length / 3),
                    new XElement(ns + "ComplexData", triples.Select(v => new XElement(ns + "Data", v)))));
        }

        /// <summary>
        /// An event as `wevtutil qe /f:xml` prints it; nameAndValue: EventData's Data names and values.
        /// </summary>
        public static XElement LogEvent(string provider, int id, DateTime utcTime, params string[] nameAndValue)
        {
            XNamespace ns = Constants.XmlNs;
            return new XElement(ns + "Event",
                new XElement(ns + "System", new XElement(ns + "Provider", new XAttribute("Name", provider)), new XElement(ns + "EventID", id),
                    new XElement(ns + "TimeCreated", new XAttribute("SystemTime", utcTime.ToString("o")))),
                new XElement(ns + "EventData", Enumerable.Range(0, nameAndValue.Length / 2).Select(i =>
                    new XElement(ns + "Data", new XAttribute("Name", nameAndValue[2 * i]), nameAndValue[2 * i + 1]))));
        }

        /// <summary>
        /// A stand-in ETL trace: the events with no root element.
        /// </summary>
        public static string SaveEtl(string folder, DateTime time, params XElement[] events)
        {
            string path = Path.Combine(folder, $"user-not-present-trace-{Stamp(time)}.etl");
            File.WriteAllText(path, string.Concat(events.Select(e => e.ToString())));
            return path;
        }

        public static string Save(string folder, string name, params XElement[] events)
        {
            string path = Path.Combine(folder, name);
            new XElement("Events", events).Save(path);
            return path;
        }

        /// <summary>
        /// A sufficient week: Mon 08-18 at 0, then 75 until Tue 08, Tue 08-18 at 25; away otherwise.
        /// </summary>
        public static XElement Sufficient(DateTime time) => Event(24, time, 0, 100, 32, 0, 42, 75, 56, 25, 66, 100);
    }
}

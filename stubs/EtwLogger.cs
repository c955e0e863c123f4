// Stand-in for the maker's ETW logging library (EventLogger.Net), which no package registry
// serves. It hands each formatted message, with its level, on to System.Diagnostics.Trace.
using System.Diagnostics;

namespace EventLogger.Net
{
    public static class EtwLogger
    {
        public enum Level
        {
            Critical,
            Error,
            Warning,
            Informational,
            Verbose
        }

        public static void WriteLog(Level level, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), level.ToString());
        }
    }
}

/*
 * Sends each message both to the ETW logger at the given level and to the console, with the same
 * format string and arguments.
 */
using System;

namespace AutonomicMgr
{
    static class Logging
    {
        public static void Write(EventLogger.Net.EtwLogger.Level requestLevel, string formatMsg, params object[] args)
        {
            EventLogger.Net.EtwLogger.WriteLog(requestLevel, formatMsg, args);
            Console.WriteLine(formatMsg, args);
        }
    }
}

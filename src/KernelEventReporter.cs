/*
 * Concrete event readers built on EventReporter; each reads either the live log or an exported log
 * file for one provider. SystemEventReporter takes any provider in the System log.
 * KernelGeneralEventReporter targets the kernel general provider and treats its event 22 as a time
 * zone change. SsEventReporter reads its own operational channel and keeps only events whose
 * MessageString data equals a fixed wake message.
 */
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace AutonomicMgr
{
    public class SystemEventReporter : EventReporter
    {
        public SystemEventReporter(int durationDays, string provider)
        {
            InitReader(PathType.LogName, "System", provider, durationDays);
        }

        /// <summary>
        /// This file-based variant gets a FileNotFoundException from InitReader when the file is
        /// absent.
        /// </summary>
        public SystemEventReporter(int durationDays, string provider, string filePath)
        {
            InitReader(PathType.FilePath, filePath, provider, durationDays);
        }
    }

    public class KernelGeneralEventReporter : EventReporter
    {
        public KernelGeneralEventReporter(int durationDays)
        {
            InitReader(PathType.LogName, "System", "Microsoft-Windows-Kernel-General", durationDays);
        }

        public KernelGeneralEventReporter(int durationDays, string filePath)
        {
            InitReader(PathType.FilePath, filePath, "Microsoft-Windows-Kernel-General", durationDays);
        }

        public List<EventRecord> GetTimeZoneChangeEvents()
        {
            return FindEvents(22);
        }
    }

    public class SsEventReporter : EventReporter
    {
        public SsEventReporter(int durationDays)
        {
            InitReader(PathType.LogName, "Evritra-Power-SmartStandby/Operational", "Evritra-Power-SmartStandby", durationDays, BuildEventDataQuery("The wake was initiated by Smart Standby."));
        }

        public SsEventReporter(int durationDays, string filePath)
        {
            InitReader(PathType.FilePath, filePath, "Evritra-Power-SmartStandby", durationDays, BuildEventDataQuery("The wake was initiated by Smart Standby."));
        }

        private string BuildEventDataQuery(string message)
        {
            // Produces an EventData clause that InitReader appends to its filter; the message is
            // inserted verbatim between single quotes.
            return string.Format(" and EventData[Data[@Name='MessageString'] = '{0}']", message);
        }
    }
}

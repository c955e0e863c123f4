/*
 * Reads and writes values under the program's key in HKLM, plus the OS build number. SetValue and
 * GetDWordValue both open the program's key through the 32-bit registry view, so every reader or
 * writer of those values must use that view; the build number comes from the 64-bit view.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace AutonomicMgr
{
    static class RegistryAccess
    {
        /// <summary>
        /// CreateSubKey creates the key if absent and opens it writable; with overwrite false, an
        /// existing value of that name is left untouched.
        /// </summary>
        public static void SetValue(string name, object value, RegistryValueKind valueKind, bool overwrite = true)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey subKeySystem = baseKey?.CreateSubKey(Constants.AutonomicRegKey))
            {
                if (subKeySystem == null) return;
                if (overwrite || !subKeySystem.GetValueNames().Any(x => x == name))
                {
                    subKeySystem.SetValue(name, value, valueKind);
                }
            }
        }

        public static uint? GetDWordValue(string name)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey subKeySystem = baseKey?.OpenSubKey(Constants.AutonomicRegKey))
            {
                if (subKeySystem != null && subKeySystem.GetValueNames().Any(x => x == name) && subKeySystem.GetValueKind(name) == RegistryValueKind.DWord)
                {
                    // DWORDs come back boxed as int; the cast reinterprets the bits, so a stored
                    // -1 reads as uint.MaxValue.
                    return (uint)(int)subKeySystem.GetValue(name);
                }
            }
            return null;
        }

        public static void SetSmartActiveHours(string[] activeHours)  // Must be of type REG_MULTI_SZ
        {
            SetValue("SmartActiveHours", activeHours, RegistryValueKind.MultiString);
            // LastUpdate is local time and is rewritten with every active-hours update.
            SetValue("LastUpdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
        }

        public static int GetWindowsBuildNumber()
        {
            int buildNumber = 0;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey?.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // Any failure, including a missing key or value or an unparsable string,
                    // leaves the result at 0.
                    buildNumber = int.Parse((string)key?.GetValue("CurrentBuild"));
                }
            }
            catch (Exception)
            {
            }
            return buildNumber;
        }
    }
}

/*
 * Loads the display names of the time zones listed in the registry so a time zone ID can be looked
 * up by name. The constructor reads each subkey once into an in-memory list of immutable
 * RegistryTimeZoneData records; FindTimeZoneId and PrintTimeZones only read that list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace AutonomicMgr
{
    class RegistryTimeZoneData
    {
        public RegistryTimeZoneData(string id, string dlt, string std)
        {
            this.Id = id;
            this.DaylightName = dlt;
            this.StandardName = std;
        }
        public string Id { get; }
        public string DaylightName { get; }
        public string StandardName { get; }
    }

    public class RegistryTimeZones
    {
        private readonly List<RegistryTimeZoneData> timeZones = new List<RegistryTimeZoneData>();

        private string keyNameTimeZones = @"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Time Zones";

        public RegistryTimeZones()
        {
            using (RegistryKey rootkey = Registry.LocalMachine.OpenSubKey(keyNameTimeZones, false))
            {
                // If the root key cannot be opened the list stays empty and FindTimeZoneId returns
                // null for every hint.
                if (rootkey == null) return;
                foreach (string skeyName in rootkey.GetSubKeyNames())
                {
                    using (RegistryKey currentTZKey = Registry.LocalMachine.OpenSubKey(keyNameTimeZones + "\\" + skeyName, false))
                    {
                        if (currentTZKey == null) continue;
                        // The subkey name serves as the ID; both display names are trimmed of
                        // surrounding whitespace.
                        var dlt = currentTZKey.GetValue("Dlt").ToString().Trim();
                        var std = currentTZKey.GetValue("Std").ToString().Trim();
                        this.timeZones.Add(new RegistryTimeZoneData(skeyName, dlt, std));
                        currentTZKey.Close();
                    }
                }
                rootkey.Close();
            }
        }

        /// <summary>
        /// Matches case-insensitively against standard name, daylight name or ID, returning the
        /// first hit in registry enumeration order, or null.
        /// </summary>
        public string FindTimeZoneId(string hintString)
        {
            string tzId = null;
            foreach (var item in this.timeZones)
            {
                if (string.Compare(hintString, item.StandardName, true) == 0 || string.Compare(hintString, item.DaylightName, true) == 0 || string.Compare(hintString, item.Id, true) == 0)
                {
                    tzId = item.Id;
                    break;
                }
            }
            return tzId;
        }

        public void PrintTimeZones()
        {
            // The ID column is left-aligned and padded to 35 characters.
            var fmt = "{0, -35} {1} ---- {2}\n";
            Console.Write(string.Format(fmt, "Id", "StandardName", "DaylightName"));
            foreach (var item in this.timeZones)
            {
                Console.Write(string.Format(fmt, item.Id, item.StandardName, item.DaylightName));
            }
        }
    }
}

/*
 * Start with Windows: a value named LunaQuest in the current user's Run key, holding the quoted
 * executable path followed by --tray, so the program starts hidden near the clock.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace LunaQuest
{
    /// <summary>Reads and writes the current user's Run entry for LunaQuest.</summary>
    static class Startup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "LunaQuest";

        static string Command { get { return "\"" + Application.ExecutablePath + "\" --tray"; } }

        /// <summary>
        /// True when the Run entry starts this executable; an entry left by a moved copy counts as
        /// off, and switching on rewrites it. Setting false deletes the entry.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                        return key != null && string.Equals(key.GetValue(Name) as string, Command, StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
            set
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value) key.SetValue(Name, Command);
                    else key.DeleteValue(Name, false);
                }
            }
        }
    }
}

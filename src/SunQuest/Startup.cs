/*
 * "Lancer avec Windows": the current user's Run entry in the registry that starts SunQuest.exe
 * with --tray when the session opens, so it waits for the headset in the background.
 */
using Microsoft.Win32;

namespace SunQuest
{
    internal static class Startup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "SunQuest";

        // La commande enregistrée : cet exe, entre guillemets, puis --tray.
        static string Command { get { return "\"" + typeof(Startup).Assembly.Location + "\" --tray"; } }

        /// <summary>
        /// True when the Run entry starts this very exe with --tray; setting it writes or removes
        /// the entry. Registry errors are thrown to the caller, which logs them.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue(ValueName) as string == Command;
            }
            set
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value) key.SetValue(ValueName, Command);
                    else key.DeleteValue(ValueName, false);
                }
            }
        }
    }
}

/*
 * Enforces one running copy with a named mutex. A second launch signals the first copy's show
 * event and exits, unless it was started with --shots. The surviving process then loads the INI
 * beside the executable and applies theme, language and fonts in that order, because the fonts
 * read Lang.Code, before it runs the main form.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SunQuest
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Single instance: a second launch focuses the first instead of opening twice.
            bool created;
            var mutex = new Mutex(true, "Local\\SunQuest-instance", out created);
            // --shots is the doc screenshot generator: it must run with the app alive, so it never signals the other instance away.
            if (!created && Array.IndexOf(Environment.GetCommandLineArgs(), "--shots") < 0)
            {
                // If no process has created the show event, OpenExisting throws, the exception is
                // swallowed, and this launch still exits.
                try { EventWaitHandle.OpenExisting("Local\\SunQuest-show").Set(); } catch { }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // INI next to the executable, so the whole thing stays movable.
            Config cfg = new Config(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SunQuest.ini"));
            Theme.Apply(cfg.Theme);
            Lang.Load(cfg.Language);
            Theme.ApplyFonts(Lang.Code);
            Application.Run(new MainForm());
            // Keeps the mutex reachable until Main returns, so it is not collected and released
            // while the form runs.
            GC.KeepAlive(mutex);
        }
    }
}

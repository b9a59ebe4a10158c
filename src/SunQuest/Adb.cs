/*
 * Android's adb, through which every headset command goes. Find looks for adb.exe in the
 * platform-tools folder beside SunQuest.exe (where InstallAdb unpacks Google's archive), then on
 * PATH, then in the Android SDK's usual folder. Run starts it with one argument string, waits at
 * most the given time and hands back the output as a CmdResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace SunQuest
{
    // Ce qu'une commande a rendu.
    internal class CmdResult
    {
        public string Out = "";   // sortie standard
        public string All = "";   // sortie et erreurs, pour le journal
        public bool Ok;           // lancée, finie à temps, code de sortie 0
    }

    internal static class Adb
    {
        /// <summary>The adb.exe in use; null while none is found.</summary>
        public static string Path;

        public static string LocalDir
        {
            get { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform-tools"); }
        }

        /// <summary>
        /// The first adb.exe that exists: LocalDir's, then each PATH folder's in order, then the
        /// SDK's platform-tools under %LOCALAPPDATA%. Null when there is none.
        /// </summary>
        public static string Find()
        {
            string local = System.IO.Path.Combine(LocalDir, "adb.exe");
            if (File.Exists(local)) return local;
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator))
            {
                // Windows allows quoted PATH entries; the quotes are not part of the folder.
                string d = dir.Trim().Trim('"');
                if (d == "") continue;
                string onPath = System.IO.Path.Combine(d, "adb.exe");
                if (File.Exists(onPath)) return onPath;
            }
            string sdk = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\Android\Sdk\platform-tools\adb.exe");
            return File.Exists(sdk) ? sdk : null;
        }

        /// <summary>
        /// Runs Path with args, without a shell. Both streams are read on their own tasks, so a
        /// full pipe never stalls adb. Past timeoutMs the process is killed and the result fails;
        /// the output is then not waited for, since a child of adb may still hold the pipes. A
        /// start failure (no Path, missing file) fails with the exception's message in All.
        /// </summary>
        public static CmdResult Run(string args, int timeoutMs)
        {
            var r = new CmdResult();
            try
            {
                var si = new ProcessStartInfo(Path, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                using (var p = Process.Start(si))
                {
                    Task<string> output = p.StandardOutput.ReadToEndAsync(), errors = p.StandardError.ReadToEndAsync();
                    bool ended = p.WaitForExit(timeoutMs);
                    if (!ended) try { p.Kill(); } catch (InvalidOperationException) { }  // fini entre-temps
                    Task.WaitAll(new Task[] { output, errors }, ended ? timeoutMs : 500);
                    r.Out = output.IsCompleted ? output.Result : "";
                    r.All = (r.Out + (errors.IsCompleted ? errors.Result : "")).Trim();
                    if (!ended) r.All = (r.All + " (délai dépassé)").Trim();
                    r.Ok = ended && p.ExitCode == 0;
                }
            }
            catch (Exception ex) { r.All = ex.Message; }
            return r;
        }
    }
}

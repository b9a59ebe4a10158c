/*
 * The program as a whole: its start (normal, in another language and theme, in the tray, a second
 * launch, --shots), the translation table, the connection page's options, the guide's tutorial
 * button and the language and theme chosen in Paramètres.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Lang, Theme and the environment are shared by the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SunQuest.Tests
{
    public class CoreTests
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void StartOpensTheConnectionPageWithItsStatusRowsAndJournalFilled()
        {
            using (var w = new Window())
            {
                Assert.Equal(0, w.Get<int>("page"));
                Assert.Equal("Fermé", w.Get<Label[]>("values")[5].Text);
                Assert.Contains("ADB trouvé", w.Journal);
            }
        }

        [Fact]
        public void StartInJapaneseWithAThemeShowsTheFixedUiTranslated()
        {
            // As Program.Main does before it runs the window.
            Theme.Apply("bleu");
            Lang.Load("ja");
            try
            {
                using (var w = new Window(new[] { "Language=ja", "Theme=bleu" }))
                {
                    Assert.Equal("接続", w.Get<MoonButton>("btnConnect").Text);
                    Assert.Contains(w.Form.Controls.OfType<NavButton>(), b => b.Text == "設定");
                }
            }
            finally { Lang.Load("fr"); Theme.Apply("noir"); }
        }

        // Windows of earlier tests in this process still wait on the same named show event, and
        // each signal wakes one waiter: the second launch is repeated until the window is back.
        // Mono's garbage collector keeps the mutex alive wherever GC.KeepAlive stands, so the
        // order of Main's calls is read from its code.
        [Fact]
        public void SecondLaunchBringsBackTheFirstWindowWhichKeepsItsMutexToTheEnd()
        {
            File.WriteAllLines(Window.Ini, new[] { "Intro=False", "TutorialSeen=True" });
            MethodInfo main = typeof(MainForm).Assembly.GetType("SunQuest.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var first = new Thread(() => main.Invoke(null, null));
            first.Start();
            Stand.Wait(() => Application.OpenForms.OfType<MainForm>().Any(), "the first window");
            MainForm form = Application.OpenForms.OfType<MainForm>().Single();
            Func<bool> visible = () => (bool)form.Invoke(new Func<bool>(() => form.Visible));
            Stand.Wait(visible, "the first window to show");
            form.Invoke(new Action(form.Hide));
            Stand.Wait(() =>
            {
                var second = new Thread(() => main.Invoke(null, null));
                second.Start();
                Assert.True(second.Join(5000));
                Thread.Sleep(300);
                return visible();
            }, "the first window to come back");
            form.Invoke(new Action(form.Close));
            Assert.True(first.Join(10000));
            File.Delete(Window.Ini);
            Stand.Reset();

            byte[] il = main.GetMethodBody().GetILAsByteArray();
            var calls = new List<string>();
            for (int i = 0; i + 4 < il.Length; i++)
                if (il[i] == 0x28)  // call
                    try { calls.Add(main.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1)).Name); i += 4; }
                    catch (ArgumentException) { }
            Assert.True(calls.LastIndexOf("KeepAlive") > calls.IndexOf("Run"), string.Join(" ", calls));
        }

        // --tray shows only the icon; its menu's Connecter / Déconnecter runs Connect.
        [Fact]
        public void TrayStartKeepsTheWindowHiddenAndItsMenuConnects()
        {
            string alvr = Stand.Alvr();
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }, tray: true))
            {
                Assert.False(w.Form.Visible);
                var tray = w.Get<NotifyIcon>("tray");
                Assert.True(tray.Visible);
                tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Connecter / Déconnecter").PerformClick();
                w.Idle();
                Assert.True(AlvrInstall.IsRegistered(alvr));
            }
        }

        [Fact]
        public void ShotsWriteOnePicturePerPage()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sunquest-shots-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "SunQuest.exe") + "\" --shots \"" + dir + "\"") { UseShellExecute = false }))
                    Assert.True(p.WaitForExit(60000));
                Assert.Equal(new[] { "connexion.png", "corps.png", "guide.png", "parametres.png", "reglages.png", "wifi.png" },
                    Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void LangTranslatesWholeStringsAndFallsBackToFrench()
        {
            try
            {
                Lang.Load("en");
                Assert.Equal("Connect", Lang.T("Connecter"));
                Assert.Equal("Network: Good", Lang.T("Réseau : Bon"));
                Assert.Equal("Pas dans la table", Lang.T("Pas dans la table"));
                Lang.Load("ja");
                Assert.Equal("接続", Lang.T("Connecter"));
                Lang.Load("xx");
                Assert.Equal("fr", Lang.Code);
                Assert.Equal("Connecter", Lang.T("Connecter"));
            }
            finally { Lang.Load("fr"); }
        }

        // Each switch of the connection page is saved at once; keep-awake reaches the headset and
        // start-with-Windows is the current user's Run entry, written then removed.
        [Fact]
        public void EachOptionIsSavedAndKeepAwakeReachesTheHeadset()
        {
            const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
            Stand.Write("headset/headset.txt", "usb=yes");
            using (var w = new Window())
            {
                foreach (string option in new[] { "tglAuto", "tglLibrary", "tglAwake", "tglDesktop", "tglStartup" }) w.Click(option);
                var c = new Config(Window.Ini);
                Assert.Equal(new[] { false, false, true, true }, new[] { c.AutoConnect, c.LibraryOnConnect, c.KeepAwake, c.DesktopViewer });
                Assert.True(w.Get<DesktopViewer>("desktopViewer").ScreenEnabled);
                Stand.Wait(() => Stand.Headset("awake") == "yes", "the keep-awake broadcast");
                Assert.Equal("\"" + typeof(MainForm).Assembly.Location + "\" --tray", Registry.GetValue(run, "SunQuest", null));
                w.Click("tglStartup");
                Assert.Null(Registry.GetValue(run, "SunQuest", null));
            }
        }

        // Mono opens no .html page: the failure goes to the journal and the window stays open. A
        // missing page is said in a message box.
        [Fact]
        public void TutorialButtonReportsAFailedOpenAndAMissingPage()
        {
            string page = Path.Combine(Dir, "Tutoriel.html");
            using (var w = new Window())
            {
                w.Page(2);
                var button = w.Form.Controls.OfType<MoonButton>().Single(b => b.Text == "Ouvrir le tutoriel complet");
                Window.Click(button);
                Assert.Contains("Impossible d'ouvrir le tutoriel : ", w.Journal);
                File.Move(page, page + ".absent");
                try
                {
                    w.Answer(DialogResult.OK);
                    Window.Click(button);
                    Assert.Equal(1, w.Answered);
                }
                finally { File.Move(page + ".absent", page); }
                Assert.False(w.Form.IsDisposed);
            }
        }

        // Both wait for the next start: the restart question is answered No.
        [Fact]
        public void LanguageAndThemeChosenInParametersGoToTheIni()
        {
            using (var w = new Window())
            {
                w.Page(4);
                w.Answer(DialogResult.No);
                w.Get<Segmented>("segLanguage").SelectedIndex = 1;
                w.Answer(DialogResult.No);
                Window.Click(w.Get<List<ThemeSwatch>>("swatches").Single(s => s.ThemeName == "bleu"));
                Assert.Equal(2, w.Answered);
                var c = new Config(Window.Ini);
                Assert.Equal(new[] { "en", "bleu" }, new[] { c.Language, c.Theme });
                Assert.Equal("Enregistré. Redémarre SunQuest pour appliquer.", w.Label("lblPrefStatus"));
            }
        }
    }
}

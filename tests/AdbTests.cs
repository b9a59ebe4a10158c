/*
 * Adb, CmdResult, Startup and the firewall as MainForm uses them, against the stand-ins of
 * stubs/bin (adb.exe, netsh, cmd.exe) found on PATH; then the rules of Adb.Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SunQuest.Tests
{
    public class AdbTests
    {
        static readonly string State = Environment.GetEnvironmentVariable("SUNQUEST_STANDIN");

        // Une étape du casque simulé : le fichier d'état que la personne écrirait.
        static void Headset(params string[] lines)
        {
            Directory.CreateDirectory(Path.Combine(State, "headset"));
            File.WriteAllLines(Path.Combine(State, "headset", "headset.txt"), lines);
        }

        static string Script(string body)
        {
            string file = Path.Combine(Path.GetTempPath(), "adbtest-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + file).WaitForExit();
            return file;
        }

        [Fact]
        public void PairingTurnsTheUsbHeadsetIntoAWirelessSerial()
        {
            Headset("usb=yes", "serial=USB123", "ip=127.0.0.1");
            try
            {
                Adb.Path = Adb.Find();
                Assert.EndsWith(Path.Combine("stubs", "bin", "adb.exe"), Adb.Path);
                Assert.Contains("USB123\tdevice", Adb.Run("devices", 8000).Out);
                // PairWireless's own address lookup, then its tcpip and connect.
                var ipFromAdb = typeof(MainForm).GetMethod("HeadsetIpFromAdb", BindingFlags.NonPublic | BindingFlags.Static);
                string ip = (string)ipFromAdb.Invoke(null, new object[] { "-s USB123 " });
                Assert.Equal("127.0.0.1", ip);
                Assert.True(Adb.Run("-s USB123 tcpip 5555", 10000).Ok);
                Assert.Contains("connected to", Adb.Run("connect " + ip + ":5555", 8000).Out);
                Assert.Contains(ip + ":5555\tdevice", Adb.Run("devices", 8000).Out);
            }
            finally { File.Delete(Path.Combine(State, "headset", "headset.txt")); }
        }

        [Fact]
        public void InstallPassesAQuotedApkPathWithSpaces()
        {
            Headset("usb=yes", "serial=USB123");
            string dir = Path.Combine(Path.GetTempPath(), "dossier avec espaces " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string apk = Path.Combine(dir, "SunQuest-Client.apk");
            File.WriteAllText(apk, "alvr.client.sunquest");
            try
            {
                Adb.Path = Adb.Find();
                var r = Adb.Run("-s USB123 install -r \"" + apk + "\"", 180000);
                Assert.True(r.Ok && r.All.Contains("Success"), r.All);
                Assert.Contains("package:alvr.client.sunquest", Adb.Run("-s USB123 shell pm list packages alvr", 8000).Out);
            }
            finally
            {
                File.Delete(Path.Combine(State, "headset", "headset.txt"));
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AddRuleMakesHasRuleTrue()
        {
            File.Delete(Path.Combine(State, "netsh", "rules.txt"));
            Assert.False(Firewall.HasRule());
            Assert.True(Firewall.AddRule());
            Assert.True(Firewall.HasRule());
        }

        [Fact]
        public void StartupWritesAndRemovesTheRunEntry()
        {
            const string key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
            Startup.Enabled = true;
            Assert.True(Startup.Enabled);
            Assert.Equal("\"" + typeof(MainForm).Assembly.Location + "\" --tray", Registry.GetValue(key, "SunQuest", null));
            Startup.Enabled = false;
            Assert.False(Startup.Enabled);
            Assert.Null(Registry.GetValue(key, "SunQuest", null));
        }

        [Fact]
        public void NonZeroExitFailsWithErrorsInAllAndMissingAdbFailsQuietly()
        {
            Adb.Path = Script("echo out; echo err >&2; exit 3");
            var r = Adb.Run("", 8000);
            Assert.False(r.Ok);
            Assert.Equal("out\n", r.Out);
            Assert.Contains("err", r.All);
            File.Delete(Adb.Path);

            // InstallAdb runs kill-server before any adb exists.
            Adb.Path = null;
            Assert.False(Adb.Run("kill-server", 3000).Ok);
        }

        [Fact]
        public void RunPastItsTimeoutIsKilledAndFails()
        {
            string pidFile = Path.GetTempFileName();
            Adb.Path = Script("echo $$ > " + pidFile + "; exec sleep 30");
            var watch = Stopwatch.StartNew();
            Assert.False(Adb.Run("", 500).Ok);
            Assert.True(watch.ElapsedMilliseconds < 5000);
            // Gone, or a zombie waiting to be reaped: either way it no longer runs.
            string stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat";
            Func<bool> ended = () => { try { return File.ReadAllText(stat).Contains(") Z "); } catch (IOException) { return true; } };
            Assert.True(SpinWait.SpinUntil(ended, 3000));
            File.Delete(Adb.Path);
            File.Delete(pidFile);
        }
    }
}

/*
 * The base stations over the Bluetooth stand-in, which reads $SUNQUEST_STANDIN/bluetooth/stations:
 * the Corps et trackers page's buttons, and the rule that only "LHB-" plus 8 hex digits is a
 * station.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SunQuest.Tests
{
    public class BaseStationsTests
    {
        private static readonly string Stations = Path.Combine(Stand.State, "bluetooth", "stations");

        private static void Press(Window w, string button)
        {
            w.Click(button);
            w.Until(() => w.Get<MoonButton>(button).Enabled, "the stations");
        }

        // Another Bluetooth device is left alone; without the state file the PC has no adapter.
        [Fact]
        public void PageButtonsSwitchTheStationsAndTellWhenThereIsNoAdapter()
        {
            Stand.Write("bluetooth/stations", "LHB-1A2B3C4D off", "Casque audio", "LHB-0099AABB off");
            using (var w = new Window())
            {
                w.Page(3);
                Press(w, "btnBaseOn");
                Assert.Equal("2 base stations allumées.", w.Label("lblBase"));
                Assert.Equal(new[] { "LHB-1A2B3C4D on", "Casque audio", "LHB-0099AABB on" }, File.ReadAllLines(Stations));
                Press(w, "btnBaseOff");
                Assert.Equal("2 base stations en veille.", w.Label("lblBase"));
                Assert.Equal(new[] { "LHB-1A2B3C4D off", "Casque audio", "LHB-0099AABB off" }, File.ReadAllLines(Stations));
                File.Delete(Stations);
                Press(w, "btnBaseOn");
                Assert.Equal("Aucun adaptateur Bluetooth sur ce PC.", w.Label("lblBase"));
                Assert.Equal(Theme.Red, w.Get<System.Windows.Forms.Label>("lblBase").ForeColor);
            }
        }

        [Fact]
        public void WithoutStationsSwitchesNothingAndSaysWhy()
        {
            // Other BLE devices and names off the LHB- + 8 hex digits rule are not stations.
            string[] others = { "Casque audio", "LHB-1A2B3C4 off", "LHB-1A2B3C4G off", "XHB-1A2B3C4D off" };
            Stand.Write("bluetooth/stations", others);
            var lines = new List<string>();
            Assert.Equal(0, BaseStations.SetPower(true, lines.Add));
            Assert.Equal(others, File.ReadAllLines(Stations));
            Assert.Equal("Aucune base station branchée à portée du PC.", lines[lines.Count - 1]);
            File.Delete(Stations);
        }
    }
}

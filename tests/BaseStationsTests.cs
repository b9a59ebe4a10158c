using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SunQuest.Tests
{
    // The Bluetooth stand-in reads $SUNQUEST_STANDIN/bluetooth/stations (tests/run.sh gives a fresh folder).
    public class BaseStationsTests
    {
        private static readonly string Stations = Path.Combine(Environment.GetEnvironmentVariable("SUNQUEST_STANDIN"), "bluetooth", "stations");

        private static void Radio(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Stations));
            File.WriteAllLines(Stations, lines);
        }

        [Fact]
        public void SwitchesEveryStationOnThenToSleep()
        {
            Radio("LHB-1A2B3C4D off", "LHB-0099AABB off");
            var lines = new List<string>();
            Assert.Equal(2, BaseStations.SetPower(true, lines.Add));
            Assert.Equal(new[] { "LHB-1A2B3C4D on", "LHB-0099AABB on" }, File.ReadAllLines(Stations));
            Assert.Contains("2 base stations trouvées.", lines);
            Assert.Contains("LHB-1A2B3C4D allumée.", lines);

            Assert.Equal(2, BaseStations.SetPower(false, lines.Add));
            Assert.Equal(new[] { "LHB-1A2B3C4D off", "LHB-0099AABB off" }, File.ReadAllLines(Stations));
        }

        [Fact]
        public void WithoutStationsSwitchesNothingAndSaysWhy()
        {
            // Other BLE devices and names off the LHB- + 8 hex digits rule are not stations.
            string[] others = { "Casque audio", "LHB-1A2B3C4 off", "LHB-1A2B3C4G off", "XHB-1A2B3C4D off" };
            Radio(others);
            var lines = new List<string>();
            Assert.Equal(0, BaseStations.SetPower(true, lines.Add));
            Assert.Equal(others, File.ReadAllLines(Stations));
            Assert.Equal("Aucune base station branchée à portée du PC.", lines[lines.Count - 1]);
        }

        [Fact]
        public void WithoutAdapterThrows()
        {
            if (File.Exists(Stations)) File.Delete(Stations);
            Assert.Throws<InvalidOperationException>(() => BaseStations.SetPower(true, line => { }));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SunQuest.Tests
{
    public class ControlsTests
    {
        // Calls a control's protected input handler (OnClick, OnMouseDown...) as WinForms would.
        static void Raise(Control c, string handler, EventArgs e)
        {
            c.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        [Fact]
        public void FirstStartPlaysIntroThenTourAcrossPagesAndSavesTutorialSeen()
        {
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SunQuest.ini");
            File.Delete(ini);
            try
            {
                var form = new MainForm();
                try
                {
                    var page = typeof(MainForm).GetField("page", BindingFlags.NonPublic | BindingFlags.Instance);
                    Raise(form, "OnShown", EventArgs.Empty);
                    Assert.Single(form.Controls.OfType<IntroOverlay>());
                    // The intro ends by itself and hands over to the tour.
                    var clock = Stopwatch.StartNew();
                    while (!form.Controls.OfType<TutorialOverlay>().Any() && clock.ElapsedMilliseconds < 8000) Application.DoEvents();
                    Assert.Empty(form.Controls.OfType<IntroOverlay>());
                    var tour = form.Controls.OfType<TutorialOverlay>().Single();

                    var pages = new List<int>();
                    for (int i = 0; i < 20 && form.Controls.Contains(tour); i++)
                    {
                        pages.Add((int)page.GetValue(form));
                        Raise(tour, "OnClick", EventArgs.Empty);
                    }
                    Assert.Equal(new[] { 0, 0, 0, 0, 0, 5, 0, 1, 1, 3, 3, 4, 2 }, pages);
                    Assert.False(form.Controls.Contains(tour));
                    Assert.Equal(0, (int)page.GetValue(form));
                    Assert.True(new Config(ini).TutorialSeen);
                }
                finally { CoreTests.Shut(form); }
            }
            finally { File.Delete(ini); }
        }

        [Fact]
        public void SegmentedRaisesSelectionChangedOnEachChangeByCodeOrClick()
        {
            var seg = new Segmented(new[] { "72", "80", "90", "120" }) { Width = 400 };
            var seen = new List<int>();
            seg.SelectionChanged += (s, e) => seen.Add(seg.SelectedIndex);
            Assert.Equal(-1, seg.SelectedIndex);
            seg.SelectedIndex = 2;
            seg.SelectedIndex = 2;
            // x 310 of 400 falls in the fourth quarter.
            Raise(seg, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 310, 10, 0));
            Raise(seg, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 330, 10, 0));
            seg.SelectedIndex = -1;
            Assert.Equal(new[] { 2, 3, -1 }, seen);
        }

        [Fact]
        public void SliderKeepsValueInRangeAndOnStepWhateverMovesIt()
        {
            var slider = new MoonSlider(20, 300, 5) { Width = 300 };
            var seen = new List<int>();
            slider.ValueChanged += (s, e) => seen.Add(slider.Value);
            slider.Value = 152;
            slider.Value = 1000;
            slider.Value = 0;
            slider.Value = 22;
            Raise(slider, "OnKeyDown", new KeyEventArgs(Keys.Right));
            Raise(slider, "OnKeyDown", new KeyEventArgs(Keys.End));
            Raise(slider, "OnKeyDown", new KeyEventArgs(Keys.Up));
            Raise(slider, "OnKeyDown", new KeyEventArgs(Keys.Left));
            // The track spans x 10 to 290 for 280 Mbit/s: x 151 is 161, on the step 160.
            Raise(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 151, 15, 0));
            Raise(slider, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, 15, 0));
            Raise(slider, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 290, 15, 0));
            Assert.Equal(new[] { 150, 300, 20, 25, 300, 295, 160, 20 }, seen);
        }
    }
}

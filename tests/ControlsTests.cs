/*
 * The window's own controls as a first start drives them: the intro, then the tour across the
 * pages, which saves that the tutorial was seen.
 */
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
            string ini = Window.Ini;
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
                finally { Window.Shut(form); }
            }
            finally { File.Delete(ini); }
        }
    }
}

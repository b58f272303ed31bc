using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Norneto.Tests
{
    public class DesignJobsTests
    {
        /// <summary>config.dat once the window's delayed save has run.</summary>
        static Settings Saved(MainForm f)
        {
            Assert.True(PageRun.Pump(() => !PageRun.Get<Timer>(f, "saveTimer").Enabled));
            return Settings.Load();
        }

        [Fact]
        public void AccentColourIsPickedRecolouredLiveAndSaved()
        {
            using (var r = new PageRun("Design"))
            {
                var page = AppHarness.Find<DesignPage>(r.F);
                Swatch[] sw = PageRun.Get<Swatch[]>(page, "swatches");
                Label boostFeedback = PageRun.Get<Label>(AppHarness.Find<BoostPage>(r.F), "feedback");
                Color pink = Theme.AccentChoices[7];
                Assert.True(sw[0].Selected);

                AppHarness.Click(sw[7]);
                Assert.Equal(pink.ToArgb(), Theme.Accent.ToArgb());
                Assert.True(sw[7].Selected);
                Assert.False(sw[0].Selected);
                Assert.Equal(pink.ToArgb(), boostFeedback.ForeColor.ToArgb());   // other pages recoloured in place
                Assert.Equal(pink.ToArgb(), Saved(r.F).AccentArgb);

                // "Eigene Farbe …": the colour is picked in the colour dialog.
                Color own = Color.FromArgb(10, 20, 30);
                PageRun.Answer("OK", d => ((ColorDialog)d.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(d)).Color = own);
                AppHarness.Click(AppHarness.Text<Button>(page, "Eigene Farbe …"));
                Assert.Equal(own.ToArgb(), Theme.Accent.ToArgb());
                Assert.DoesNotContain(sw, s => s.Selected);
                Assert.Equal(own.ToArgb(), Saved(r.F).AccentArgb);
            }
        }

        [Fact]
        public void ThemePresetsApplyAndTheLightOnesOnlyWithLight()
        {
            using (var r = new PageRun("Design"))
            {
                var page = AppHarness.Find<DesignPage>(r.F);
                ThemeTile ocean = PageRun.Get<ThemeTile[]>(page, "tiles").Single(t => t.Preset.Name == "Ozean");
                AppHarness.Click(ocean);
                Assert.Equal("Ozean", Theme.PresetName);
                Assert.True(ocean.Selected);
                Assert.Equal(ocean.Preset.Back, r.F.BackColor);
                Assert.Equal("Ozean", Saved(r.F).ThemeName);

                AppHarness.Pick(AppHarness.Find<Segmented>(page), 1, 2);
                Assert.False(ocean.Visible);
                AppHarness.Click(AppHarness.Find<FancyButton>(page, b => b.Text == "Neon Tokyo" && b.Visible));
                Assert.Equal("Neon Tokyo", Theme.PresetName);
                Assert.Equal("Neon Tokyo", Saved(r.F).ThemeName);
            }
            using (var r = new PageRun("Design", "lifetime"))
            {
                var page = AppHarness.Find<DesignPage>(r.F);
                AppHarness.Pick(AppHarness.Find<Segmented>(page), 1, 2);
                Assert.True(AppHarness.Text<Label>(page, "✨  4 exklusive Themes").Visible);
                Assert.DoesNotContain(AppHarness.All(page).OfType<FancyButton>(), b => b.Text == "Neon Tokyo" && b.Visible);
            }
        }

        [Fact]
        public void GlowRadiusAndGradientAreSetLiveAndSaved()
        {
            using (var r = new PageRun("Design"))
            {
                var page = AppHarness.Find<DesignPage>(r.F);
                Control glow = PageRun.Get<SliderRow>(page, "glow").Controls[0], radius = PageRun.Get<SliderRow>(page, "radius").Controls[0];
                AppHarness.Click(glow, new Point(glow.Width - 1, glow.Height / 2));
                AppHarness.Click(radius, new Point(0, radius.Height / 2));
                AppHarness.Click(PageRun.Get<CheckBox>(page, "gradient"));
                Assert.Equal(new object[] { 100, 0, false }, new object[] { Theme.Glow, Theme.Radius, Theme.Gradient });
                Settings s = Saved(r.F);
                Assert.Equal(new object[] { 100, 0, false }, new object[] { s.Glow, s.Radius, s.Gradient });
            }
        }

        [Fact]
        public void ResetBringsBackTheDefaultDesignAndItsControls()
        {
            using (var r = new PageRun("Design", start: new Settings { ThemeName = "Wald", AccentArgb = Theme.AccentChoices[5].ToArgb(), Glow = 90, Radius = 3, Gradient = false }))
            {
                var page = AppHarness.Find<DesignPage>(r.F);
                Assert.Equal("Wald", Theme.PresetName);
                AppHarness.Click(AppHarness.Text<Button>(page, "Design zurücksetzen"));
                Assert.Equal(new object[] { "Norneto", Theme.DefaultAccent.ToArgb(), 40, 12, true },
                    new object[] { Theme.PresetName, Theme.Accent.ToArgb(), Theme.Glow, Theme.Radius, Theme.Gradient });
                Assert.Equal(40, PageRun.Get<SliderRow>(page, "glow").Value);
                Assert.Equal(12, PageRun.Get<SliderRow>(page, "radius").Value);
                Assert.True(PageRun.Get<CheckBox>(page, "gradient").Checked);
                Assert.True(PageRun.Get<Swatch[]>(page, "swatches")[0].Selected);
                Assert.True(PageRun.Get<ThemeTile[]>(page, "tiles")[0].Selected);
                Settings s = Saved(r.F);
                Assert.Equal(new object[] { "Norneto", Theme.DefaultAccent.ToArgb(), 40, 12, true }, new object[] { s.ThemeName, s.AccentArgb, s.Glow, s.Radius, s.Gradient });
            }
        }
    }
}

/*
 * Checks the design page: accent swatches and the colour dialog, theme presets behind a two-way
 * filter, the glow, radius and gradient controls, and the reset button. Each test compares what
 * Theme shows live with what Settings.Load reads back from the config once the window's delayed
 * save has run. PageRun opens the window on the named page, optionally with an extra argument and
 * with start settings.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Norneto.Tests.AppHarness;
using static Norneto.Tests.PageRun;

namespace Norneto.Tests
{
    public class DesignJobsTests
    {
        /// <summary>config.dat once the window's delayed save has run.</summary>
        static Settings Saved(MainForm f)
        {
            // Saving is delayed by saveTimer, so the test waits until that timer has stopped;
            // loading earlier would read the values from before the change.
            Assert.True(Pump(() => !Get<Timer>(f, "saveTimer").Enabled));
            return Settings.Load();
        }

        /// <summary>
        /// Design and Shown list the same five values in the same order, so Skip(2) compares only
        /// glow, radius and gradient.
        /// </summary>
        static object[] Design(Settings s) { return new object[] { s.ThemeName, s.AccentArgb, s.Glow, s.Radius, s.Gradient }; }
        static object[] Shown() { return new object[] { Theme.PresetName, Theme.Accent.ToArgb(), Theme.Glow, Theme.Radius, Theme.Gradient }; }

        [Fact]
        public void AccentColourIsPickedRecolouredLiveAndSaved()
        {
            using (var r = new PageRun("Design"))
            {
                var page = Find<DesignPage>(r.F);
                Swatch[] sw = Get<Swatch[]>(page, "swatches");
                // Index 7 of the accent choices, and a colour that is none of the swatches.
                Color pink = Theme.AccentChoices[7], own = Color.FromArgb(10, 20, 30);
                Assert.True(sw[0].Selected);

                Click(sw[7]);
                Assert.Equal(pink.ToArgb(), Theme.Accent.ToArgb());
                Assert.True(sw[7].Selected);
                Assert.False(sw[0].Selected);
                // The Boost page's feedback label takes the new accent at once, without that page
                // being opened.
                Assert.Equal(pink.ToArgb(), Get<Label>(Find<BoostPage>(r.F), "feedback").ForeColor.ToArgb());   // other pages recoloured
                Assert.Equal(pink.ToArgb(), Saved(r.F).AccentArgb);

                // "Eigene Farbe …": the colour is picked in the colour dialog.
                Answer("OK", d => ((ColorDialog)d.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(d)).Color = own);
                Click(Text<Button>(page, "Eigene Farbe …"));
                Assert.Equal(own.ToArgb(), Theme.Accent.ToArgb());
                // The custom colour matches no swatch, so none of them stays selected.
                Assert.DoesNotContain(sw, s => s.Selected);
                Assert.Equal(own.ToArgb(), Saved(r.F).AccentArgb);
            }
        }

        [Fact]
        public void ThemePresetsApplyAndTheLightOnesOnlyWithLight()
        {
            using (var r = new PageRun("Design"))
            {
                var page = Find<DesignPage>(r.F);
                ThemeTile ocean = Get<ThemeTile[]>(page, "tiles").Single(t => t.Preset.Name == "Ozean");
                Click(ocean);
                Assert.Equal("Ozean", Theme.PresetName);
                Assert.True(ocean.Selected);
                Assert.Equal(ocean.Preset.Back, r.F.BackColor);
                Assert.Equal("Ozean", Saved(r.F).ThemeName);

                // The second of the two segments hides Ozean and shows other presets, Neon Tokyo
                // among them.
                Pick(Find<Segmented>(page), 1, 2);
                Assert.False(ocean.Visible);
                Click(Find<FancyButton>(page, b => b.Text == "Neon Tokyo" && b.Visible));
                Assert.Equal("Neon Tokyo", Theme.PresetName);
                Assert.Equal("Neon Tokyo", Saved(r.F).ThemeName);
            }
            // Run with the "lifetime" argument, the same segment shows a "4 exklusive Themes"
            // label and no visible Neon Tokyo button.
            using (var r = new PageRun("Design", "lifetime"))
            {
                var page = Find<DesignPage>(r.F);
                Pick(Find<Segmented>(page), 1, 2);
                Assert.True(Text<Label>(page, "✨  4 exklusive Themes").Visible);
                Assert.DoesNotContain(All(page).OfType<FancyButton>(), b => b.Text == "Neon Tokyo" && b.Visible);
            }
        }

        [Fact]
        public void GlowRadiusAndGradientAreSetLiveAndSaved()
        {
            using (var r = new PageRun("Design"))
            {
                var page = Find<DesignPage>(r.F);
                Control glow = Get<SliderRow>(page, "glow").Controls[0], radius = Get<SliderRow>(page, "radius").Controls[0];
                // A click at the right end sets glow to its maximum of 100; one at the left end
                // sets radius to 0. Gradient starts ticked, so the click unticks it.
                Click(glow, new Point(glow.Width - 1, glow.Height / 2));
                Click(radius, new Point(0, radius.Height / 2));
                Click(Get<CheckBox>(page, "gradient"));
                Assert.Equal(new object[] { 100, 0, false }, Shown().Skip(2));
                Assert.Equal(new object[] { 100, 0, false }, Design(Saved(r.F)).Skip(2));
            }
        }

        [Fact]
        public void ResetBringsBackTheDefaultDesignAndItsControls()
        {
            // The start settings differ from the defaults in every design field, so the reset has
            // to change each one.
            using (var r = new PageRun("Design", start: new Settings { ThemeName = "Wald", AccentArgb = Theme.AccentChoices[5].ToArgb(), Glow = 90, Radius = 3, Gradient = false }))
            {
                var page = Find<DesignPage>(r.F);
                Assert.Equal("Wald", Theme.PresetName);
                Click(Text<Button>(page, "Design zurücksetzen"));
                var defaults = Design(new Settings());
                Assert.Equal(defaults, Shown());
                // The sliders show the default glow of 40 and radius of 12, not just the theme.
                Assert.Equal(new[] { 40.0, 12.0 }, new[] { Get<SliderRow>(page, "glow").Value, Get<SliderRow>(page, "radius").Value });
                Assert.True(Get<CheckBox>(page, "gradient").Checked);
                Assert.True(Get<Swatch[]>(page, "swatches")[0].Selected);
                Assert.True(Get<ThemeTile[]>(page, "tiles")[0].Selected);
                Assert.Equal(defaults, Design(Saved(r.F)));
            }
        }
    }
}

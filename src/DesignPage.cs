/*
 * Builds the design page, where accent swatches, background preset tiles, the glow and radius
 * sliders and the gradient checkbox each change the static Theme inside a delegate handed to
 * app.ApplyDesign, so the app performs the change. After accent and preset changes,
 * RefreshSelection re-marks the swatch and tile that match Theme's current accent and preset name.
 * The loading flag stops the slider and checkbox handlers from re-applying while LoadFromTheme
 * copies Theme values into them. ThemeTile paints a miniature of one preset, with its border
 * showing the selected and hover states.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>Akzent, Schriftart und Glow – alles live.</summary>
    internal class DesignPage : GlowPage
    {
        private readonly Swatch[] swatches = new Swatch[Theme.AccentChoices.Length];
        private readonly ThemeTile[] tiles = new ThemeTile[Theme.Presets.Length];
        private readonly IApp app;
        private readonly ColorChip current;
        private readonly SliderRow glow, radius;
        private readonly CheckBox gradient;
        private bool loading;

        public DesignPage(IApp app)
        {
            this.app = app;
            UiKit.Header(this, "Design", "Mach Norneto zu deinem Look – alles ändert sich sofort.");

            Card accent = UiKit.AddCard(this, "Akzentfarbe", new Rectangle(16, 84, 572, 128));
            for (int i = 0; i < swatches.Length; i++)
            {
                Swatch sw = new Swatch(Theme.AccentChoices[i])
                {
                    Bounds = new Rectangle(14 + (i % 9) * 40, 40 + (i / 9) * 40, 32, 32)
                };
                sw.Click += delegate { SetAccent(sw.Value); };
                swatches[i] = sw;
                accent.Controls.Add(sw);
            }
            current = new ColorChip { Bounds = new Rectangle(396, 40, 162, 32) };
            Button custom = Theme.MakeButton("Eigene Farbe …", new Rectangle(396, 80, 162, 32));
            custom.Click += delegate { PickColor(); };
            accent.Controls.Add(current);
            accent.Controls.Add(custom);

            // ---- Hintergrund ----------------------------------------------
            Card bg = UiKit.AddCard(this, "Hintergrund", new Rectangle(16, 224, 572, 278));
            for (int i = 0; i < tiles.Length; i++)
            {
                ThemeTile tile = new ThemeTile(Theme.Presets[i])
                {
                    Bounds = new Rectangle(14 + (i % 4) * 136, 40 + (i / 4) * 56, 130, 50)
                };
                tile.Click += delegate
                {
                    // The two Click handlers run in the order they were added, so the preset is
                    // applied before RefreshSelection reads Theme.PresetName.
                    app.ApplyDesign(delegate { Theme.SetPreset(tile.Preset.Name); });
                };
                tile.Click += delegate { RefreshSelection(); };
                tiles[i] = tile;
                bg.Controls.Add(tile);
            }

            Card extra = UiKit.AddCard(this, "Feinschliff", new Rectangle(16, 514, 572, 180));
            glow = UiKit.Row(extra, new Rectangle(6, 40, 560, 46), "Neon-Leuchten", 0, 100, 40, UiKit.Pct,
                delegate { if (!loading) app.ApplyDesign(delegate { Theme.Glow = (int)glow.Value; }); });
            radius = UiKit.Row(extra, new Rectangle(6, 88, 560, 46), "Ecken-Rundung", 0, 20, 12, UiKit.Px,
                delegate { if (!loading) app.ApplyDesign(delegate { Theme.Radius = (int)radius.Value; }); });
            gradient = UiKit.Check("Farbverlauf im Hintergrund", new Point(16, 146), Theme.Card);
            gradient.CheckedChanged += delegate
            {
                if (loading) { return; }
                app.ApplyDesign(delegate { Theme.Gradient = gradient.Checked; });
            };
            extra.Controls.Add(gradient);

            Button reset = Theme.MakeButton("Design zurücksetzen", new Rectangle(16, 704, 572, 40));
            reset.Click += delegate
            {
                // All default values are set inside one ApplyDesign call; LoadFromTheme then syncs
                // the controls under loading, so their handlers don't apply the values a second
                // time.
                app.ApplyDesign(delegate
                {
                    Theme.SetPreset("Norneto");
                    Theme.SetAccent(Theme.DefaultAccent);
                    Theme.Glow = 40;
                    Theme.Radius = 12;
                    Theme.Gradient = true;
                });
                LoadFromTheme();
            };
            Controls.Add(reset);
            // Light-Tab, wenn Norneto Light da ist
            ApplyLight();
            // Called last so the controls show the current Theme instead of the initial values
            // passed to Row.
            LoadFromTheme();
        }

        /// <summary>Baut (einmalig) die Light-Seite in diese Seite und verdrahtet die Umschalter.</summary>
        private void ApplyLight()
        {
            var baseGroup = new System.Collections.Generic.List<Control>();
            foreach (Control c in Controls)
            {
                // Buttons are collected too, so the reset button hides along with the cards; the
                // tab selector is added afterwards and stays visible.
                if (c is Card || c is Button) { baseGroup.Add(c); }
            }
            if (LightPage.Instance == null) { return; }

            Segmented tabs = new Segmented(new[] { "Design", "✦ Light" });
            tabs.Bounds = new Rectangle(378, 18, 210, 30);
            tabs.SelectedChanged += delegate
            {
                bool showBase = tabs.SelectedIndex == 0;
                foreach (Control c in baseGroup) { c.Visible = showBase; }
                LightPage.Instance.Show(LightPage.TabDesign, tabs.SelectedIndex == 1);
                Invalidate();
            };
            Controls.Add(tabs);
            LightPage.Instance.Build(LightPage.TabDesign, this);
        }

        private void SetAccent(Color c)
        {
            app.ApplyDesign(delegate { Theme.SetAccent(c); });
            RefreshSelection();
        }

        private void PickColor()
        {
            using (ColorDialog dlg = new ColorDialog { Color = Theme.Accent, FullOpen = true })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) { SetAccent(dlg.Color); }
            }
        }

        private void LoadFromTheme()
        {
            loading = true;
            glow.Value = Theme.Glow;
            radius.Value = Theme.Radius;
            gradient.Checked = Theme.Gradient;
            loading = false;
            RefreshSelection();
        }

        private void RefreshSelection()
        {
            foreach (Swatch sw in swatches)
            {
                // Compares ToArgb values, because Color equality also compares the colour's name,
                // so a named colour and the same ARGB value would otherwise differ.
                sw.Selected = sw.Value.ToArgb() == Theme.Accent.ToArgb();
            }
            foreach (ThemeTile tile in tiles) { tile.Selected = tile.Preset.Name == Theme.PresetName; }
            // Forces the colour chip to repaint after an accent change.
            current.Invalidate();
        }
    }

    /// <summary>Kleine Vorschau eines Designs: eigener Bereich, Kachel, Akzentstreifen.</summary>
    internal class ThemeTile : Control
    {
        public readonly ThemePreset Preset;
        private bool selected;
        private bool hover;

        public bool Selected
        {
            get { return selected; }
            // Every assignment triggers a repaint, even when the value is unchanged.
            set { selected = value; Invalidate(); }
        }

        public ThemeTile(ThemePreset preset)
        {
            Preset = preset;
            // Owner-drawn and double-buffered, with a full repaint on resize, so the miniature
            // redraws without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI Semibold", 8.5f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Insets by 1 px and trims 3 px so the 2 px selection pen stays inside the control; a
            // 130×50 tile gives the rectangle (1, 1, 127, 47).
            RectangleF rect = new RectangleF(1, 1, Width - 3, Height - 3);
            using (GraphicsPath path = Theme.Round(rect, 8))
            {
                using (SolidBrush back = new SolidBrush(Preset.Back))
                {
                    g.FillPath(back, path);

                    using (SolidBrush side = new SolidBrush(Preset.Side))
                    {
                        // The side strip and the card stop 22 px short of the bottom, leaving room
                        // for the name drawn in the last 18 px.
                        g.FillRectangle(side, rect.X + 6, rect.Y + 5, 14, rect.Height - 22);
                    }
                    using (GraphicsPath card = Theme.Round(
                        new RectangleF(rect.X + 26, rect.Y + 5, rect.Width - 32, rect.Height - 22), 4))
                    {
                        using (SolidBrush cardBrush = new SolidBrush(Preset.Card))
                        {
                            g.FillPath(cardBrush, card);
                        }
                    }
                    using (SolidBrush accent = new SolidBrush(Theme.Accent))
                    {
                        // The accent bar is 60 % of the inner width; for a 127 px rectangle that
                        // is (127 − 44) · 0.6 ≈ 49.8 px.
                        g.FillRectangle(accent, rect.X + 32, rect.Y + 12, (rect.Width - 44) * 0.6f, 3);
                    }
                    using (SolidBrush line = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
                    {
                        g.FillRectangle(line, rect.X + 32, rect.Y + 20, (rect.Width - 44) * 0.8f, 2);
                    }

                    TextRenderer.DrawText(g, L.T(Preset.Name), Font,
                        new Rectangle(4, Height - 18, Width - 8, 16), Preset.Text,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                    // The border uses the accent colour at 2 px when selected, the muted colour on
                    // hover, and otherwise the preset's own border colour.
                    using (Pen pen = new Pen(selected ? Theme.Accent : (hover ? Theme.Muted : Preset.Border),
                        selected ? 2f : 1f))
                    {
                        g.DrawPath(pen, path);
                    }
                }
            }
        }

        /// <summary>
        /// Hover state only changes the border colour, so each enter or leave just repaints.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    }
}

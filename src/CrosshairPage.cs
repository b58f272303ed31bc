/*
 * Builds the crosshair settings page, where every control writes straight into the shared
 * app.Settings.Crosshair spec and then calls Changed. Changed forces the crosshair on, rebuilds
 * the preview, design tiles, swatches and slot tiles from that spec, and asks the app to apply it.
 * The loading flag is raised whenever code pushes values into controls, so their change events
 * don't write back or re-enter Changed. Saved crosshairs live as code strings in Settings.Slots
 * and move through the clipboard via ToCode and FromCode. A one-second timer counts down five
 * ticks before capturing the foreground window title as the game for game-only display, and a
 * two-second timer clears the feedback text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>Das Zielkreuz: live anpassen, als Code teilen, im Spiel überall darüber legen.</summary>
    internal class CrosshairPage : GlowPage
    {
        /// <summary>
        /// One tile per renderer name; a tile's index is the Style value it writes to the spec.
        /// </summary>
        private readonly Tile[] designs = new Tile[CrosshairRenderer.Names.Length];
        private readonly Swatch[] swatches = new Swatch[Palette.Length];
        /// <summary>
        /// Slot tiles map one-to-one onto S.Slots by index, which SaveToSlot, SlotClicked and
        /// RefreshVisuals all rely on.
        /// </summary>
        private readonly Tile[] slots = new Tile[Settings.SlotCount];
        private readonly IApp app;
        private readonly CrosshairPreview preview;
        private readonly Toggle toggle;
        private readonly SliderRow size, thick, gap, opacity, outlineTh, offX, offY;
        private readonly CheckBox outline, dot, gameOnly;
        private readonly Label feedback, gameLabel;
        private readonly Segmented anim;
        /// <summary>
        /// True while code sets control values, so the handlers skip copying those values back into
        /// the settings.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Slot to overwrite next once every slot is full; it lives only in memory, so it starts at
        /// 0 for each new page.
        /// </summary>
        private int nextSlot;

        /// <summary>
        /// Clears the feedback label two seconds after the latest Notify.
        /// </summary>
        private readonly Timer feedbackTimer = new Timer { Interval = 2000 };
        /// <summary>
        /// Ticks once per second while a game pick is running; pickCountdown holds the seconds
        /// left.
        /// </summary>
        private readonly Timer pickTimer = new Timer { Interval = 1000 };
        private int pickCountdown;
        private Settings S { get { return app.Settings; } }
        /// <summary>
        /// Reads through the settings on each access, so after a load or paste replaces S.Crosshair
        /// every handler works on the new object.
        /// </summary>
        private CrosshairSpec Spec { get { return app.Settings.Crosshair; } }

        public CrosshairPage(IApp app)
        {
            this.app = app;
            ToolTip help = new ToolTip();

            UiKit.Header(this, "Crosshair", "Pixelgenau und symmetrisch. Strg+Alt+Shift+F11 zeigt/versteckt es.");
            toggle = new Toggle { Location = new Point(514, 20) };
            // Only flips CrosshairOn and reapplies, bypassing Changed, so the preview and tiles
            // are not rebuilt.
            toggle.Toggled += delegate
            {
                S.CrosshairOn = toggle.On;
                app.ApplyCrosshair();
            };
            Controls.Add(toggle);

            // ---- Vorschau --------------------------------------------------
            Card previewCard = UiKit.AddCard(this, "Vorschau", new Rectangle(16, 84, 200, 196));
            preview = new CrosshairPreview { Bounds = new Rectangle(12, 36, 176, 118) };
            previewCard.Controls.Add(preview);
            anim = new Segmented(new[] { "Ruhig", "Puls", "RGB" });
            anim.Bounds = new Rectangle(12, 160, 176, 28);
            // Skipped under loading because RefreshVisuals sets SelectedIndex whenever it syncs
            // the selector.
            anim.SelectedChanged += delegate
            {
                if (loading) { return; }
                S.CrosshairAnim = anim.SelectedIndex;
                Changed();
            };
            previewCard.Controls.Add(anim);
            help.SetToolTip(anim, "Ruhig = keine Animation · Puls = sanftes Atmen · RGB = Farbe läuft durch");

            // ---- Designs ---------------------------------------------------
            Card designCard = UiKit.AddCard(this, "Designs", new Rectangle(228, 84, 360, 196));
            for (int i = 0; i < designs.Length; i++)
            {
                // Local copy so each click handler captures its own style index rather than the
                // shared loop variable.
                int style = i;
                designs[i] = new Tile
                {
                    Bounds = new Rectangle(12 + (i % 6) * 56, 36 + (i / 6) * 52, 52, 48)
                };
                designs[i].Click += delegate
                {
                    // Style 16 needs an image, so the file dialog opens when no custom image
                    // exists yet, when Shift is held, or when style 16 is already selected; if
                    // picking fails or is cancelled, the return leaves the style unchanged.
                    if (style == 16 && (CrosshairRenderer.CustomImage == null
                        || (Control.ModifierKeys & Keys.Shift) != 0 || Spec.Style == style))
                    {
                        // erneut drücken tauscht das Bild
                        if (!PickImage()) { return; }
                    }
                    Spec.Style = style;
                    Changed();
                };
                help.SetToolTip(designs[i], L.T(CrosshairRenderer.Names[i]));
                designCard.Controls.Add(designs[i]);
            }

            // ---- Farbe -----------------------------------------------------
            Card colorCard = UiKit.AddCard(this, "Farbe", new Rectangle(16, 292, 572, 70));
            for (int i = 0; i < Palette.Length; i++)
            {
                // Swatches are spaced 38 px apart in Palette order; each click writes that
                // colour's exact ARGB value into the spec.
                Swatch sw = new Swatch(Palette[i]) { Bounds = new Rectangle(14 + i * 38, 32, 30, 30) };
                sw.Click += delegate
                {
                    Spec.Argb = sw.Value.ToArgb();
                    Changed();
                };
                swatches[i] = sw;
                colorCard.Controls.Add(sw);
            }
            // Placed just after the last swatch: with nine colours, x = 14 + 9·38 + 8 = 364.
            Button more = Theme.MakeButton("Eigene Farbe …",
                new Rectangle(14 + Palette.Length * 38 + 8, 31, 140, 32));
            more.Click += delegate { PickColor(); };
            colorCard.Controls.Add(more);

            // ---- Form ------------------------------------------------------
            Card shape = UiKit.AddCard(this, "Form", new Rectangle(16, 374, 572, 230));
            outline = UiKit.Check("Umriss", new Point(370, 10), Theme.Card);
            dot = UiKit.Check("Mittelpunkt", new Point(460, 10), Theme.Card);
            // Both checkboxes write their value only for user clicks, not while LoadFromSettings
            // is syncing them.
            outline.CheckedChanged += delegate { if (!loading) { Spec.Outline = outline.Checked; Changed(); } };
            dot.CheckedChanged += delegate { if (!loading) { Spec.Dot = dot.Checked; Changed(); } };
            shape.Controls.Add(outline);
            shape.Controls.Add(dot);

            // All seven sliders share SliderChanged, which copies every slider's value into the
            // spec at once, not just the one that moved.
            size = UiKit.Row(shape, Cell(0, 0), "Länge", 1, 60, 6, UiKit.Px, SliderChanged);
            thick = UiKit.Row(shape, Cell(0, 1), "Dicke", 1, 10, 2, UiKit.Px, SliderChanged);
            gap = UiKit.Row(shape, Cell(0, 2), "Abstand", 0, 20, 3, UiKit.Px, SliderChanged);
            opacity = UiKit.Row(shape, Cell(0, 3), "Deckkraft", 10, 100, 100, UiKit.Pct, SliderChanged);
            outlineTh = UiKit.Row(shape, Cell(1, 0), "Umriss-Dicke", 1, 4, 1, UiKit.Px, SliderChanged);
            // The offsets allow −200 to 200 and display with a sign.
            offX = UiKit.Row(shape, Cell(1, 1), "Versatz X", -200, 200, 0, UiKit.Signed(" px"), SliderChanged);
            offY = UiKit.Row(shape, Cell(1, 2), "Versatz Y", -200, 200, 0, UiKit.Signed(" px"), SliderChanged);

            // nur im gewählten Spiel sichtbar
            gameOnly = UiKit.Check("Nur im Spiel zeigen", new Point(296, 178), Theme.Card);
            // Ticking this box with no stored game title undoes the tick under loading, so this
            // handler doesn't re-run, and starts the pick countdown instead; PickTick ticks the
            // box once a title is captured.
            gameOnly.CheckedChanged += delegate
            {
                if (loading) { return; }
                if (gameOnly.Checked && string.IsNullOrEmpty(S.CrosshairGameTitle))
                {
                    loading = true;
                    gameOnly.Checked = false;      // erst das Spiel wählen
                    loading = false;
                    StartPick();
                    return;
                }
                // Applies directly rather than through Changed, so choosing game-only does not
                // force CrosshairOn to true.
                S.CrosshairGameOnly = gameOnly.Checked;
                app.ApplyCrosshair();
            };
            Button pickGame = Theme.MakeButton("Spiel wählen …", new Rectangle(296, 198, 112, 26));
            pickGame.Font = new Font("Segoe UI Semibold", 8.25f);
            pickGame.Click += delegate { StartPick(); };
            gameLabel = new Label
            {
                ForeColor = Theme.Muted, BackColor = Theme.Card, AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(414, 198, 148, 26)
            };
            shape.Controls.AddRange(new Control[] { gameOnly, pickGame, gameLabel });
            pickTimer.Tick += delegate { PickTick(); };

            // ---- Meine Crosshairs ------------------------------------------
            Card myCard = UiKit.AddCard(this, "Meine Crosshairs", new Rectangle(16, 616, 572, 132));
            Button save = UiKit.AccentButton("Speichern", new Rectangle(14, 34, 130, 30));
            Button copy = Theme.MakeButton("Code kopieren", new Rectangle(152, 34, 130, 30));
            Button paste = Theme.MakeButton("Code einfügen", new Rectangle(290, 34, 130, 30));
            feedback = new Label
            {
                ForeColor = Theme.Accent, BackColor = Theme.Card,
                TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(428, 34, 134, 30)
            };
            save.Click += delegate { SaveToSlot(); };
            // Puts the current spec's code text on the clipboard; PasteCode reads the same format
            // back with FromCode.
            copy.Click += delegate { Clipboard.SetText(Spec.ToCode()); Notify("Kopiert!"); };
            paste.Click += delegate { PasteCode(); };
            myCard.Controls.AddRange(new Control[] { save, copy, paste, feedback });

            for (int i = 0; i < slots.Length; i++)
            {
                // Per-iteration copy so each slot handler captures its own index.
                int index = i;
                slots[i] = new Tile { Bounds = new Rectangle(14 + i * 68, 72, 62, 48) };
                // MouseUp is used instead of Click so the handler receives which button was
                // pressed: right deletes, anything else loads.
                slots[i].MouseUp += delegate(object s, MouseEventArgs e) { SlotClicked(index, e.Button); };
                help.SetToolTip(slots[i], "Linksklick = laden · Rechtsklick = löschen");
                myCard.Controls.Add(slots[i]);
            }
            feedbackTimer.Tick += delegate { feedbackTimer.Stop(); feedback.Text = ""; };

            // Light-Tab, wenn Norneto Light da ist
            ApplyLight();
        }

        /// <summary>Baut (einmalig) die Light-Seite in diese Seite und verdrahtet die Umschalter.</summary>
        private void ApplyLight()
        {
            // Collects the cards before the tab selector and the Light content are added, so the
            // selector only ever hides this page's own cards.
            var baseGroup = new System.Collections.Generic.List<Control>();
            foreach (Control c in Controls)
            {
                if (c is Card) { baseGroup.Add(c); }
            }
            // Without a Light page instance, no tabs are added and the cards stay visible.
            if (LightPage.Instance == null) { return; }

            Segmented tabs = new Segmented(new[] { "Crosshair", "✦ Light" });
            tabs.Bounds = new Rectangle(290, 18, 210, 30);
            tabs.SelectedChanged += delegate
            {
                // Index 0 shows the cards; index 1 hides them and asks the Light page to show its
                // crosshair content in their place.
                bool showBase = tabs.SelectedIndex == 0;
                foreach (Control c in baseGroup) { c.Visible = showBase; }
                LightPage.Instance.Show(LightPage.TabCrosshair, tabs.SelectedIndex == 1);
                Invalidate();
            };
            Controls.Add(tabs);
            LightPage.Instance.Build(LightPage.TabCrosshair, this);
        }

        private static Rectangle Cell(int column, int row)
        {
            // Two columns 280 px apart and rows 44 px apart; for example, Cell(1, 2) gives (286,
            // 126, 274, 42).
            return new Rectangle(6 + column * 280, 38 + row * 44, 274, 42);
        }

        public void LoadFromSettings()
        {
            // Pushes the spec into every control under loading so no handler writes back; it must
            // run whenever S.Crosshair is replaced, and the animation selector is synced by
            // RefreshVisuals instead.
            loading = true;
            size.Value = Spec.Size;
            thick.Value = Spec.Thickness;
            gap.Value = Spec.Gap;
            opacity.Value = Spec.Opacity;
            outlineTh.Value = Spec.OutlineThickness;
            offX.Value = Spec.OffsetX;
            offY.Value = Spec.OffsetY;
            outline.Checked = Spec.Outline;
            dot.Checked = Spec.Dot;
            gameOnly.Checked = S.CrosshairGameOnly;
            loading = false;

            RefreshVisuals();
            RefreshToggle();
            RefreshGameLabel();
        }

        private void RefreshGameLabel()
        {
            // An empty title shows a placeholder in the muted colour; a stored title shows in the
            // normal text colour.
            gameLabel.Text = string.IsNullOrEmpty(S.CrosshairGameTitle)
                ? "kein Spiel gewählt" : S.CrosshairGameTitle;
            gameLabel.ForeColor = string.IsNullOrEmpty(S.CrosshairGameTitle) ? Theme.Muted : Theme.Text;
        }

        private void StartPick()
        {
            // Five one-second ticks give the user time to switch to the game window before its
            // title is read.
            pickCountdown = 5;
            gameLabel.ForeColor = Theme.Accent;
            gameLabel.Text = "Klick ins Spiel … " + pickCountdown;
            pickTimer.Start();
        }

        private void PickTick()
        {
            pickCountdown--;
            if (pickCountdown > 0)
            {
                gameLabel.Text = "Klick ins Spiel … " + pickCountdown;
                return;
            }
            pickTimer.Stop();

            bool ownUi;
            // The title is rejected if it belongs to this app's own window or is empty after
            // trimming; the label then reverts to the stored game.
            string title = ForegroundWindow.Title(out ownUi).Trim();
            if (ownUi || title.Length == 0)
            {
                RefreshGameLabel();
                Notify("Kein Spiel erkannt");
                return;
            }

            S.CrosshairGameTitle = title;
            S.CrosshairGameOnly = true;             // wer ein Spiel wählt, will es nur dort sehen
            // The checkbox is set under loading so its handler doesn't run again; the settings
            // were already written just above.
            loading = true;
            gameOnly.Checked = true;
            loading = false;
            RefreshGameLabel();
            app.ApplyCrosshair();
            Notify("Spiel gemerkt!");
        }

        public void RefreshToggle()
        {
            toggle.On = S.CrosshairOn;
        }

        /// <summary>Fragt nach einem Bild und macht es zum Crosshair.</summary>
        private bool PickImage()
        {
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Bilder (*.png;*.gif;*.jpg;*.bmp)|*.png;*.gif;*.jpg;*.jpeg;*.bmp",
                Title = L.T("Bild als Crosshair wählen (PNG mit transparentem Hintergrund ist am besten)")
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return false; }
                // If SetImage reports failure, returning false makes the design click handler keep
                // the previous style.
                if (!CrosshairRenderer.SetImage(dlg.FileName))
                {
                    Notify("Bild geht nicht");
                    return false;
                }
                Notify("Bild gesetzt!");
                return true;
            }
        }

        private void RefreshVisuals()
        {
            // The preview receives a fresh object from Clone on every refresh rather than the live
            // spec.
            preview.Spec = Spec.Clone();
            for (int i = 0; i < designs.Length; i++)
            {
                // Each design tile draws its own style in the current colour and outline, but at a
                // fixed small size (7, 2, 3), so the tiles show shape rather than the current
                // dimensions.
                CrosshairSpec sample = new CrosshairSpec { Style = i, Argb = Spec.Argb,
                    Size = 7, Thickness = 2, Gap = 3, Outline = Spec.Outline };
                designs[i].Spec = sample;
                designs[i].Selected = Spec.Style == i;
            }
            // A swatch is marked only on an exact ARGB match, so a colour from the dialog leaves
            // no swatch selected.
            foreach (Swatch sw in swatches) { sw.Selected = sw.Value.ToArgb() == Spec.Argb; }
            for (int i = 0; i < slots.Length; i++)
            {
                // Slot tiles are re-decoded from their stored codes on every refresh, so saves and
                // deletes show up at once.
                slots[i].Spec = CrosshairSpec.FromCode(S.Slots[i]);
            }
            // The flag is restored to its earlier value rather than cleared. The stored index is
            // clamped to 0–2, so a stored 5 shows as RGB and a stored −1 shows as Ruhig.
            bool was = loading;     // von außen gesetzt: den Wähler NICHT als Handklick schreiben
            loading = true;
            anim.SelectedIndex = Math.Max(0, Math.Min(2, S.CrosshairAnim));
            loading = was;
        }

        private void SliderChanged()
        {
            if (loading) { return; }
            Spec.Size = size.Value;
            Spec.Thickness = thick.Value;
            Spec.Gap = gap.Value;
            Spec.Opacity = opacity.Value;
            Spec.OutlineThickness = outlineTh.Value;
            Spec.OffsetX = offX.Value;
            Spec.OffsetY = offY.Value;
            Changed();
        }

        private void Changed()
        {
            // Any edit turns the crosshair on; the visuals are rebuilt before the app applies the
            // spec.
            S.CrosshairOn = true;
            RefreshVisuals();
            app.ApplyCrosshair();
        }

        private void PickColor()
        {
            using (ColorDialog dlg = new ColorDialog { Color = Spec.Tint, FullOpen = true })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                Spec.Argb = dlg.Color.ToArgb();
                Changed();
            }
        }

        private void SaveToSlot()
        {
            // Array.IndexOf with null finds the first empty slot. When none is empty, slots are
            // overwritten round-robin, 0, 1, 2 and so on, wrapping at slots.Length.
            int free = Array.IndexOf(S.Slots, null);
            if (free < 0)
            {
                free = nextSlot;
                nextSlot = (nextSlot + 1) % slots.Length;
            }
            S.Slots[free] = Spec.ToCode();
            RefreshVisuals();
            app.ApplyCrosshair();
            Notify("Gespeichert!");
        }

        private void SlotClicked(int index, MouseButtons button)
        {
            // Clicks on empty slots are ignored for both buttons.
            if (S.Slots[index] == null) { return; }
            if (button == MouseButtons.Right)
            {
                S.Slots[index] = null;
                RefreshVisuals();
                app.ApplyCrosshair();
                Notify("Gelöscht");
                return;
            }
            // A stored code that doesn't decode leaves the current settings untouched.
            CrosshairSpec loaded = CrosshairSpec.FromCode(S.Slots[index]);
            if (loaded == null) { return; }
            // Replaces the whole spec object, then LoadFromSettings pushes it into the controls
            // before the app applies it.
            S.Crosshair = loaded;
            S.CrosshairOn = true;
            LoadFromSettings();
            app.ApplyCrosshair();
        }

        private void PasteCode()
        {
            // A null result covers both no text on the clipboard and text that FromCode rejects.
            CrosshairSpec spec = Clipboard.ContainsText() ? CrosshairSpec.FromCode(Clipboard.GetText()) : null;
            if (spec == null) { Notify("Kein Code"); return; }
            S.Crosshair = spec;
            S.CrosshairOn = true;
            LoadFromSettings();
            app.ApplyCrosshair();
            Notify("Geladen!");
        }

        private void Notify(string text)
        {
            feedback.Text = text;
            // Stopping before starting restarts the interval, so each message stays a full two
            // seconds after the latest call.
            feedbackTimer.Stop();
            feedbackTimer.Start();
        }

        /// <summary>
        /// Swatch order and count come straight from this array.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Color.Black, Color.White, Color.FromArgb(255, 000, 255),
            Color.FromArgb(40, 90, 255), Color.FromArgb(000, 230, 255), Color.FromArgb(0, 255, 102), Color.FromArgb(255, 230, 0),
            Color.FromArgb(255, 040, 040), Color.FromArgb(255, 140, 0)
        };
    }
}

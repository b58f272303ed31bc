/*
 * A display page whose four-way segment bar switches between the colour controls, the monitor info
 * display, the time section and the light tab, by toggling visibility of controls registered in
 * per-section lists. Slider moves flow through Changed into ReadIntoSettings, then app.ApplyColors
 * applies them. LoadFromSettings does the reverse and raises the loading flag so the sliders' own
 * callbacks do not echo back. Presets and the three custom slots write into Settings first and
 * then reload the sliders. A save-mode flag turns the next slot click into a capture of the
 * current values instead of a load.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>
    /// Seite „Anzeige": Farbanpassung (mit manuellem Speichern), Monitor-Infos und
    /// Uhr. Statt langer Scrollliste gibt es Segmentleisten zum Umschalten.
    /// </summary>
    internal class DisplayPage : GlowPage
    {
        /// <summary>
        /// Shared host; every read or write of settings goes through its Settings object via S.
        /// </summary>
        private readonly IApp app;

        private readonly Toggle toggle;
        private readonly Label status;
        /// <summary>
        /// Top-level section index; 0 to 2 map to the groups lists, and 3 has no group and is shown
        /// only through LightPage.
        /// </summary>
        private readonly Segmented section;            // Farben / Infos / Zeit
        /// <summary>
        /// True while LoadFromSettings pushes values into sliders, so Changed ignores the resulting
        /// callbacks.
        /// </summary>
        private bool loading;

        // ---------- Abschnitt „Farben" ----------
        private readonly Segmented tabs;               // Farbe / Ton / Gamma
        private readonly SliderRow hue, sat, vib, red, green, blue, bright, contrast, temp, gamma, lift, cut;
        private readonly SliderRow[] colorRows, toneRows, gammaRows;
        private readonly Button[] slotButtons = new Button[3];
        private readonly Button saveMode;
        private readonly Label gammaHint;
        /// <summary>
        /// Save mode: while true, a slot click stores the current values instead of loading them.
        /// </summary>
        private bool saving;


        private string statusBase = "";
        /// <summary>
        /// Name shown in the status line; reset to "Eigene" as soon as a slider is moved by hand.
        /// </summary>
        private string presetName = "Eigene";

        public readonly MonitorSection Monitor;
        public readonly TimeSection Time;

        private Settings S { get { return app.Settings; } }

        public DisplayPage(IApp app, SystemStats stats)
        {
            this.app = app;
            // The header label returned here is rewritten by UpdateStatus whenever the section,
            // preset or driver status changes.
            status = UiKit.Header(this, "Display Tuning", "");

            section = new Segmented("Farben", "Info-Anzeige", "Zeit", "✦ Light");
            section.Bounds = new Rectangle(190, 18, 316, 30);
            section.SelectedIndex = 0;
            section.SelectedChanged += delegate { ShowSection(section.SelectedIndex); };
            Controls.Add(section);

            toggle = new Toggle { Location = new Point(514, 20) };
            // Applies immediately but does not persist; the settings object is only written to
            // disk elsewhere.
            toggle.Toggled += delegate { S.ColorsOn = toggle.On; app.ApplyColors(); };
            // Registered in group 0, so the on/off switch is visible only in the colour section.
            Add(0, toggle);

            // --- Abschnitt: Farben (alle Regler in EINER kompakten Karte mit Segmentleiste) ---
            var colors = UiKit.AddCard(this, "Anpassen", new Rectangle(16, 84, 572, 372), null);
            // Cards added to groups[0] are hidden together when another section is chosen; groups
            // already exists here because field initializers run before the constructor body.
            groups[0].Add(colors);

            tabs = new Segmented("Farbe", "Ton", "Gamma");
            tabs.Bounds = new Rectangle(348, 8, 210, 30);
            tabs.SelectedIndex = 0;
            tabs.SelectedChanged += delegate { ShowTab(tabs.SelectedIndex); };
            colors.Controls.Add(tabs);

            // Alle 12 Regler teilen sich denselben Platz – je Tab wird nur
            // dessen Gruppe gezeigt.
            hue  = UiKit.Row(colors, RowBounds(0), "Farbton (Hue)", -180, 180, 0, UiKit.Signed("°"), Changed);
            sat  = UiKit.Row(colors, RowBounds(1), "Sättigung", 0, 300, 100, UiKit.Pct, Changed);
            vib  = UiKit.Row(colors, RowBounds(2), "Vibrance (NVIDIA)", 50, 100, 50, UiKit.Pct, Changed);
            red   = UiKit.Row(colors, RowBounds(3), "Rot", 0, 200, 100, UiKit.Pct, Changed);
            green = UiKit.Row(colors, RowBounds(4), "Grün", 0, 200, 100, UiKit.Pct, Changed);
            blue  = UiKit.Row(colors, RowBounds(5), "Blau", 0, 200, 100, UiKit.Pct, Changed);

            bright   = UiKit.Row(colors, RowBounds(0), "Helligkeit", -50, 50, 0, UiKit.Signed(""), Changed);
            contrast = UiKit.Row(colors, RowBounds(1), "Kontrast", 50, 150, 100, UiKit.Pct, Changed);
            temp     = UiKit.Row(colors, RowBounds(2), "Temperatur (kalt ↔ warm)", -50, 50, 0, UiKit.Signed(""), Changed);

            gamma = UiKit.Row(colors, RowBounds(0), "Gamma (Mitteltöne)", 50, 200, 100,
                delegate(double v) { return (v / 100.0).ToString("0.00"); }, Changed);
            lift  = UiKit.Row(colors, RowBounds(1), "Schatten aufhellen", 0, 100, 0, UiKit.Pct, Changed);
            cut   = UiKit.Row(colors, RowBounds(2), "Lichter dämpfen (weniger blenden)", 0, 100, 0, UiKit.Pct, Changed);
            gammaHint = new Label { Text = "„Schatten aufhellen“ macht dunkle Ecken sichtbarer – ideal, um Gegner im Dunkeln zu sehen.",
                ForeColor = Theme.Muted, BackColor = Theme.Card, Bounds = new Rectangle(14, 200, 544, 36) };
            colors.Controls.Add(gammaHint);

            colorRows = new[] { hue, sat, vib, red, green, blue };
            toneRows = new[] { bright, contrast, temp };
            gammaRows = new[] { gamma, lift, cut };

            colors.Controls.Add(new Label
            {
                Text = "Doppelklick auf einen Regler setzt ihn zurück.",
                ForeColor = Theme.Muted, BackColor = Theme.Card,
                Bounds = new Rectangle(14, 344, 544, 20)
            });

            // Called only after colorRows, toneRows and gammaRows are filled, because ShowTab
            // iterates those arrays.
            ShowTab(0);

            // --- Presets ---
            var presets = UiKit.AddCard(this, "Presets", new Rectangle(16, 468, 572, 128), "Strg + Alt + F1 … F6");
            groups[0].Add(presets);
            for (int i = 0; i < Presets.Names.Length; i++)
            {
                // Copied into a per-iteration local so each click handler captures its own preset
                // name rather than the shared loop counter.
                string name = Presets.Names[i];
                // Buttons step 92 px apart: 14, 106, 198 and so on.
                Button b = Theme.MakeButton(name, new Rectangle(14 + i * 92, 40, 84, 32));
                b.Font = new Font("Segoe UI Semibold", 8.25f);
                b.Click += delegate { ApplyPreset(name); };
                presets.Controls.Add(b);
            }

            // --- Eigene Kombinationen: speichern per Klick, laden per Klick ---
            // Im Speichermodus („Speichern …") mit dem nächsten Klick auf einen
            // Platz erfassen.
            presets.Controls.Add(new Label
            {
                Text = "Eigene", ForeColor = Theme.Muted, BackColor = Theme.Card,
                Font = new Font("Segoe UI", 9f),
                Bounds = new Rectangle(14, 84, 56, 32), TextAlign = ContentAlignment.MiddleLeft
            });
            for (int s = 0; s < 3; s++)
            {
                // Same capture reason as the preset loop: each slot handler needs its own index.
                int slot = s;
                slotButtons[s] = Theme.MakeButton("", new Rectangle(74 + s * 98, 84, 90, 32));
                slotButtons[s].Font = new Font("Segoe UI Semibold", 8.25f);
                slotButtons[s].Click += delegate { SlotClicked(slot); };
                presets.Controls.Add(slotButtons[s]);
            }
            saveMode = Theme.MakeButton("Speichern …", new Rectangle(372, 84, 186, 32));
            saveMode.Font = new Font("Segoe UI Semibold", 8.25f);
            // Pressing again leaves save mode without storing anything; RefreshSlots relabels all
            // slot buttons for the new mode.
            saveMode.Click += delegate { saving = !saving; RefreshSlots(); };
            presets.Controls.Add(saveMode);

            // --- Original zum Vergleich ---
            var orig = UiKit.AddCard(this, "Vorher / Nachher", new Rectangle(16, 608, 572, 86), null);
            groups[0].Add(orig);
            var holdButton = UiKit.AccentButton("Gedrückt halten = Original", new Rectangle(14, 40, 230, 32));
            holdButton.MouseDown += delegate { app.ShowOriginal(true); };
            holdButton.MouseUp += delegate { app.ShowOriginal(false); };
            // MouseLeave also ends the comparison so the original view cannot stay on when the
            // pointer leaves while the button is held.
            holdButton.MouseLeave += delegate { app.ShowOriginal(false); };
            orig.Controls.Add(holdButton);
            orig.Controls.Add(new Label
            {
                Text = "Zeigt kurz das Original zum Vergleich.",
                ForeColor = Theme.Muted, BackColor = Theme.Card,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(256, 40, 302, 32)
            });

            // The sections add their controls through these callbacks, which puts them into groups
            // 1 and 2 for ShowSection.
            Monitor = new MonitorSection(this, app, stats, c => groups[1].Add(c));
            Time = new TimeSection(this, app, c => groups[2].Add(c));
            if (LightPage.Instance != null) LightPage.Instance.Build(LightPage.TabDisplay, this);

            RefreshSlots();
            // Must run after Monitor and Time are assigned, since ShowSection sets their Showing
            // flags.
            ShowSection(0);
        }

        // Gruppen-Registrierung: Abschnittswechsel zeigt immer genau einen Inhalt.
        private readonly System.Collections.Generic.List<Control>[] groups =
        {
            new System.Collections.Generic.List<Control>(),
            new System.Collections.Generic.List<Control>(),
            new System.Collections.Generic.List<Control>(),
        };

        /// <summary>
        /// Adds a control to the page and to one section group in a single step.
        /// </summary>
        private void Add(int group, Control c)
        {
            Controls.Add(c);
            groups[group].Add(c);
        }

        /// <summary>
        /// Index 3 hides all three groups, leaving only the light tab that LightPage shows.
        /// </summary>
        private void ShowSection(int index)
        {
            for (int g = 0; g < groups.Length; g++)
                foreach (Control c in groups[g]) c.Visible = (g == index);
            Monitor.Showing = index == 1;
            Time.Showing = index == 2;
            // The time section is refreshed on entry so it does not display stale values from when
            // it was hidden.
            if (index == 2) Time.Refresh();
            if (LightPage.Instance != null) LightPage.Instance.Show(LightPage.TabDisplay, index == 3);
            UpdateStatus();
            Invalidate();
        }

        /// <summary>
        /// Order matters: the preset is written into Settings, the sliders are reloaded with
        /// loading set so Changed does not reset presetName, and only then is the name set and the
        /// colours applied.
        /// </summary>
        public void ApplyPreset(string name)
        {
            Presets.ApplyTo(name, S);
            S.ColorsOn = true;
            LoadFromSettings();
            presetName = name;
            app.ApplyColors();
            UpdateStatus();
        }

        private static Rectangle RowBounds(int index)
        {
            // Rows are 50 px tall, starting at y = 42 below the tab bar; index 2 gives y = 142.
            return new Rectangle(6, 42 + index * 50, 560, 50);
        }

        // Es wird immer nur die Reglergruppe des gewählten Tabs gezeigt.
        private void ShowTab(int index)
        {
            foreach (var r in colorRows) r.Visible = index == 0;
            foreach (var r in toneRows) r.Visible = index == 1;
            foreach (var r in gammaRows) r.Visible = index == 2;
            gammaHint.Visible = index == 2;
        }

        private void SlotClicked(int slot)
        {
            if (saving)
            {
                // The current Settings are packed into the slot, save mode ends and the change is
                // persisted at once.
                S.ColorSlots[slot] = ColorSlots.Pack(S);
                saving = false;
                S.Save();
                RefreshSlots();
                return;
            }
            // A load happens only when Unpack reports success; otherwise the click does nothing.
            if (ColorSlots.Unpack(S.ColorSlots[slot], S))
            {
                S.ColorsOn = true;
                LoadFromSettings();
                presetName = "Eigene " + (slot + 1);
                app.ApplyColors();
                UpdateStatus();
            }
        }

        private void RefreshSlots()
        {
            for (int i = 0; i < 3; i++)
            {
                bool filled = !string.IsNullOrEmpty(S.ColorSlots[i]);
                // Labels: in save mode "→ Platz n" in the accent colour; otherwise "Eigene n" when
                // the slot string is non-empty, else "leer" in muted colour.
                slotButtons[i].Text = saving ? "→ Platz " + (i + 1) : (filled ? "Eigene " + (i + 1) : "leer");
                slotButtons[i].ForeColor = saving ? Theme.Accent
                    : (filled ? Theme.Text : Theme.Muted);
            }
            saveMode.Text = saving ? "Platz anklicken …" : "Aktuelles speichern …";
            saveMode.ForeColor = saving ? Theme.Accent : Theme.Text;
        }

        public void SetStatus(bool filterOk, bool nvidiaOk)
        {
            // Cached so UpdateStatus can rebuild the colour section's status line without new
            // driver checks.
            statusBase = (filterOk ? "Filter: bereit" : "Filter: nicht verfügbar") + "  ·  "
                       + (nvidiaOk ? "Vibrance: bereit" : "Vibrance: keine NVIDIA-Karte")
                       + "  ·  Strg+Alt+F10";
            // Without an NVIDIA card the vibrance slider is disabled with this reason text.
            if (!nvidiaOk) vib.Disable("keine NVIDIA-Karte");
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Case 0 and the light tab (3) both fall to default and show the preset and driver
            // line.
            switch (section.SelectedIndex)
            {
                case 1: status.Text = "Kleine Anzeige in der Bildschirmecke  ·  Strg+Alt+Shift+F12"; break;
                case 2: status.Text = "Zählt automatisch, wie lange ein Spiel im Vollbild läuft."; break;
                default:
                    status.Text = "Preset: " + presetName + "  ·  " + statusBase +
                        (GammaRamp.LastOk ? "" : "  ·  Gamma: vom Treiber blockiert");
                    break;
            }
        }

        public void LoadFromSettings()
        {
            loading = true;
            // Each slider assignment can fire Changed, which returns early because loading is
            // true.
            hue.Value = S.Hue; sat.Value = S.Saturation; vib.Value = S.Vibrance;
            red.Value = S.Red; green.Value = S.Green; blue.Value = S.Blue;
            bright.Value = S.Brightness; contrast.Value = S.Contrast; temp.Value = S.Temperature;
            gamma.Value = S.Gamma; lift.Value = S.ShadowLift; cut.Value = S.HighlightCut;
            loading = false;
            // Writes the slider values back, so Settings hold exactly what the sliders now show.
            ReadIntoSettings();
            RefreshToggle();
            RefreshSlots();
            // Guarded because Monitor is unassigned until the constructor has built it.
            if (Monitor != null) Monitor.LoadFromSettings();
        }

        public void RefreshToggle()
        {
            toggle.On = S.ColorsOn;
        }

        private void Changed()
        {
            // Skips the feedback from programmatic slider updates in LoadFromSettings.
            if (loading) return;
            ReadIntoSettings();
            // Sobald der Nutzer von Hand zieht, ist es kein Preset mehr.
            if (presetName != "Eigene") presetName = "Eigene";
            app.ApplyColors();
            UpdateStatus();
        }

        private void ReadIntoSettings()
        {
            S.Hue = hue.Value; S.Saturation = sat.Value; S.Vibrance = vib.Value;
            S.Red = red.Value; S.Green = green.Value; S.Blue = blue.Value;
            S.Brightness = bright.Value; S.Contrast = contrast.Value; S.Temperature = temp.Value;
            S.Gamma = gamma.Value; S.ShadowLift = lift.Value; S.HighlightCut = cut.Value;
        }
    }
}

/*
 * Builds the overlay settings cards on a page and keeps their controls and the shared Settings
 * object in step. Every user edit writes straight into Settings and then calls Changed, which
 * repaints the preview and asks the app to apply the overlay. LoadFromSettings works the other
 * way: it copies Settings into the controls with the loading flag set, so the change handlers
 * neither write back nor reapply while it runs. The constructor calls it once after all controls
 * exist, and the app can call it again later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>
    /// Zweck: Das Stats-Overlay – die kleinen Zahlen (GPU-Temperatur, Auslastung, CPU, RAM,
    /// Uhrzeit, Ping) in einer Ecke des Bildschirms.
    /// Inhalt: Toggle, Live-Vorschau, Zahlen-Auswahl, Ecke, Groesse, Deckkraft, „nur im Spiel“.
    /// </summary>
    internal class MonitorSection
    {
        private readonly IApp app;
        public readonly Toggle Toggle;
        private readonly StatsPreview preview;
        private readonly CheckBox gpuTemp, gpuLoad, cpu, ram, clock, ping;
        private readonly CheckBox gameOnly;
        private readonly Segmented corner, size;
        private readonly SliderRow opacity;
        /// <summary>
        /// True only inside LoadFromSettings; Changed, the checkbox handler and the opacity handler
        /// all return early while it is set.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set from outside; RefreshPreview repaints only while it is true, whereas Changed
        /// repaints regardless.
        /// </summary>
        public bool Showing;

        /// <summary>
        /// Read through app on every access, so the handlers always write to whatever Settings
        /// object the app holds at that moment.
        /// </summary>
        private Settings S { get { return app.Settings; } }

        /// <summary>
        /// register receives the toggle and each card that is placed directly on the page.
        /// </summary>
        public MonitorSection(GlowPage page, IApp app, SystemStats stats, Action<Control> register)
        {
            this.app = app;

            Toggle = new Toggle();
            Toggle.Location = new Point(514, 20);
            Toggle.Toggled += delegate { S.MonitorOn = Toggle.On; Changed(); };
            page.Controls.Add(Toggle);
            register(Toggle);

            Card previewCard = UiKit.AddCard(page, "Vorschau", new Rectangle(16, 84, 572, 130), null);
            register(previewCard);
            preview = new StatsPreview();
            preview.Bounds = new Rectangle(14, 38, 544, 80);
            preview.Settings = app.Settings;
            preview.Stats = stats;
            previewCard.Controls.Add(preview);

            Card showCard = UiKit.AddCard(page, "Anzeigen", new Rectangle(16, 226, 572, 110), null);
            register(showCard);
            gpuTemp = Check(showCard, "GPU-Temperatur", 16, 40);
            gpuLoad = Check(showCard, "GPU-Auslastung", 200, 40);
            cpu = Check(showCard, "CPU-Auslastung", 384, 40);
            ram = Check(showCard, "Arbeitsspeicher (RAM)", 16, 72);
            clock = Check(showCard, "Uhrzeit", 200, 72);
            ping = Check(showCard, "Ping (Internet)", 384, 72);

            Card layoutCard = UiKit.AddCard(page, "Position und Größe", new Rectangle(16, 348, 572, 182), null);
            register(layoutCard);
            corner = new Segmented(new string[] { "Oben links", "Oben rechts", "Unten links", "Unten rechts" });
            corner.Bounds = new Rectangle(14, 40, 544, 32);
            corner.SelectedChanged += delegate { S.MonitorCorner = corner.SelectedIndex; Changed(); };
            size = new Segmented(new string[] { "Klein", "Mittel", "Groß" });
            size.Bounds = new Rectangle(14, 82, 300, 32);
            size.SelectedChanged += delegate { S.MonitorSize = size.SelectedIndex; Changed(); };
            layoutCard.Controls.Add(corner);
            layoutCard.Controls.Add(size);
            opacity = UiKit.Row(layoutCard, new Rectangle(6, 124, 560, 46), "Deckkraft", 30, 100, 90, UiKit.Pct, delegate
            {
                if (loading) return;
                S.MonitorOpacity = (int)opacity.Value;
                Changed();
            });

            Card optionsCard = UiKit.AddCard(page, "Optionen", new Rectangle(16, 542, 572, 104), null);
            register(optionsCard);
            gameOnly = Check(optionsCard, "Nur im Spiel zeigen (Spiel wird auf der Crosshair-Seite gewählt)", 16, 40);
            optionsCard.Controls.Add(new Label { Text = "Werte von Windows und dem NVIDIA-Treiber. Ping = dein Internet (1.1.1.1), nicht der Spielserver.", ForeColor = Theme.Muted, BackColor = Theme.Card, Bounds = new Rectangle(16, 70, 540, 22) });

            LoadFromSettings();
        }

        /// <summary>
        /// All seven checkboxes share this handler, and ReadChecks copies every one of them, so any
        /// single click stores the full set.
        /// </summary>
        private CheckBox Check(Control card, string text, int x, int y)
        {
            CheckBox c = UiKit.Check(text, new Point(x, y), Theme.Card);
            c.CheckedChanged += delegate
            {
                if (!loading) { ReadChecks(); Changed(); }
            };
            card.Controls.Add(c);
            return c;
        }

        private void ReadChecks()
        {
            S.MonShowGpuTemp = gpuTemp.Checked;
            S.MonShowGpuLoad = gpuLoad.Checked;
            S.MonShowCpu = cpu.Checked;
            S.MonShowRam = ram.Checked;
            S.MonShowClock = clock.Checked;
            S.MonShowPing = ping.Checked;
            S.MonitorGameOnly = gameOnly.Checked;
        }

        public void LoadFromSettings()
        {
            loading = true;
            gpuTemp.Checked = S.MonShowGpuTemp;
            gpuLoad.Checked = S.MonShowGpuLoad;
            cpu.Checked = S.MonShowCpu;
            ram.Checked = S.MonShowRam;
            clock.Checked = S.MonShowClock;
            ping.Checked = S.MonShowPing;
            gameOnly.Checked = S.MonitorGameOnly;
            // Stored indices are clamped to the number of segments before use: a MonitorCorner of
            // 7 selects 3 ("Unten rechts"), and -1 selects 0.
            corner.SelectedIndex = Math.Max(0, Math.Min(3, S.MonitorCorner));
            size.SelectedIndex = Math.Max(0, Math.Min(2, S.MonitorSize));
            opacity.Value = S.MonitorOpacity;
            loading = false;
            // Runs after loading has been cleared and only sets the toggle's state from MonitorOn.
            RefreshToggle();
        }

        public void RefreshToggle()
        {
            Toggle.On = S.MonitorOn;
        }

        public void RefreshPreview()
        {
            if (Showing) preview.Invalidate();
        }

        private void Changed()
        {
            // This guard covers the paths that do not check loading themselves, such as the toggle
            // and the corner and size selectors.
            if (loading) return;
            preview.Invalidate();
            app.ApplyMonitor();
        }
    }
}

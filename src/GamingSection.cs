/*
 * Builds three cards on a page: a microphone mute hotkey, a ping warning and a heat warning. Each
 * toggle and slider writes its value to the shared app settings and saves at once.
 * LoadFromSettings runs last in the constructor and sets loading, so the slider callbacks, which
 * check that flag, do not write values back while they are being filled in. A one-second timer
 * refreshes the status labels only while Showing is true. RefreshState reads live values from Mic,
 * SystemStats and CpuTemp.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    // Mikro stumm per Hotkey und Ping-/Hitze-Warnung
    internal class GamingSection
    {
        private readonly IApp app;
        private readonly SystemStats stats;

        private readonly Toggle micToggle, pingToggle, heatToggle;
        private readonly SliderRow pingLimit, gpuLimit, cpuLimit;
        private readonly Label micState, pingState, heatState;
        private bool loading;
        public bool Showing;

        /// <summary>
        /// Read through app on every use, so all handlers see the current settings object.
        /// </summary>
        private Settings S { get { return app.Settings; } }
        /// <summary>
        /// The timer starts in the constructor and ticks every second, but a tick does nothing
        /// unless Showing is true.
        /// </summary>
        private readonly Timer refresh = new Timer { Interval = 1000 };

        public GamingSection(GlowPage page, IApp app, SystemStats stats, Action<Control> register)
        {
            this.app = app;
            this.stats = stats;

            // --- Mikrofon per Hotkey ---
            Card micCard = UiKit.AddCard(page, "Mikrofon stumm", new Rectangle(16, 84, 572, 132));
            register(micCard);
            micCard.Controls.Add(Title("Strg + Alt + M schaltet dein Mikro stumm / an"));

            micToggle = new Toggle { Location = new Point(486, 40) };
            micToggle.Toggled += (s, e) => { S.MicHotkeyOn = micToggle.On; S.Save(); QuickMenu.NotifyHotkeyChanged(); };
            micCard.Controls.Add(micToggle);
            micCard.Controls.Add(Desc("Funktioniert in jedem Spiel und Programm (Discord, TeamSpeak …). Oben erscheint kurz ein Hinweis.", 72));
            micState = State(100);
            micCard.Controls.Add(micState);

            Button micBtn = Theme.MakeButton("Jetzt umschalten", new Rectangle(424, 98, 134, 26));
            // RefreshState runs right after the switch so the mic label changes at once instead of
            // on the next tick.
            micBtn.Click += (s, e) => { ToggleMic(); RefreshState(); };
            micCard.Controls.Add(micBtn);

            // --- Ping-Warnung ---
            Card pingCard = UiKit.AddCard(page, "Ping-Warnung", new Rectangle(16, 228, 572, 170));
            register(pingCard);
            pingCard.Controls.Add(Title("Warnen, wenn das Internet hakt"));

            pingToggle = new Toggle { Location = new Point(486, 40) };
            pingToggle.Toggled += (s, e) => { S.PingWarnOn = pingToggle.On; S.Save(); RefreshState(); };
            pingCard.Controls.Add(pingToggle);

            // The stored limit is rounded to the nearest multiple of 5. A slider value of 83 gives
            // 83/5 = 16.6, which rounds to 17 and is stored as 85.
            pingLimit = UiKit.Row(pingCard, new Rectangle(6, 72, 560, 46), "Warnen ab", 30, 250, 80,
                v => ((int)v) + " ms",
                () => { if (loading) return; S.PingLimit = (int)(Math.Round(pingLimit.Value / 5) * 5); S.Save(); });

            pingCard.Controls.Add(Desc("Misst jede Sekunde den Ping zu 1.1.1.1. Hinweis bei hohem Ping oder Paketverlust – höchstens 1× pro Minute.", 120));
            pingState = State(144);
            pingCard.Controls.Add(pingState);

            // --- Hitze-Warnung ---
            Card heatCard = UiKit.AddCard(page, "Hitze-Warnung", new Rectangle(16, 410, 572, 228));
            register(heatCard);
            heatCard.Controls.Add(Title("Warnen, wenn der PC zu heiß wird"));

            heatToggle = new Toggle { Location = new Point(486, 40) };
            // Switching the warning on also starts CpuTemp so that a CPU value can appear.
            // Switching it off does not stop CpuTemp here.
            heatToggle.Toggled += (s, e) => { S.HeatWarnOn = heatToggle.On; S.Save(); if (S.HeatWarnOn) { CpuTemp.Wanted = true; CpuTemp.Start(); } RefreshState(); };
            heatCard.Controls.Add(heatToggle);

            // Unlike the ping limit, both temperature limits are stored truncated to whole
            // degrees.
            gpuLimit = UiKit.Row(heatCard, new Rectangle(6, 72, 560, 46), "Grafikkarte ab", 60, 100, 85,
                v => ((int)v) + " °C",
                () => { if (loading) return; S.GpuLimit = (int)gpuLimit.Value; S.Save(); });

            cpuLimit = UiKit.Row(heatCard, new Rectangle(6, 118, 560, 46), "Prozessor ab", 60, 105, 90,
                v => ((int)v) + " °C",
                () => { if (loading) return; S.CpuLimit = (int)cpuLimit.Value; S.Save(); });

            heatCard.Controls.Add(Desc("GPU-Wert kommt vom NVIDIA-Treiber, CPU-Wert vom Windows-Sensor (nicht jeder PC hat einen).", 166));
            heatState = State(196);
            heatCard.Controls.Add(heatState);

            Button testBtn = Theme.MakeButton("Test-Hinweis", new Rectangle(444, 194, 114, 26));
            // Shows a sample warning popup only and reads no temperature.
            testBtn.Click += (s, e) => Osd.Popup("🌡", L.T("So sieht eine Warnung aus"), Color.FromArgb(239, 68, 68));
            heatCard.Controls.Add(testBtn);

            refresh.Tick += (s, e) => { if (Showing) RefreshState(); };
            refresh.Start();
            // This runs last because it sets controls that must already exist.
            LoadFromSettings();
        }

        // ---- Mikrofon ----
        public static void ToggleMic()
        {
            // Mic.Toggle returns the new mute state, or null when there is no microphone. In that
            // case only a grey notice appears and no sound plays.
            bool? muted = Mic.Toggle();
            if (muted == null) { Osd.Popup("🎤", L.T("Kein Mikrofon gefunden"), Theme.Muted); return; }
            // Sfx.Toggle gets true when the mic is now on. The popup is red when muted and green
            // when on.
            Sfx.Toggle(!muted.Value);
            Osd.Popup(muted.Value ? "🔇" : "🎤", L.T(muted.Value ? "Mikro stumm" : "Mikro an"),
                muted.Value ? Color.FromArgb(239, 68, 68) : Color.FromArgb(46, 204, 113));
        }

        // ---- Helfer ----
        private static Label Title(string text)
        {
            // Each card places its headline at the same spot, left of its toggle at x 486.
            return new Label { Text = text, Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Theme.Text, BackColor = Theme.Card,
                Bounds = new Rectangle(14, 42, 440, 24), TextAlign = ContentAlignment.MiddleLeft };
        }

        private static Label Desc(string text, int y)
        {
            return new Label { Text = text, ForeColor = Theme.Muted, BackColor = Theme.Card,
                Font = new Font("Segoe UI", 8.5f), Bounds = new Rectangle(14, y, 544, 26) };
        }

        private static Label State(int y)
        {
            return new Label { ForeColor = Theme.Accent, BackColor = Theme.Card, Font = new Font("Segoe UI Semibold", 8.5f),
                Bounds = new Rectangle(14, y, 400, 22), TextAlign = ContentAlignment.MiddleLeft };
        }

        private void LoadFromSettings()
        {
            // Toggle handlers do not check this flag, so only the slider callbacks skip saving
            // while it is set.
            loading = true;
            micToggle.On = S.MicHotkeyOn;
            pingToggle.On = S.PingWarnOn;
            heatToggle.On = S.HeatWarnOn;
            pingLimit.Value = S.PingLimit;
            gpuLimit.Value = S.GpuLimit;
            cpuLimit.Value = S.CpuLimit;
            loading = false;
        }

        public void RefreshState()
        {
            // The mute state is queried anew on each call, and null means no microphone was found.
            bool? muted = Mic.IsMuted();
            micState.Text = L.T("Mikro") + ": " + (muted == null ? L.T("nicht gefunden") : muted.Value ? L.T("stumm") : L.T("an"));
            // A negative ping shows as a dash, and loss appears only when above zero. For example,
            // ping 34 with loss 5 shows "34 ms · 5 %".
            pingState.Text = !S.PingWarnOn ? L.T("Aus")
                : L.T("Jetzt") + ": " + (stats.Ping >= 0 ? stats.Ping + " ms" : "—") + (stats.Loss > 0 ? "  ·  " + stats.Loss + " % " + L.T("Verlust") : "");

            // CpuTemp is started on every refresh while the heat warning is on, not only when it
            // is toggled.
            if (S.HeatWarnOn) { CpuTemp.Wanted = true; CpuTemp.Start(); }
            // Negative temperatures mean no reading: the GPU part shows "unknown" and the CPU part
            // shows "no sensor".
            heatState.Text = !S.HeatWarnOn ? L.T("Aus")
                : "GPU " + (stats.GpuTemp >= 0 ? stats.GpuTemp + " °C" : L.T("unbekannt")) + "  ·  CPU " + (CpuTemp.Value >= 0 ? CpuTemp.Value + " °C" : L.T("kein Sensor"));
        }
    }
}

/*
 * Builds the night mode, Discord status and quick menu cards on a host page and hands each to the
 * register callback so the host can show or hide them. The controls write straight into the shared
 * Settings. Night-mode changes all pass through NightChanged, which saves, recomputes the night
 * strength for the current time and reapplies colours. A one-second timer refreshes the status
 * labels, but only while Showing is true. A loading flag keeps the slider and checkbox handlers
 * quiet while LoadFromSettings fills the controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>
    /// Extras: Nachtmodus, Discord-Status und Schnellmenü.
    /// </summary>
    internal class ExtrasSection
    {
        private readonly IApp app;

        private readonly Toggle nightToggle, discordToggle, quickToggle;
        private readonly CheckBox nightAuto;
        private readonly SliderRow strength, from, to;
        private readonly Label nightState, discordState;
        private bool loading;
        /// <summary>
        /// Set by the host; the refresh timer does nothing while this is false.
        /// </summary>
        public bool Showing;

        private Settings S { get { return app.Settings; } }
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and may touch the labels directly.
        /// </summary>
        private readonly Timer refresh = new Timer { Interval = 1000 };

        public ExtrasSection(GlowPage page, IApp app, Action<Control> register)
        {
            this.app = app;

            var night = UiKit.AddCard(page, "Nachtmodus  ·  Blaulicht-Filter", new Rectangle(16, 84, 572, 300), null);
            register(night);
            night.Controls.Add(new Label { Text = "Jetzt einschalten", Font = new Font("Segoe UI Semibold", 9.5f),
                ForeColor = Theme.Text, BackColor = Theme.Card, Bounds = new Rectangle(14, 42, 300, 24),
                TextAlign = ContentAlignment.MiddleLeft });
            nightToggle = new Toggle { Location = new Point(486, 40) };
            nightToggle.Toggled += delegate { S.NightOn = nightToggle.On; NightChanged(); };
            night.Controls.Add(nightToggle);

            nightState = new Label { ForeColor = Theme.Muted, BackColor = Theme.Card,
                Font = new Font("Segoe UI", 8.5f), Bounds = new Rectangle(14, 66, 460, 18) };
            night.Controls.Add(nightState);

            strength = UiKit.Row(night, new Rectangle(6, 92, 560, 46),
                "Stärke", 10, 100, 50, UiKit.Pct,
                delegate { if (loading) return; S.NightStrength = (int)strength.Value; NightChanged(); });

            nightAuto = UiKit.Check("Automatisch nach Uhrzeit", new Point(16, 150), Theme.Card);
            nightAuto.CheckedChanged += delegate { if (!loading) { S.NightAuto = nightAuto.Checked; NightChanged(); } };
            night.Controls.Add(nightAuto);

            // The time sliders count 15-minute steps, 0 to 95 covering a day; the default 84
            // stores 84 × 15 = 1260 in NightFrom, and "Bis" defaults to 28 × 15 = 420.
            from = UiKit.Row(night, new Rectangle(6, 180, 560, 46), "Ab", 0, 95, 84,
                delegate(double v) { return NightMode.Hm((int)v * 15); },
                delegate { if (loading) return; S.NightFrom = (int)from.Value * 15; NightChanged(); });
            to = UiKit.Row(night, new Rectangle(6, 228, 560, 46), "Bis", 0, 95, 28,
                delegate(double v) { return NightMode.Hm((int)v * 15); },
                delegate { if (loading) return; S.NightTo = (int)to.Value * 15; NightChanged(); });

            var discord = UiKit.AddCard(page, "Discord-Status", new Rectangle(16, 396, 572, 150), null);
            register(discord);
            discord.Controls.Add(new Label { Text = "In deinem Profil anzeigen",
                Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Theme.Text, BackColor = Theme.Card,
                Bounds = new Rectangle(14, 42, 300, 24), TextAlign = ContentAlignment.MiddleLeft });
            discordToggle = new Toggle { Location = new Point(486, 40) };
            // The Discord and quick-menu switches persist immediately and then start or stop the
            // dependent feature.
            discordToggle.Toggled += delegate
            {
                S.DiscordOn = discordToggle.On;
                S.Save();
                if (S.DiscordOn) DiscordPresence.Start(); else DiscordPresence.Stop();
            };
            discord.Controls.Add(discordToggle);
            discord.Controls.Add(new Label { Text = "Zeigt „Spielt Norneto“ mit einem Knopf zu deiner Download-Seite. Discord muss offen sein.",
                ForeColor = Theme.Muted, BackColor = Theme.Card, Font = new Font("Segoe UI", 8.5f),
                AutoSize = false, Bounds = new Rectangle(14, 72, 544, 34) });
            discordState = new Label { ForeColor = Theme.Accent, BackColor = Theme.Card,
                Font = new Font("Segoe UI Semibold", 8.5f), Bounds = new Rectangle(14, 112, 544, 20) };
            discord.Controls.Add(discordState);

            var quick = UiKit.AddCard(page, "Schnellmenü", new Rectangle(16, 558, 572, 112), null);
            register(quick);
            quick.Controls.Add(new Label { Text = "Alt + X öffnet das Schnellmenü",
                Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Theme.Text, BackColor = Theme.Card,
                Bounds = new Rectangle(14, 42, 300, 24), TextAlign = ContentAlignment.MiddleLeft });
            quickToggle = new Toggle { Location = new Point(486, 40) };
            quickToggle.Toggled += delegate { S.QuickMenuOn = quickToggle.On; S.Save(); QuickMenu.NotifyHotkeyChanged(); };
            quick.Controls.Add(quickToggle);
            quick.Controls.Add(new Label { Text = "Farben, Crosshair, Info-Anzeige, Game-Modus und Presets umschalten – ohne das Hauptfenster.",
                ForeColor = Theme.Muted, BackColor = Theme.Card, Font = new Font("Segoe UI", 8.5f),
                AutoSize = false, Bounds = new Rectangle(14, 72, 544, 34) });

            refresh.Tick += delegate { if (Showing) RefreshState(); };
            // Started once and left running; the Showing check limits the work to when the section
            // is visible.
            refresh.Start();
            LoadFromSettings();
        }

        private void LoadFromSettings()
        {
            loading = true;
            nightToggle.On = S.NightOn;
            // Clamped to the slider's 10–100 range so out-of-range saved values still load.
            strength.Value = Math.Max(10, Math.Min(100, S.NightStrength));
            nightAuto.Checked = S.NightAuto;
            // Integer division rounds the stored minutes down to a step, so 1267 becomes 84; the
            // result is clamped to 0–95.
            from.Value = Math.Max(0, Math.Min(95, S.NightFrom / 15));
            to.Value = Math.Max(0, Math.Min(95, S.NightTo / 15));
            discordToggle.On = S.DiscordOn;
            quickToggle.On = S.QuickMenuOn;
            loading = false;
            RefreshState();
        }

        public void RefreshState()
        {
            // When active, "(von Hand)" is shown if the manual switch is on, otherwise the
            // scheduled window; when inactive, automatic mode shows the waiting window and
            // anything else shows "Aus".
            bool active = NightMode.IsActive(S, DateTime.Now);
            nightState.Text = active
                ? "Gerade aktiv" + (S.NightOn ? " (von Hand)" : " (" + NightMode.Hm(S.NightFrom) + " – " + NightMode.Hm(S.NightTo) + ")")
                : (S.NightAuto ? "Wartet – aktiv von " + NightMode.Hm(S.NightFrom) + " bis " + NightMode.Hm(S.NightTo) : "Aus");
            // Shows the live presence status only once DiscordPresence reports it is configured.
            discordState.Text = "Status: " + (DiscordPresence.Configured
                ? DiscordPresence.Status : "Noch nicht eingerichtet (Discord-App-ID fehlt)");
        }

        /// <summary>
        /// Order: persist, compute the night strength for the current time into ScreenColor.Night,
        /// reapply colours so it takes effect, then update the labels.
        /// </summary>
        private void NightChanged()
        {
            S.Save();
            ScreenColor.Night = NightMode.Strength(S, DateTime.Now);
            app.ApplyColors();
            RefreshState();
        }
    }
}

/*
 * Builds the settings page with a section switcher over four control groups plus an audio tab that
 * LightPage supplies. The constructor lays out the general cards, wiring autostart to the
 * registry, sound options to Sfx and Settings, and account, export/import, reset and language
 * controls to the IApp host. It then files those cards into group 0, and the Extras, Gaming and
 * Autostart sections file theirs into groups 1 to 3 through register callbacks. ShowSection hides
 * every group but the chosen one and tells each section whether it is visible. Export/import
 * feedback shows briefly and is cleared by a timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Norneto
{
    internal class SettingsPage : GlowPage
    {
        private readonly IApp app;
        private readonly Label feedback;
        /// <summary>
        /// Clears the export/import feedback label 2.5 seconds after the last Notify.
        /// </summary>
        private readonly Timer feedbackTimer = new Timer { Interval = 2500 };
        /// <summary>
        /// One control list per switcher index 0 to 3, and ShowSection makes only the matching list
        /// visible. Index 4 (Audio) has no list, so all its content comes from LightPage.
        /// </summary>
        private readonly List<Control>[] groups =
        {
            new List<Control>(), new List<Control>(), new List<Control>(), new List<Control>()
        };
        private readonly Label accountName;
        private readonly Label accountLicense;

        public SettingsPage(IApp app, SystemStats stats)
        {
            this.app = app;
            UiKit.Header(this, "Einstellungen", "Allgemeine Optionen, Extras und Infos.");

            Card general = UiKit.AddCard(this, "Allgemein", new Rectangle(16, 84, 572, 136));
            CheckBox autostart = UiKit.Check("Mit Windows starten", new Point(16, 40), Theme.Card);
            // Set before the handler below is attached, so loading the page does not rewrite the
            // registry.
            autostart.Checked = IsAutostart();
            autostart.CheckedChanged += (s, e) => SetAutostart(autostart.Checked);
            general.Controls.Add(autostart);
            general.Controls.Add(MakeText("Startet versteckt unten rechts in der Taskleiste und lädt deine letzten Einstellungen.", new Rectangle(16, 64, 540, 20), Theme.Muted));

            // Sounds.
            Settings st = app.Settings;
            CheckBox sounds = UiKit.Check("Sounds", new Point(16, 98), Theme.Card);
            sounds.Checked = st.SoundOn;
            // Pack and volume get their stored values before their handlers are attached, so
            // building the page neither writes Settings back nor plays a sound.
            Segmented pack = new Segmented(Sfx.PackNames)
            {
                Bounds = new Rectangle(110, 94, 260, 28),
                SelectedIndex = st.SoundPack
            };
            Slider vol = new Slider { Bounds = new Rectangle(384, 96, 176, 24) };
            vol.Configure(0, 100, 50, 5);
            vol.SetValue(st.SoundVol, false);
            // Shared by all three sound handlers: the pack and volume controls follow the on/off
            // switch, and the current settings are pushed to Sfx after every change.
            Action sync = () =>
            {
                pack.Enabled = vol.Enabled = st.SoundOn;
                Sfx.Configure(st.SoundOn, st.SoundVol, st.SoundPack);
            };
            // A sound plays only when sounds are switched on, as feedback that they now work.
            sounds.CheckedChanged += (s, e) => { st.SoundOn = sounds.Checked; sync(); if (st.SoundOn) Sfx.Toggle(true); };
            pack.SelectedChanged += (s, e) => { st.SoundPack = pack.SelectedIndex; sync(); Sfx.Toggle(true); };
            vol.ValueChanged += (s, e) => { st.SoundVol = (int)vol.Value; sync(); Sfx.Click(); };
            general.Controls.Add(sounds);
            general.Controls.Add(pack);
            general.Controls.Add(vol);
            // Sets the initial enabled state without calling sync, so Sfx is not reconfigured
            // during construction.
            pack.Enabled = vol.Enabled = st.SoundOn;

            // Account card with logout.
            bool testing = app.CanTest;
            // The card is 46 px taller when role testing is available, leaving room for the role
            // selector row at y 110.
            Card account = UiKit.AddCard(this, "Konto", new Rectangle(16, 232, 572, testing ? 158 : 112));
            accountName = new Label
            {
                Font = new Font("Segoe UI Semibold", 11F),
                ForeColor = Theme.Text,
                BackColor = Theme.Card,
                AutoSize = true,
                Location = new Point(14, 36)
            };
            accountLicense = new Label
            {
                ForeColor = Theme.Accent,
                BackColor = Theme.Card,
                Bounds = new Rectangle(14, 64, 420, 20)
            };
            Button logout = Theme.MakeButton("Abmelden", new Rectangle(444, 58, 114, 30));
            logout.Click += (s, e) =>
            {
                if (MessageBox.Show(this, L.T("Wirklich abmelden? Danach musst du Name und Code neu eingeben."), "Norneto",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    app.Logout();
            };
            account.Controls.AddRange(new Control[] { accountName, accountLicense, logout });

            if (testing)
            {
                account.Controls.Add(MakeText("Als Rolle testen:", new Rectangle(14, 110, 130, 22), Theme.Muted));
                // The labels line up by index with the typ array below. Picking "1 Monat" (index
                // 3) passes "days:30" to TestRole, and the account labels are then reread from the
                // license store.
                testRoles = new Segmented(new[] { "Aus", "Light", "Lifetime", "1 Monat", "1 Tag" })
                {
                    Bounds = new Rectangle(150, 106, 408, 30),
                    SelectedIndex = 0
                };
                string[] typ = { "owner", "light", "lifetime", "days:30", "days:1" };
                testRoles.SelectedChanged += (s, e) => { app.TestRole(typ[testRoles.SelectedIndex]); RefreshAccount(); };
                account.Controls.Add(testRoles);
            }
            // Fills the name and license labels and, when testing, aligns the role selector with
            // the active license.
            RefreshAccount();

            // Import / export.
            int accountShift = testing ? 46 : 0;
            Card data = UiKit.AddCard(this, "Einstellungen sichern", new Rectangle(16, 356 + accountShift, 572, 86));
            Button export = Theme.MakeButton("Exportieren …", new Rectangle(14, 40, 150, 32));
            Button import = Theme.MakeButton("Importieren …", new Rectangle(172, 40, 150, 32));
            feedback = new Label
            {
                ForeColor = Theme.Accent,
                BackColor = Theme.Card,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(332, 40, 226, 32)
            };
            export.Click += (s, e) => Export();
            import.Click += (s, e) => Import();
            data.Controls.AddRange(new Control[] { export, import, feedback });

            // Info.
            Card info = UiKit.AddCard(this, "Gut zu wissen", new Rectangle(16, 454 + accountShift, 572, 92));
            info.Neon = false;
            info.Controls.Add(MakeText(
                "•  Norneto öffnet, liest oder verändert kein anderes Programm.\n" +
                "•  Spiele im Modus „Rahmenlos“ starten, sonst ist das Crosshair evtl. unsichtbar.", new Rectangle(16, 36, 544, 46), Theme.Text));

            Button reset = Theme.MakeButton("Farben und Crosshair zurücksetzen", new Rectangle(16, 558 + accountShift, 572, 40));
            reset.Click += (s, e) => app.ResetAll();
            Controls.Add(reset);

            Card language = UiKit.AddCard(this, "Sprache", new Rectangle(16, 610 + accountShift, 572, 86));
            Segmented lang = new Segmented(new[] { "Deutsch", "English" })
            {
                Bounds = new Rectangle(14, 40, 260, 32),
                SelectedIndex = L.En ? 1 : 0
            };
            lang.SelectedChanged += (s, e) => app.SetLanguage(lang.SelectedIndex == 1);
            language.Controls.Add(lang);

            // Stop comes first so the one-shot timer does not tick again every 2.5 s.
            feedbackTimer.Tick += (s, e) => { feedbackTimer.Stop(); feedback.Text = ""; };
            // Runs before the switcher and the section objects add controls, so group 0 holds only
            // the general-tab cards and the reset button. The switcher itself is in no group and
            // stays visible on every tab.
            foreach (Control c in Controls)
                if (c is Card || c is Button)
                    groups[0].Add(c);

            // Section switcher.
            section = new Segmented(new[] { "Allgemein", "Extras", "Gaming", "Autostart", "✦ Audio" })
            {
                Bounds = new Rectangle(176, 18, 412, 30),
                SelectedIndex = 0
            };
            section.SelectedChanged += (s, e) => ShowSection(section.SelectedIndex);
            Controls.Add(section);

            // Each section registers its cards through the callback into its group, which is how
            // ShowSection can hide them.
            Extras = new ExtrasSection(this, app, c => groups[1].Add(c));
            Gaming = new GamingSection(this, app, stats, c => groups[2].Add(c));
            Autostart = new AutostartSection(this, c => groups[3].Add(c));
            // Without a LightPage instance, the audio tab shows no content.
            if (LightPage.Instance != null) LightPage.Instance.Build(LightPage.TabAudio, this);
            // Hides groups 1 to 3 right after construction, since every control starts visible.
            ShowSection(0);
        }

        private readonly Segmented section;
        public readonly ExtrasSection Extras;
        public readonly GamingSection Gaming;
        public readonly AutostartSection Autostart;

        /// <summary>
        /// Sections are refreshed only when they become the visible one; the others just get their
        /// Showing flag cleared.
        /// </summary>
        private void ShowSection(int index)
        {
            for (int g = 0; g < groups.Length; g++)
                foreach (Control control in groups[g])
                    control.Visible = g == index;
            Extras.Showing = index == 1;
            if (index == 1) Extras.RefreshState();
            Gaming.Showing = index == 2;
            if (index == 2) Gaming.RefreshState();
            Autostart.Showing = index == 3;
            if (index == 3) Autostart.Fill();
            if (LightPage.Instance != null)
                LightPage.Instance.Show(LightPage.TabAudio, index == 4);
            Invalidate();
        }

        public void RefreshAccount()
        {
            License current = LicenseStore.Current;
            accountName.Text = current == null ? "Nicht angemeldet" : "Angemeldet als  " + current.Name;
            accountLicense.Text = current == null ? "" : "Lizenz: " + current.Describe() + "  ✓";
            if (testRoles != null)
            {
                // Maps the license back to a selector index. Owner or no license gives 0, "light"
                // gives 1, lifetime gives 2, and otherwise the time left decides. For example, 10
                // days left gives 3 ("1 Monat") and 1.5 days gives 4 ("1 Tag"). Expires.Value is
                // read only for licenses that are neither owner, light nor lifetime.
                int index = current == null ? 0 :
                    current.IsOwner ? 0 : current.Type == "light" ? 1 : current.IsLifetime ? 2 :
                    (current.Expires.Value - DateTime.UtcNow).TotalDays > 2 ? 3 : 4;
                testRoles.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Stays null when role testing is unavailable, which RefreshAccount checks for.
        /// </summary>
        private Segmented testRoles;

        private void Export()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Norneto-Einstellungen (*.norneto)|*.norneto", FileName = "MeineEinstellungen.norneto" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                app.Settings.Save(dialog.FileName, false);
                Notify("Exportiert!");
            }
        }

        private void Import()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Norneto-Einstellungen (*.norneto)|*.norneto|Alle Dateien|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                app.ImportSettings(dialog.FileName);
                // Reached only if ImportSettings returns without throwing.
                Notify("Importiert!");
            }
        }

        private void Notify(string text)
        {
            feedback.Text = text;
            // Restarting makes each notification stay the full 2.5 s, even when one follows
            // another.
            feedbackTimer.Stop();
            feedbackTimer.Start();
        }

        /// <summary>
        /// Labels get the card background because they are placed on cards.
        /// </summary>
        private static Label MakeText(string text, Rectangle bounds, Color color)
        {
            return new Label { Text = text, ForeColor = color, BackColor = Theme.Card, Bounds = bounds };
        }

        private static string AppName { get { return "Norneto"; } }

        private static string RunKey
        {
            get { return @"Software\Microsoft\Windows\CurrentVersion\Run"; }
        }

        private static bool IsAutostart()
        {
            // Only checks that a value named AppName exists; it does not compare the stored path
            // with the current executable.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(AppName) != null;
        }

        private static void SetAutostart(bool on)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on)
                    key.SetValue(AppName, "\"" + Application.ExecutablePath + "\" --tray");
                else
                    key.DeleteValue(AppName, false);
            }
        }
    }
}

/*
 * Main window of a tray-resident display and gaming tool. The constructor loads Settings, applies
 * the theme and background effect, builds nine pages with a matching sidebar of nav buttons, the
 * title bar and the tray menu. It then starts WinForms timers that poll stats, license state,
 * updates, night-mode strength, play time and the animated background. Pages, tray items and
 * global hotkeys change the shared settings object and then call the Apply methods, which push
 * values to screen colour, crosshair and monitor overlays and refresh the status labels. Clicking
 * the title-bar close button or a user close only hides the window; a real exit needs the exiting
 * flag set first, so that OnFormClosing stops the timers and restores display state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Norneto {
    /// <summary>
    /// The form is passed to every page constructor, so all pages can reach this single Settings
    /// instance through the Settings property.
    /// </summary>
    internal class MainForm : Form, IApp {
        /// <summary>
        /// Hotkey ids are arbitrary numbers handed to RegisterHotKey and returned in WM_HOTKEY's
        /// wParam. The preset range starts at 17936, so up to 16 presets fit before HotkeyQuick at
        /// 17952.
        /// </summary>
        private const int HotkeyColors = 17921;
        private const int HotkeyCrosshair = 17922;
        private const int HotkeyMonitor = 17923;
        private const int HotkeyPreset = 17936;
        private const int HotkeyQuick = 17952;    // Alt + X
        /// <summary>
        /// UpdateQuickHotkey registers this id as Ctrl+Alt+M, and only while MicHotkeyOn is set.
        /// </summary>
        private const int HotkeyMic = 17953;      // rechter Alt + M
        /// <summary>
        /// This id and the four after it are registered as Ctrl+Alt+A, H, F, Up and Down, and only
        /// when LightPage.Unlocked is true.
        /// </summary>
        private const int HotkeyAudio = 17954;    // rechter Alt + A
        private const int HotkeyHdr = 17955;      // rechter Alt + H
        private const int HotkeyFocus = 17956;
        private const int HotkeyVolUp = 17957;    // rechter Alt + Pfeil↑
        private const int HotkeyVolDown = 17958;  // rechter Alt + Pfeil↓
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// These are the modifier flags for RegisterHotKey. MOD_NOREPEAT keeps a held key
        /// combination from firing WM_HOTKEY again on auto-repeat.
        /// </summary>
        private const uint MOD_ALT = 0x0001u, MOD_CTRL = 0x0002u, MOD_SHIFT = 0x0004u, MOD_NOREPEAT = 0x4000u;

        public Settings Settings { get { return settings; } }
        /// <summary>
        /// Static flag that is read once at the end of the constructor to show the "updated"
        /// balloon.
        /// </summary>
        public static bool JustUpdated;
        private readonly Settings settings;
        private readonly bool startHidden;
        /// <summary>
        /// Debounce for settings.Save. Each Stop/Start pair restarts the 600 ms countdown, so a
        /// burst of changes ends in one save.
        /// </summary>
        private readonly System.Windows.Forms.Timer saveTimer = new System.Windows.Forms.Timer { Interval = 600 };
        /// <summary>
        /// Polls the foreground window four times a second so a game-only crosshair follows focus
        /// changes.
        /// </summary>
        private readonly System.Windows.Forms.Timer gameWatch = new System.Windows.Forms.Timer { Interval = 250 };
        private readonly CrosshairOverlay overlay = new CrosshairOverlay();
        private readonly StatsOverlay statsOverlay = new StatsOverlay();
        private readonly SystemStats stats = new SystemStats();
        private readonly System.Windows.Forms.Timer statsTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Every 30 s, checks whether the current license was revoked or expired.
        /// </summary>
        private readonly System.Windows.Forms.Timer licenseWatch = new System.Windows.Forms.Timer { Interval = 30000 };
        /// <summary>
        /// Runs the first update check after 20 s. The tick handler then raises the interval for
        /// later checks.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 20000 };
        private readonly System.Windows.Forms.Timer nightTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        private readonly System.Windows.Forms.Timer trackTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// Redraws the animated background at 33 ms, roughly 30 frames per second.
        /// </summary>
        private readonly System.Windows.Forms.Timer bgTimer = new System.Windows.Forms.Timer { Interval = 33 };
        /// <summary>
        /// Set before any Close() that should really end the app. While it is false, OnFormClosing
        /// turns a user close into hiding to the tray.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Makes sure the "still running" balloon appears only once per run, whether the window was
        /// hidden by the close button or by a user close.
        /// </summary>
        private bool trayHintShown;
        /// <summary>
        /// True only for an owner license. It gates TestRole and CanTest and is recomputed after
        /// Relogin.
        /// </summary>
        private bool ownerSession;
        private DisplayPage displayPage;
        private CrosshairPage crosshairPage;
        private BoostPage boostPage;
        private SettingsPage settingsPage;
        private BackgroundPage backgroundPage;
        private ResolutionPage resolutionPage;
        private DesktopPage desktopPage;
        private LightPage lightPage;
        /// <summary>
        /// Counts trackTimer ticks so PlayTime.Save runs on every 12th tick.
        /// </summary>
        private int trackTicks;
        /// <summary>
        /// Latches the break balloon so it shows once per session; it resets when session time
        /// drops below the threshold.
        /// </summary>
        private bool breakReminded;
        /// <summary>
        /// Index of the visible page. bgTimer uses it to know which page to repaint.
        /// </summary>
        private int shownIndex;
        /// <summary>
        /// pages and navs are parallel arrays: ShowPage uses one index for both, so their order and
        /// length must match.
        /// </summary>
        private Control[] pages;
        private NavButton[] navs;
        private Label colorStatus, crossStatus, boostStatus, badge;
        private NotifyIcon tray;
        private ToolStripMenuItem trayColors, trayCross;
        private SidePanel sidePanel;
        private TitleBarPanel titleBar;
        private ProfilePage profilePage;
        private ProfileHeader profileHeader;
        /// <summary>
        /// True while Windows runs a move/size loop. bgTimer skips repaints during that time.
        /// </summary>
        private bool moving;

        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        /// <summary>
        /// Used only in OnHandleCreated. Any exception from it is swallowed there.
        /// </summary>
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hWnd, int attr, ref int value, int size);

        public MainForm(bool startInTray) {
            startHidden = startInTray;
            // Loaded first because almost every step below reads settings.
            settings = Settings.Load();
            settings.Save();                          // schreibt ggf. fehlende neue Felder auf die Platte
            Sfx.Configure(settings.SoundOn, settings.SoundVol, settings.SoundPack);
            CrosshairRenderer.LoadImage();
            Application.AddMessageFilter(new ClickSoundFilter());
            // Theme must be loaded before any control is created, because the controls copy Theme
            // colours (Theme.Back, Theme.Card, Theme.Muted) when they are built.
            Theme.LoadFrom(settings);
            // Clamps the stored mode into the range of BackgroundFX.Names. For example, with 5
            // names a stored 7 becomes 4 and -2 becomes 0.
            BackgroundFX.Mode = Math.Max(0, Math.Min(BackgroundFX.Names.Length - 1, settings.BgMode));
            BackgroundFX.Speed = settings.BgSpeed;
            BackgroundFX.Dim = settings.BgDim;
            BackgroundFX.ImagePath = settings.BgImage;
            BackgroundFX.LoadImage();

            // The layout is written in 96-DPI pixels, and AutoScaleMode.Dpi scales it to the real
            // DPI.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Norneto";
            ClientSize = new Size(800, 790);
            // Borderless, so BuildTitleBar supplies dragging, minimize and close itself.
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9f);
            Icon = AppIcon.Create();
            // Reads LicenseStore.Current before the pages are built; if there is no license, this
            // is not an owner session.
            ownerSession = LicenseStore.Current != null && LicenseStore.Current.IsOwner;

            lightPage = new LightPage(this);
            displayPage = new DisplayPage(this, stats);
            crosshairPage = new CrosshairPage(this);
            boostPage = new BoostPage(this);
            settingsPage = new SettingsPage(this, stats);
            backgroundPage = new BackgroundPage(this);
            resolutionPage = new ResolutionPage(this);
            profilePage = new ProfilePage(this);
            desktopPage = new DesktopPage(this);
            // The order here must match the nav button list in BuildSidebar: the profile page sits
            // at index 5, like the hidden "Profil" nav.
            pages = new Control[] { displayPage, crosshairPage, boostPage, resolutionPage, desktopPage, profilePage, new DesignPage(this), backgroundPage, settingsPage };
            // Each page fills the area right of the 196-pixel sidebar and below the 30-pixel title
            // bar: 196 + 604 = 800 wide and 30 + 760 = 790 high, the client size.
            foreach (Control page in pages) { page.Bounds = new Rectangle(196, 30, 604, 760); Controls.Add(page); }

            BuildSidebar();
            BuildTitleBar();
            BuildTray();

            // One-shot: the timer stops itself and saves once until something restarts it.
            saveTimer.Tick += delegate { saveTimer.Stop(); settings.Save(); };
            // Passes rerender=false, so the overlay is only shown again when it is hidden, not
            // redrawn four times a second.
            gameWatch.Tick += delegate { if (settings.CrosshairOn && settings.CrosshairGameOnly) UpdateOverlay(false); };
            gameWatch.Start();
            statsTimer.Tick += delegate {
                // && binds tighter than ||. Ping runs if the warning is on, or if MonShowPing is
                // set and the monitor is on or previewed on the display page, or if the gaming
                // section of the visible settings page is showing.
                stats.PingEnabled = settings.PingWarnOn || settings.MonShowPing && (settings.MonitorOn || displayPage.Visible && displayPage.Monitor.Showing) || settingsPage != null && settingsPage.Gaming.Showing && settingsPage.Visible;
                // Sampling comes before ApplyMonitor, the preview, Alerts and TempLog, so all four
                // use the values from this tick.
                stats.Sample(); ApplyMonitor();
                displayPage.Monitor.RefreshPreview();
                Alerts.Tick(settings, stats);
                TempLog.Add(stats);
            };
            stats.StartPing();   // fortlaufende Ping-Messung für Monitor & Warnung
            stats.Sample();
            statsTimer.Start();
            licenseWatch.Tick += delegate {
                License lic = LicenseStore.Current;
                if (lic == null) return;
                bool revoked = lic.IsRevoked, expired = lic.IsExpired;
                if (!revoked && !expired) return;
                // Der Team-Zugang wurde entzogen oder ist abgelaufen:
                // Einmal Meldung, dann zurück zur Code-Eingabe.
                licenseWatch.Stop();
                // The timer was stopped just above because this modal box keeps dispatching
                // messages, and further 30 s ticks would otherwise open more boxes while it waits.
                MessageBox.Show(L.T(revoked
                    ? "Dein Norneto-Code wurde gesperrt. Bitte gib einen neuen Code ein."
                    : "Dein Norneto-Code ist abgelaufen. Bitte gib einen neuen Code ein."),
                    "Norneto", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Watching resumes only when a new code was entered. In the forced case,
                // cancelling closes the app and returns false.
                if (Relogin(true)) licenseWatch.Start();
            };
            licenseWatch.Start();
            updateTimer.Tick += delegate {
                // 3 × 60 × 60 × 1000 = 10,800,000 ms. The first tick is at 20 s, and every tick
                // after that is three hours apart.
                updateTimer.Interval = 3 * 60 * 60 * 1000;   // spätere Prüfungen: alle 3 h
                CheckForUpdates(false);
            };
            updateTimer.Start();   // erste Prüfung ~20 s nach dem Start
            bgTimer.Tick += delegate {
                // The checks skip drawing while the window is being dragged, when the mode is not
                // animated, when the index is out of range and when the page is hidden.
                if (moving) return;
                if (!BackgroundFX.Animated) return;
                if (shownIndex < 0 || shownIndex >= pages.Length) return;
                Control page = pages[shownIndex];
                if (page == null || !page.Visible) return;
                // The width passed is the page's right edge, so the effect covers the sidebar as
                // well (196 + 604 = 800 before scaling). The sidebar and title bar are invalidated
                // together with the page.
                BackgroundFX.Tick(page.Left + page.Width, page.Height);
                page.Invalidate();
                if (sidePanel != null) sidePanel.Invalidate(true);
                if (titleBar != null) titleBar.Invalidate(true);
            };
            bgTimer.Start();

            // The hardware init results go to the display page before night mode and ApplyColors
            // use them.
            displayPage.SetStatus(ScreenColor.Init(), NvVibrance.Init());
            // Nachtmodus nach dem Hardware-Check setzen.
            ScreenColor.Night = NightMode.Strength(settings, DateTime.Now);
            // Re-evaluated every 30 s. Colours are reapplied only when the strength moved by more
            // than 0.001, so an unchanged value does not rewrite the screen colours.
            nightTimer.Tick += delegate {
                double n = NightMode.Strength(settings, DateTime.Now);
                if (Math.Abs(n - ScreenColor.Night) > 0.001) { ScreenColor.Night = n; ApplyColors(); }
            };
            nightTimer.Start();

            TaskbarFx.FromSettings(settings);
            lightPage.StartServices();
            // The first callback handles a remote logout and the second a ban; only the ban also
            // removes the stored code in RemoteExit. A non-empty server message is added after a
            // blank line.
            Heartbeat.Start(delegate(string msg) {
                                RemoteExit(L.T("Du wurdest vom Norneto-Team abgemeldet.") + (msg.Length > 0 ? "\n\n" + msg : ""), false);
                            },
                            delegate(string msg) {
                                RemoteExit(L.T("Dein Norneto-Code wurde gesperrt.") + (msg.Length > 0 ? "\n\n" + msg : ""), true);
                            });
            if (settings.DiscordOn) DiscordPresence.Start();

            trackTimer.Tick += delegate {
                // GameMode and game profiles run on every tick, even when the play-time tracker is
                // off; a profile switch reloads the whole look.
                GameMode.Tick(settings, 5);
                if (GameProfiles.Tick(settings, settings.ProfilesOn && LightPage.Unlocked)) ReloadLook();
                if (!settings.TrackerOn) return;
                PlayTime.Tick(5);
                // 12 ticks × 5 s = about one save per minute; PlayTime.Tick only counts in memory
                // in between.
                if (++trackTicks % 12 == 0) PlayTime.Save();          // ca. jede Minute speichern
                if (displayPage.Visible && displayPage.Time.Showing) displayPage.Time.Refresh();
                // Example: with BreakRemindMin 45, the balloon appears once SessionSeconds reaches
                // 2700. A value of 0 turns reminders off and clears the latch.
                if (settings.BreakRemindMin > 0 && PlayTime.SessionSeconds >= settings.BreakRemindMin * 60) {
                    if (!breakReminded) {
                        breakReminded = true;
                        tray.ShowBalloonTip(5000, "Norneto",
                            L.T("Du spielst seit") + " " + PlayTime.Format(PlayTime.SessionSeconds) + " – " + L.T("Zeit für eine kurze Pause?"), ToolTipIcon.Info);
                    }
                } else breakReminded = false;
            };
            trackTimer.Start();
            displayPage.LoadFromSettings();
            crosshairPage.LoadFromSettings();
            ApplyColors();                  // GPU-Stufen, Gamma-Ramp und Nachtmodus anwenden
            ApplyCrosshair();
            RefreshStatus();
            ApplyRole();
            // ShowPage(0) opens the display page and sets shownIndex, which bgTimer needs.
            ShowPage(0);
            L.Apply(this);
            // Runs after every control above exists and after translation, so ShrinkUi scales the
            // whole tree in one pass.
            ShrinkUi(0.86f, 0.86f);
            Sfx.Armed = true;               // Klicksound erst ab jetzt – der Start bleibt stumm

            // Frische Benutzernamen werden serverseitig bestätigt (wenn der Server erreichbar
            // ist) – so darf niemand einen noch verfügbaren Namen besetzen.
            System.Windows.Forms.Timer claimTimer = new System.Windows.Forms.Timer { Interval = 4000 };
            // Runs once, 4 s after start. The timer stops and disposes itself in its first tick.
            claimTimer.Tick += delegate {
                claimTimer.Stop();
                claimTimer.Dispose();
                var _h = Handle;   // Handle auf dem UI-Thread vorab erzeugen
                // The callback is used when the username turned out to be taken; it brings the
                // window up so the dialog and profile editor have a visible owner.
                ProfileLogic.RefreshClaimAsync(this, delegate {
                    ShowWindow();
                    MessageBox.Show(this, L.T("Dein Benutzername ist inzwischen vergeben. Bitte wähle einen neuen."),
                        "Norneto", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    ProfileEditForm.Open(this);
                });
            };
            claimTimer.Start();

            // Shows the new version string from the Version field at the end of the class.
            if (JustUpdated)
                tray.ShowBalloonTip(4000, "Norneto", L.T("Norneto wurde aktualisiert auf") + " " + Version, ToolTipIcon.Info);
        }

        /// <summary>
        /// Only a manual check, from the tray menu, passes a status callback; automatic checks get
        /// null and show no status balloons.
        /// </summary>
        private void CheckForUpdates(bool manual) {
            Action<string> statusChanged = null;
            if (manual) statusChanged = delegate(string msg) {
                tray.ShowBalloonTip(3000, "Norneto", L.T(msg), ToolTipIcon.Info);
            };
            Updater.CheckAsync(this, InstallUpdate, statusChanged);
        }

        /// <summary>
        /// Called by Updater with the downloaded file. It ignores the file when the app is already
        /// exiting.
        /// </summary>
        private void InstallUpdate(UpdateManifest m, string file) {
            if (exiting) return;
            if (!Updater.Apply(file, !Visible)) {
                tray.ShowBalloonTip(4000, "Norneto", L.T("Update konnte nicht installiert werden. Starte Norneto neu oder lade die neue Version manuell."), ToolTipIcon.Warning);
                return;
            }
            // The exiting flag makes OnFormClosing run the full shutdown instead of hiding to the
            // tray.
            exiting = true;
            Close();
        }

        // Macht die ganze Oberfläche kompakter (Platz für Bildschirme mit niedriger Auflösung).
        // Das Formular und alle Steuerelemente samt Positionen schrumpfen zusammen; die Schrift
        // wird anschließend einheitlich nachgezogen, sodass alle Seiten konsistent bleiben.
        private void ShrinkUi(float layout, float font) {
            // Every control's font is recorded before any change, so each one gets its own
            // original size times the factor. A parent set first would otherwise pass its new font
            // to children that inherit it.
            var oldFonts = new List<KeyValuePair<Control, Font>>();
            CollectFonts(this, oldFonts);
            Scale(new SizeF(layout, layout));
            foreach (var e in oldFonts)
                e.Key.Font = new Font(e.Value.FontFamily, e.Value.Size * font, e.Value.Style);
            // With 0.86: 800 × 0.86 = 688 and 790 × 0.86 = 679.4 → 679. A 9 pt font becomes 7.74
            // pt.
            ClientSize = new Size((int)Math.Round(800 * layout), (int)Math.Round(790 * layout));
        }

        /// <summary>
        /// Walks depth-first, parent before children, and adds every control in the tree.
        /// </summary>
        private static void CollectFonts(Control c, List<KeyValuePair<Control, Font>> list) {
            list.Add(new KeyValuePair<Control, Font>(c, c.Font));
            foreach (Control child in c.Controls) CollectFonts(child, list);
        }

        /// <summary>
        /// Nav buttons sit at fixed y positions under the three section labels. A STATUS card with
        /// three labels sits at the bottom.
        /// </summary>
        private void BuildSidebar() {
            SidePanel sidebar = new SidePanel { Bounds = new Rectangle(0, 30, 196, 760) };
            sidePanel = sidebar;
            var lic = LicenseStore.Current;
            // This label only holds the badge text: the header reads it through its Badge
            // delegate, and TextChanged repaints the header.
            badge = new Label { Text = lic != null ? lic.Badge : "" };
            profileHeader = new ProfileHeader { Bounds = new Rectangle(8, 8, 180, 56) };
            profileHeader.Badge = () => badge.Text;
            // Looks up the profile page's index, so the header click works like the hidden
            // "Profil" nav button.
            profileHeader.OpenProfilePage = delegate { ShowPage(Array.IndexOf(pages, profilePage)); };
            badge.TextChanged += delegate { profileHeader.Invalidate(); };
            sidebar.Controls.Add(profileHeader);
            sidebar.Controls.Add(SectionLabel("GAMING", 70));
            sidebar.Controls.Add(SectionLabel("SYSTEM", 222));
            sidebar.Controls.Add(SectionLabel("NORNETO", 332));

            // This list must follow the pages array order. "Profil" is hidden and shares its
            // location with "Design"; it is reached through the header.
            var entries = new List<NavButton> {
                new NavButton("◐", "Display") { Location = new Point(12, 90) },
                new NavButton("✛", "Crosshair") { Location = new Point(12, 132) },
                new NavButton("⚡", "FPS Boost") { Location = new Point(12, 174) },
                new NavButton("⊞", "Auflösung") { Location = new Point(12, 242) },
                new NavButton("▣", "Desktop") { Location = new Point(12, 284) },
                new NavButton("☺", "Profil") { Location = new Point(12, 352), Visible = false },    // per Klick im Header erreichbar
                new NavButton("✦", "Design") { Location = new Point(12, 352) },
                new NavButton("★", "Hintergrund") { Location = new Point(12, 394) },
                new NavButton("⚙", "Einstellungen") { Location = new Point(12, 436) }
            };
            navs = entries.ToArray();
            // index is copied per iteration so each Click closure keeps its own value instead of
            // the shared loop variable.
            for (int i = 0; i < navs.Length; i++) {
                int index = i;
                navs[i].Click += delegate { ShowPage(index); };
                sidebar.Controls.Add(navs[i]);
            }

            // The three status labels inside the card are filled by UpdateStatus and
            // RefreshStatus.
            Card status = new Card { Bounds = new Rectangle(12, 644, 172, 104), Neon = false };
            status.Controls.Add(new Label {
                Text = "STATUS", Font = new Font("Segoe UI Semibold", 7.5f), ForeColor = Theme.Muted,
                BackColor = Theme.Card, AutoSize = true, Location = new Point(12, 10)
            });
            colorStatus = new Label { BackColor = Theme.Card, Bounds = new Rectangle(12, 30, 150, 20) };
            crossStatus = new Label { BackColor = Theme.Card, Bounds = new Rectangle(12, 52, 150, 20) };
            boostStatus = new Label { BackColor = Theme.Card, Bounds = new Rectangle(12, 74, 150, 20) };
            status.Controls.Add(colorStatus);
            status.Controls.Add(crossStatus);
            status.Controls.Add(boostStatus);
            sidebar.Controls.Add(status);
            Controls.Add(sidebar);
        }

        private static Label SectionLabel(string text, int y) {
            return new Label {
                Text = text, Font = new Font("Segoe UI Semibold", 7.5f), ForeColor = Theme.Muted,
                BackColor = Color.Transparent, AutoSize = true, Location = new Point(18, y)
            };
        }

        /// <summary>
        /// Shows exactly one page and selects its nav button. Some pages get a refresh only when
        /// they become visible, so their state is current.
        /// </summary>
        private void ShowPage(int index) {
            for (int i = 0; i < pages.Length; i++) {
                pages[i].Visible = i == index;
                navs[i].Selected = i == index;
            }
            shownIndex = index;
            if (pages[index] == boostPage) boostPage.RefreshState();
            if (pages[index] == profilePage) profilePage.RefreshAll();
            // The header acts as the profile page's selected marker because that page's nav button
            // is hidden.
            if (profileHeader != null) profileHeader.Selected = (pages[index] == profilePage);
            if (pages[index] == resolutionPage) resolutionPage.RefreshState();
            if (pages[index] == desktopPage) desktopPage.RefreshState();
            if (pages[index] == displayPage && displayPage.Time.Showing) displayPage.Time.Refresh();
            if (pages[index] == settingsPage && settingsPage.Extras.Showing) settingsPage.Extras.RefreshState();
        }

        /// <summary>
        /// When colours are on, GPU colour, vibrance and the gamma ramp are all applied from
        /// settings. When they are off, everything is reset except the night tint.
        /// </summary>
        public void ApplyColors() {
            if (settings.ColorsOn) {
                ScreenColor.Apply(settings);
                NvVibrance.Set(settings.Vibrance);
                GammaRamp.Apply(settings);   // zusätzliche Software-Stufen (schwarze Fläche, Selektiv-Blau)
            } else {
                GammaRamp.Reset();
                // Colours off with night mode active keeps only the night tint instead of a full
                // reset.
                if (ScreenColor.Night > 0) ScreenColor.ApplyNightOnly(); else ScreenColor.Reset();
                // 50 is the value this form uses for the untouched state; ShowOriginal and
                // shutdown use it too.
                NvVibrance.Set(50);
            }
            displayPage.RefreshToggle();
            UpdateStatus();
        }

        /// <summary>
        /// Stores "en" or "de" and refreshes the status texts.
        /// </summary>
        public void SetLanguage(bool english) {
            settings.Language = english ? "en" : "de";
            L.SetLanguage(english);                 // übersetzt die Texte der immer sichtbaren Seite
            Invalidate(true);
            UpdateStatus();
            RefreshStatus();
        }

        /// <summary>
        /// The stats overlay shows when the monitor is on, and in game-only mode only while
        /// GameWindowInFront is true. statsTimer calls this every second.
        /// </summary>
        public void ApplyMonitor() {
            bool active = settings.MonitorOn && (!settings.MonitorGameOnly || GameWindowInFront());
            if (active) statsOverlay.ShowStats(settings, stats);
            else if (statsOverlay.Visible) statsOverlay.Hide();
            displayPage.Monitor.RefreshToggle();
            saveTimer.Stop();                 // E/A aus der Einstellungsdatei halten
            saveTimer.Start();
        }

        /// <summary>
        /// The desktop itself counts as a match, so the overlay stays visible there.
        /// </summary>
        private bool GameWindowInFront() {
            string title = ForegroundWindow.Title(out bool isDesktop);
            return isDesktop || ForegroundWindow.Matches(title, settings.CrosshairGameTitle);
        }

        /// <summary>
        /// Passes rerender=true so a changed crosshair spec is drawn again even when the overlay is
        /// already visible.
        /// </summary>
        public void ApplyCrosshair() {
            UpdateOverlay(true);
            crosshairPage.RefreshToggle();
            UpdateStatus();
        }

        /// <summary>
        /// With rerender false, a visible overlay is left alone and only a hidden one is shown
        /// again.
        /// </summary>
        private void UpdateOverlay(bool rerender) {
            bool show = settings.CrosshairOn && GameAllowed();
            if (show) {
                if (rerender || !overlay.Visible) overlay.ShowSpec(settings.Crosshair, settings.CrosshairAnim);
            }
            else if (overlay.Visible) overlay.HideOverlay();
        }

        /// <summary>
        /// Same test as GameWindowInFront, but it returns true at once when the crosshair is not
        /// limited to games.
        /// </summary>
        private bool GameAllowed() {
            if (!settings.CrosshairGameOnly) return true;
            string title = ForegroundWindow.Title(out bool isDesktop);
            return isDesktop || ForegroundWindow.Matches(title, settings.CrosshairGameTitle);
        }

        // Designfarben live anwenden: alte→neue Farbpaare sammeln, Formular einmal
        // einfrieren und nur passende Oberflächen rekursiv umfärben (kein 800×790-Neuaufbau).
        public void ApplyDesign(Action change) {
            // Snapshots taken before and after the change show which theme slots changed colour.
            Color[] before = Theme.Snapshot();
            change();
            Color[] after = Theme.Snapshot();
            Theme.SaveTo(settings);
            Dictionary<int, Color> map = new Dictionary<int, Color>();
            // Colours are mapped by value, not by slot: any control whose colour equals an old
            // value gets the new one. If two slots shared an old value, the first slot that
            // changed decides.
            for (int i = 0; i < before.Length; i++)
                if (before[i].ToArgb() != after[i].ToArgb() && !map.ContainsKey(before[i].ToArgb()))
                    map[before[i].ToArgb()] = after[i];
            // Layout is suspended during the recursive recolour, and a single Invalidate(true)
            // repaints afterwards.
            SuspendLayout();
            Recolor(this, map);
            ResumeLayout();
            Invalidate(true);
            UpdateStatus();
            RefreshStatus();
        }

        /// <summary>
        /// Recurses over the whole tree even when the map is empty; only the lookups are skipped.
        /// </summary>
        private static void Recolor(Control c, Dictionary<int, Color> map) {
            if (map.Count > 0) {
                Color nc;
                if (map.TryGetValue(c.ForeColor.ToArgb(), out nc)) c.ForeColor = nc;
                // Only fully opaque backgrounds are mapped, so controls with Color.Transparent
                // (alpha 0) keep it.
                if (c.BackColor.A == 255 && map.TryGetValue(c.BackColor.ToArgb(), out nc)) c.BackColor = nc;
                Button b = c as Button;
                if (b != null) {
                    if (map.TryGetValue(b.FlatAppearance.BorderColor.ToArgb(), out nc)) b.FlatAppearance.BorderColor = nc;
                    if (map.TryGetValue(b.FlatAppearance.MouseOverBackColor.ToArgb(), out nc)) b.FlatAppearance.MouseOverBackColor = nc;
                    if (map.TryGetValue(b.FlatAppearance.MouseDownBackColor.ToArgb(), out nc)) b.FlatAppearance.MouseDownBackColor = nc;
                }
            }
            foreach (Control child in c.Controls) Recolor(child, map);
        }

        protected override CreateParams CreateParams {
            // 0x02000000 is WS_EX_COMPOSITED, which makes Windows paint the form and its children
            // double-buffered together.
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x02000000; return cp; }   // kein Flackern
        }

        private void ApplyRole() {
        }

        /// <summary>
        /// Lets other code ask whether role preview is allowed; true only in an owner session.
        /// </summary>
        public bool CanTest { get { return ownerSession; } }

        /// <summary>
        /// Lets an owner preview another license type. "owner" reloads the stored license; any
        /// other string builds a preview license.
        /// </summary>
        public void TestRole(string typ) {
            if (!ownerSession) return;
            LicenseStore.Current = typ == "owner" ? LicenseStore.LoadValid() : License.MakePreview(typ);
            badge.Text = LicenseStore.Current != null ? LicenseStore.Current.Badge : "";
            ApplyRole();
            settingsPage.RefreshAccount();
            UpdateStatus();
            // Hotkeys and LightPage services depend on LightPage.Unlocked, so both are updated
            // after the license changes.
            UpdateQuickHotkey();
            lightPage.RefreshState();
            if (LightPage.Unlocked) {
                lightPage.StartServices();
            } else {
                LightPage.StopServices();
            }
        }

        /// <summary>
        /// Voluntary logout: cancelling the dialog brings back the previous license.
        /// </summary>
        public void Logout() {
            Relogin(false);
        }

        // true, wenn ein neuer Code eingegeben wurde; false = Abbruch (nur wenn nicht erzwungen)
        private bool Relogin(bool forced) {
            // The old license and raw code are saved for restoring on cancel and for comparing
            // with the new code.
            License previous = LicenseStore.Current;
            string prevCode = LicenseStore.RawCode();
            Hide(); overlay.HideOverlay();
            using (OnboardingForm dlg = new OnboardingForm(true)) {
                // When forced, cancelling ends the app. Otherwise the previous license comes back
                // and the window is shown again.
                if (dlg.ShowDialog() != DialogResult.OK) {
                    if (forced) { exiting = true; Close(); return false; }
                    LicenseStore.Current = previous;
                    ShowWindow(); ApplyCrosshair(); return true;
                }
                LicenseStore.Current = dlg.Result;
            }
            string newCode = LicenseStore.RawCode();
            // The username moves on the name server only when the code really changed and a
            // profile exists.
            if (newCode != prevCode && ProfileStore.Current != null) {
                string user = ProfileStore.Current.Username;
                // Runs on the thread pool so the network calls do not block the UI. The username
                // is read before the callback is queued.
                ThreadPool.QueueUserWorkItem(delegate {
                    NameServer.Release(prevCode);
                    NameServer.Claim(newCode, user);
                });
            }
            profilePage.RefreshAll();
            // Recomputed because the new license may have a different role than the one read in
            // the constructor.
            ownerSession = LicenseStore.Current != null && LicenseStore.Current.IsOwner;
            badge.Text = LicenseStore.Current.Badge;
            settingsPage.RefreshAccount();
            ApplyRole();
            ShowPage(0);
            ShowWindow();
            ApplyCrosshair();
            return true;
        }

        /// <summary>
        /// Settings is a readonly field, so the import copies its values into the existing instance
        /// that pages already hold.
        /// </summary>
        public void ImportSettings(string path) {
            settings.CopyFrom(Settings.Load(path));
            ApplyDesign(delegate { Theme.LoadFrom(settings); });   // live statt Neuaufbau
            displayPage.LoadFromSettings();
            crosshairPage.LoadFromSettings();
            ApplyColors();
            ApplyCrosshair();
            settings.Save();
        }

        /// <summary>
        /// Reloads both pages from settings and reapplies colours and crosshair.
        /// </summary>
        public void ReloadLook() {
            displayPage.LoadFromSettings();
            crosshairPage.LoadFromSettings();
            ApplyColors();
            ApplyCrosshair();
        }

        // Zugang vom Server entzogen/abgelaufen: optional Code vergessen, Hinweis, beenden.
        private void RemoteExit(string text, bool ban) {
            // On a ban, the stored code is removed. Errors from the removal and from the message
            // box are swallowed so the close below always runs.
            if (ban) { try { LicenseStore.Remove(); } catch { } }
            try { MessageBox.Show(this, text, "Norneto", MessageBoxButtons.OK, ban ? MessageBoxIcon.Error : MessageBoxIcon.Information); } catch { }
            exiting = true;
            Close();
        }

        /// <summary>
        /// There is no explicit save here: ApplyColors and ApplyCrosshair reach UpdateStatus, which
        /// restarts the save debounce.
        /// </summary>
        public void ResetAll() {
            Presets.ApplyTo("Neutral", settings);
            settings.ColorsOn = true;
            settings.CrosshairOn = false;
            settings.Crosshair = new CrosshairSpec();
            displayPage.LoadFromSettings();
            crosshairPage.LoadFromSettings();
            ApplyColors();
            ApplyCrosshair();
        }

        /// <summary>
        /// Compare view: original=true removes GPU colour, vibrance and the gamma ramp. false
        /// reapplies them from settings. Nothing happens when colours are off.
        /// </summary>
        public void ShowOriginal(bool original) {
            if (!settings.ColorsOn) return;
            if (original) { ScreenColor.Reset(); NvVibrance.Set(50); GammaRamp.Reset(); }
            else { ScreenColor.Apply(settings); NvVibrance.Set(settings.Vibrance); GammaRamp.Apply(settings); }
        }

        /// <summary>
        /// Example text: "●  Boost: 3/10 aktiv", coloured with the accent colour when at least one
        /// boost is active.
        /// </summary>
        public void RefreshStatus() {
            int active = Boost.ActiveCount();
            boostStatus.Text = "●  Boost: " + active + "/" + Boost.All.Length + " aktiv";
            boostStatus.ForeColor = active > 0 ? Theme.Accent : Theme.Muted;
        }

        /// <summary>
        /// Updates the sidebar labels, presence details, tray menu texts and tooltip from the
        /// current flags, then restarts the save debounce.
        /// </summary>
        private void UpdateStatus() {
            SetStatus(colorStatus, "Farben", settings.ColorsOn);
            DiscordPresence.SetDetails("Farben " + (settings.ColorsOn ? "an" : "aus") + " · Crosshair " + (settings.CrosshairOn ? "an" : "aus"));
            SetStatus(crossStatus, "Crosshair", settings.CrosshairOn);
            // Replaces the plain "AN" label when the crosshair only shows in games.
            if (settings.CrosshairOn && settings.CrosshairGameOnly) crossStatus.Text = "●  Crosshair: im Spiel";
            trayColors.Text = L.T("Farben " + (settings.ColorsOn ? "ausschalten" : "einschalten"));
            trayCross.Text = L.T("Crosshair " + (settings.CrosshairOn ? "verstecken" : "zeigen"));
            tray.Text = L.T("Norneto – Farben " + (settings.ColorsOn ? "AN" : "AUS") + ", Crosshair " + (settings.CrosshairOn ? "AN" : "AUS"));
            saveTimer.Stop();
            saveTimer.Start();
        }

        private static void SetStatus(Label label, string name, bool on) {
            label.Text = "●  " + name + ": " + (on ? "AN" : "AUS");
            label.ForeColor = on ? Theme.Accent : Theme.Muted;
        }

        private void BuildTitleBar() {
            TitleBarPanel bar = new TitleBarPanel { Bounds = new Rectangle(0, 0, 800, 30) };
            titleBar = bar;
            // ReleaseCapture drops the capture the press just took. Then WM_NCLBUTTONDOWN (0xA1)
            // with HTCAPTION (2) lets Windows run its own window drag. The logo and title use the
            // same handler.
            bar.MouseDown += delegate(object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
            };
            LogoMark logo = new LogoMark { Bounds = new Rectangle(10, 6, 18, 18) };
            logo.MouseDown += delegate(object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
            };
            bar.Controls.Add(logo);
            Label title = new Label {
                Text = "Norneto", Font = new Font("Segoe UI Semibold", 9f), ForeColor = Theme.Muted,
                AutoSize = true, Location = new Point(32, 7), BackColor = Color.Transparent
            };
            title.MouseDown += delegate(object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
            };
            bar.Controls.Add(title);

            // The close button saves and hides instead of closing; only the tray's exit item ends
            // the app.
            Label closeBtn = TitleButton("✕", 754, Color.FromArgb(232, 60, 72));
            closeBtn.Click += delegate {
                settings.Save();
                Hide();
                if (!trayHintShown) {
                    trayHintShown = true;
                    tray.ShowBalloonTip(3000, L.T("Norneto läuft weiter"),
                        L.T("Zum Beenden: Rechtsklick auf das Symbol unten rechts → Beenden."), ToolTipIcon.Info);
                }
            };
            Label minBtn = TitleButton("—", 708, Theme.Button);
            minBtn.Click += delegate { WindowState = FormWindowState.Minimized; };
            bar.Controls.Add(closeBtn);
            bar.Controls.Add(minBtn);
            Controls.Add(bar);
            // Keeps the title bar above the other top-level controls.
            bar.BringToFront();
        }

        /// <summary>
        /// Hover colours are set on enter and reset on leave to transparent background and the
        /// Muted text colour.
        /// </summary>
        private Label TitleButton(string text, int x, Color hover) {
            Label b = new Label {
                Text = text, Font = new Font("Segoe UI", 10f), ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(x, 0, 46, 30),
                Cursor = Cursors.Hand, BackColor = Color.Transparent
            };
            b.MouseEnter += delegate { b.BackColor = hover; b.ForeColor = Color.White; };
            b.MouseLeave += delegate { b.BackColor = Color.Transparent; b.ForeColor = Theme.Muted; };
            return b;
        }

        private void BuildTray() {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(L.T("Öffnen"), null, delegate { ShowWindow(); });
            // These two items start with empty text; UpdateStatus fills in the on/off wording.
            trayColors = new ToolStripMenuItem("", null, delegate { settings.ColorsOn = !settings.ColorsOn; ApplyColors(); });
            trayCross = new ToolStripMenuItem("", null, delegate { settings.CrosshairOn = !settings.CrosshairOn; ApplyCrosshair(); });
            menu.Items.Add(trayColors);
            menu.Items.Add(trayCross);
            menu.Items.Add(L.T("Nach Updates suchen"), null, delegate { CheckForUpdates(true); });
            menu.Items.Add(new ToolStripSeparator());
            // Sets exiting first, so OnFormClosing does not cancel this close.
            menu.Items.Add(L.T("Beenden"), null, delegate { exiting = true; Close(); });
            tray = new NotifyIcon { Icon = Icon, Text = "Norneto", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += delegate { ShowWindow(); };
        }

        /// <summary>
        /// Show alone would leave a minimized window minimized, so the state is reset to Normal and
        /// the window activated.
        /// </summary>
        private void ShowWindow() {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        // Beim Start im Tray wird das Handle unsichtbar erzeugt, damit das Fenster
        // nicht kurz aufblitzt; gezeigt wird es erst später (z. B. per Tray-Icon).
        protected override void SetVisibleCore(bool value) {
            // Only the first call before the handle exists is forced to false. Later calls, such
            // as Show from the tray, pass through unchanged.
            if (startHidden && !IsHandleCreated) {
                CreateHandle();
                // Mono's message loop runs no timer before the main form's first show, so there it
                // is shown and hidden again within this call, before anything is painted.
                if (Type.GetType("Mono.Runtime") != null) base.SetVisibleCore(true);
                value = false;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Repaints all child controls once after the first real show.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            foreach (Control c in Controls) c.Invalidate(true);
            Refresh();
        }

        /// <summary>
        /// Saves on every close attempt, including the ones that only hide to the tray.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            settings.Save();
            // Only CloseReason.UserClosing without the exiting flag is turned into a hide; other
            // close reasons continue to the shutdown below.
            if (!exiting && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                Hide();
                if (!trayHintShown) {
                    trayHintShown = true;
                    tray.ShowBalloonTip(3000, L.T("Norneto läuft weiter"),
                        L.T("Zum Beenden: Rechtsklick auf das Symbol unten rechts → Beenden."), ToolTipIcon.Info);
                }
                return;
            }
            // Shutdown: timers stop first so no tick reapplies state, then features are undone,
            // and display colour and vibrance are restored before the overlays and tray icon go
            // away.
            saveTimer.Stop();
            updateTimer.Stop();
            licenseWatch.Stop();
            bgTimer.Stop();
            nightTimer.Stop();
            trackTimer.Stop();
            PlayTime.Save();
            GameMode.Deactivate();
            TaskbarFx.Stop();
            GameProfiles.Restore(settings);
            LightPage.StopServices();
            GammaRamp.Reset();
            // The resolution is restored only when a previous width was recorded. The fields are
            // then zeroed, so a later exit does not restore again.
            if (settings.ResRestoreOnExit && settings.ResPrevW > 0) {
                RefreshRate.SetMode(settings.ResPrevW, settings.ResPrevH, settings.ResPrevHz, -1);
                settings.ResPrevW = settings.ResPrevH = settings.ResPrevHz = 0;
            }
            // Saved again because the resolution fields above may have changed.
            settings.Save();
            ScreenColor.Shutdown();
            NvVibrance.Set(50);
            overlay.Close();
            statsTimer.Stop();
            statsOverlay.Close();
            tray.Visible = false;
            tray.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Hotkeys need a window handle, so they are registered here. RegisterHotKey results are
        /// ignored: a combination held by another program just stays inactive.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            int dark = 1;
            // Attribute 20 with value 1 asks DWM for a dark window frame. Failure is ignored.
            try { DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
            RegisterHotKey(Handle, HotkeyColors, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, (uint)Keys.F10);
            RegisterHotKey(Handle, HotkeyCrosshair, MOD_CTRL | MOD_ALT | MOD_SHIFT | MOD_NOREPEAT, (uint)Keys.F11);
            RegisterHotKey(Handle, HotkeyMonitor, MOD_CTRL | MOD_ALT | MOD_SHIFT | MOD_NOREPEAT, (uint)Keys.F12);
            // Preset i gets Ctrl+Alt+F1+i with id HotkeyPreset+i; WndProc maps it back by the same
            // offset.
            for (int i = 0; i < Presets.Names.Length; i++)
                RegisterHotKey(Handle, HotkeyPreset + i, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, (uint)(Keys.F1 + i));
            UpdateQuickHotkey();
            // Subscribed to a static event, which OnHandleDestroyed removes again.
            QuickMenu.HotkeyChanged += UpdateQuickHotkey;
        }

        // Schnellmenü-Kurztaste neu registrieren: kann mit Dritt-Software (ein Programm
        // beansprucht dieselbe Kurztaste) kollidieren – dann läuft das Menü eben ohne Hotkey.
        private void UpdateQuickHotkey() {
            // Does nothing before the handle exists; OnHandleCreated calls it again once the
            // handle is there.
            if (!IsHandleCreated) return;
            // Each id is unregistered before it is registered again, so turning an option off
            // removes the hotkey and re-registering the same id cannot clash.
            UnregisterHotKey(Handle, HotkeyQuick);
            if (settings.QuickMenuOn)
                RegisterHotKey(Handle, HotkeyQuick, MOD_ALT | MOD_NOREPEAT, (uint)Keys.X);
            UnregisterHotKey(Handle, HotkeyMic);
            if (settings.MicHotkeyOn)
                RegisterHotKey(Handle, HotkeyMic, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, (uint)Keys.M);
            // Die anderen Kurztasten gelten nur für freigeschaltetes Norneto.
            UnregisterHotKey(Handle, HotkeyAudio);
            UnregisterHotKey(Handle, HotkeyHdr);
            UnregisterHotKey(Handle, HotkeyFocus);
            UnregisterHotKey(Handle, HotkeyVolUp);
            UnregisterHotKey(Handle, HotkeyVolDown);
            // All five unlocked-only hotkeys were unregistered above, so a locked state leaves
            // none of them active.
            if (!LightPage.Unlocked) return;
            if (settings.AudioHotkeyOn)
                RegisterHotKey(Handle, HotkeyAudio, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, (uint)Keys.A);
            if (settings.HdrHotkeyOn)
                RegisterHotKey(Handle, HotkeyHdr, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, (uint)Keys.H);
            if (settings.FocusHotkeyOn)
                RegisterHotKey(Handle, HotkeyFocus, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, (uint)Keys.F);
            if (settings.VolHotkeyOn) {
                // The volume keys have no MOD_NOREPEAT, so holding the keys repeats the volume
                // step.
                RegisterHotKey(Handle, HotkeyVolUp, MOD_CTRL | MOD_ALT, (uint)Keys.Up);
                RegisterHotKey(Handle, HotkeyVolDown, MOD_CTRL | MOD_ALT, (uint)Keys.Down);
            }
        }

        /// <summary>
        /// Unregisters every id, including ones never registered. The static event is left so it no
        /// longer holds this form.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) {
            UnregisterHotKey(Handle, HotkeyColors);
            UnregisterHotKey(Handle, HotkeyCrosshair);
            UnregisterHotKey(Handle, HotkeyMonitor);
            for (int i = 0; i < Presets.Names.Length; i++) UnregisterHotKey(Handle, HotkeyPreset + i);
            UnregisterHotKey(Handle, HotkeyQuick);
            UnregisterHotKey(Handle, HotkeyMic);
            UnregisterHotKey(Handle, HotkeyAudio);
            UnregisterHotKey(Handle, HotkeyHdr);
            UnregisterHotKey(Handle, HotkeyFocus);
            UnregisterHotKey(Handle, HotkeyVolUp);
            UnregisterHotKey(Handle, HotkeyVolDown);
            QuickMenu.HotkeyChanged -= UpdateQuickHotkey;
            base.OnHandleDestroyed(e);
        }

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        protected override void WndProc(ref Message m) {
            // moving pauses bgTimer during a drag, and leaving the drag repaints everything once.
            if (m.Msg == 0x0231) moving = true;   // WM_ENTERSIZEMOVE
            if (m.Msg == 0x0232) { moving = false; Invalidate(true); }   // WM_EXITSIZEMOVE
            if (m.Msg == WM_HOTKEY) {
                // For WM_HOTKEY, wParam carries the id given to RegisterHotKey.
                int id = m.WParam.ToInt32();
                if (id == HotkeyColors) { settings.ColorsOn = !settings.ColorsOn; ApplyColors(); }
                if (id == HotkeyCrosshair) { settings.CrosshairOn = !settings.CrosshairOn; ApplyCrosshair(); }
                if (id == HotkeyMonitor) { settings.MonitorOn = !settings.MonitorOn; ApplyMonitor(); }
                // Each handler checks its setting flag again, so a hotkey that is still registered
                // does nothing once its option is turned off.
                if (id == HotkeyQuick && settings.QuickMenuOn) QuickMenu.Toggle(this,
                    delegate(string name) { displayPage.ApplyPreset(name); });
                if (id == HotkeyMic && settings.MicHotkeyOn) GamingSection.ToggleMic();
                // Alle folgenden Tasten gelten nur für freigeschaltetes Norneto.
                if (id == HotkeyAudio && settings.AudioHotkeyOn && lightPage != null) lightPage.ToggleAudio(true);
                if (id == HotkeyHdr && settings.HdrHotkeyOn && lightPage != null) lightPage.ToggleHdr(true);
                if (id == HotkeyFocus && settings.FocusHotkeyOn && lightPage != null) lightPage.ToggleFocus();
                if (id == HotkeyVolUp && settings.VolHotkeyOn && lightPage != null) lightPage.ChangeVolume(+1, true);
                if (id == HotkeyVolDown && settings.VolHotkeyOn && lightPage != null) lightPage.ChangeVolume(-1, true);
                // Example: id 17938 gives 17938 − 17936 = 2, so Presets.Names[2] is applied.
                if (id >= HotkeyPreset && id < HotkeyPreset + Presets.Names.Length)
                    displayPage.ApplyPreset(Presets.Names[id - HotkeyPreset]);
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Shown in the balloon after an update.
        /// </summary>
        private static readonly string Version = "v5.29";
    }
}

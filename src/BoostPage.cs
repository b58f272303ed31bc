/*
 * Builds the FPS boost page: a tab strip that switches between control groups. One tab holds the
 * tweak toggles, with a self-drawn scroll thumb, plus system information and a cleanup card;
 * another holds the game-mode settings. The constructor and BuildGameMode record which controls
 * belong to which tab by index ranges in this.Controls, and ShowTab flips their visibility. Toggle
 * handlers call Apply or Revert and then re-read the real state into the toggle, so the switch
 * follows what the system reports rather than the click. Slow work runs on the thread pool and
 * returns through BeginInvoke. Done posts short messages that feedbackTimer clears.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>FPS-Boost-Seite: Optimierungen, Game-Modus, Systeminfos und Aufräumen.</summary>
    internal class BoostPage : GlowPage
    {
        private readonly IApp app;
        /// <summary>
        /// Parallel to Boost.All by index; SetTweak and RefreshState find a tweak's toggle through
        /// that shared index.
        /// </summary>
        private readonly Toggle[] toggles = new Toggle[Boost.All.Length];
        private readonly Panel grid;
        private readonly Label feedback;
        /// <summary>
        /// Clears the feedback label 2.5 seconds after the most recent Done call.
        /// </summary>
        private readonly Timer feedbackTimer = new Timer { Interval = 2500 };
        private readonly Label system;
        private readonly Label hzLabel;
        private readonly Button hzButton;
        private readonly Label tempLabel;
        private readonly Button cleanButton;
        /// <summary>
        /// Highest rate from the last RefreshHz; the hzButton handler switches to this value, so it
        /// is only as fresh as that last read.
        /// </summary>
        private int maxHz;
        /// <summary>
        /// Byte count from the last MeasureTemp, quoted in the CleanTemp confirmation dialog.
        /// </summary>
        private long tempBytes;
        private Toggle proToggle;
        private Panel scrollClip, scrollThumb;

        public BoostPage(IApp app)
        {
            this.app = app;
            UiKit.Header(this, "FPS Boost", "Nur Windows – dein Spiel wird nie angefasst.");
            // Every control added to the page from this index up to the grouping loop goes into
            // tweakGroup; the header controls before it stay visible on every tab.
            int firstTweakControl = this.Controls.Count;

            // Scrollbarer Bereich mit eigenem Streifen als Scrollbalken
            var tweakBounds = new Rectangle(16, 84, 572, 444);
            var card = UiKit.AddCard(this, "Optimierungen", tweakBounds, null);
            // Fixed viewport for the tweak rows; its height of 352 is the visible area that
            // UpdateScrollbar and the drag handler measure against.
            scrollClip = new Panel
            {
                BackColor = Theme.Card,
                Bounds = new Rectangle(12, 38, tweakBounds.Width - 24, 352)
            };
            card.Controls.Add(scrollClip);
            // The grid is 20 pixels wider than the clip (568 vs 548), so its right edge, where its
            // own vertical scrollbar is drawn, lies outside the visible area and scrollThumb
            // stands in for it.
            grid = new Panel { BackColor = Theme.Card, Bounds = new Rectangle(0, 0, tweakBounds.Width - 4, 352), AutoScroll = true };
            scrollClip.Controls.Add(grid);
            // Starts hidden; UpdateScrollbar sizes it and shows it only once the content is taller
            // than the viewport.
            scrollThumb = new Panel { BackColor = Theme.Accent, Bounds = new Rectangle(tweakBounds.Width - 32, 0, 6, 50), Visible = false, Cursor = Cursors.Hand };
            scrollClip.Controls.Add(scrollThumb);
            scrollThumb.BringToFront();

            grid.Scroll += delegate { UpdateScrollbar(); };
            grid.MouseWheel += delegate { UpdateScrollbar(); };
            // Drag state shared by the three thumb handlers; the scroll offset is stored as a
            // positive number because DisplayRectangle.Y is negative when scrolled.
            bool dragging = false; int dragStartY = 0, dragStartScroll = 0;
            scrollThumb.MouseDown += delegate { dragging = true; dragStartY = Cursor.Position.Y; dragStartScroll = -grid.DisplayRectangle.Y; };
            scrollThumb.MouseUp += delegate { dragging = false; };
            scrollThumb.MouseMove += delegate
            {
                if (!dragging) return;
                // max is the scrollable range and travel the distance the thumb can move inside
                // the clip.
                int max = grid.DisplayRectangle.Height - scrollClip.Height, travel = scrollClip.Height - scrollThumb.Height;
                if (max <= 0) return;
                // Mouse movement is scaled by max/travel: with content 800 and clip 352, max is
                // 448, the thumb is 154 high, travel is 198, so dragging 99 px scrolls 99*448/198
                // = 224 px.
                int newScroll = dragStartScroll + (travel <= 0 ? 0 : (Cursor.Position.Y - dragStartY) * max / travel);
                // Clamps the result so dragging past either end stops at the top or bottom.
                newScroll = Math.Max(0, Math.Min(max, newScroll));
                // AutoScrollPosition is set with positive coordinates even though reading it or
                // DisplayRectangle gives negative ones.
                grid.AutoScrollPosition = new Point(0, newScroll);
                UpdateScrollbar();
            };

            // Pro-Boost (Admin) – Zeile oberhalb der Regeln
            int ty = 0;
            // The pro row takes the first 56 px slot (52 px panel plus 4 px gap), the same layout
            // the tweak rows use below it.
            var proPanel = new Panel { BackColor = Theme.Card, Bounds = new Rectangle(2, ty, 520, 52) };
            proPanel.Controls.Add(new Label
            {
                Text = "⚡ Pro-Boost (Admin)", Font = new Font("Segoe UI Semibold", 9.5f),
                ForeColor = Theme.Accent, AutoSize = false, Bounds = new Rectangle(2, 4, 420, 20)
            });
            proPanel.Controls.Add(new Label
            {
                Text = "GPU-, Netzwerk- & Prioritäts-Tweaks. Fragt einmal nach.",
                Font = new Font("Segoe UI", 8.5f), ForeColor = Theme.Muted,
                AutoEllipsis = true, Bounds = new Rectangle(2, 24, 420, 22), UseMnemonic = false
            });
            proToggle = new Toggle { Bounds = new Rectangle(452, 13, 62, 26) };
            proToggle.Toggled += delegate
            {
                // The toggle's new state picks apply or revert; the result only decides which
                // message appears.
                bool done = proToggle.On ? ProBoost.ApplyElevated() : ProBoost.RevertElevated();
                // Re-reads the real state, so a declined or failed call puts the switch back where
                // the system actually is.
                proToggle.On = Boost.Safe(ProBoost.IsActive);
                // When the call returned false, "Abgebrochen" is shown whatever the resulting
                // state.
                Done(done ? (proToggle.On ? "Pro-Boost an ⚡" : "Pro-Boost aus") : "Abgebrochen");
            };
            proPanel.Controls.Add(proToggle);
            proPanel.Controls.Add(new Label { BackColor = Theme.Border, Bounds = new Rectangle(2, 51, 516, 1) });
            grid.Controls.Add(proPanel);
            ty += 56;
            // Row y is 56 + i*56 after the pro row; the third tweak (i = 2) sits at 168.
            for (int i = 0; i < Boost.All.Length; i++)
            {
                // tweak and toggle are declared inside the loop, so each handler captures its own
                // row rather than the last one.
                Tweak tweak = Boost.All[i];
                var panel = new Panel
                {
                    BackColor = Theme.Card,
                    Bounds = new Rectangle(2, ty, 520, 52)
                };
                panel.Controls.Add(new Label
                {
                    Text = tweak.Title,
                    Font = new Font("Segoe UI Semibold", 9.5f),
                    ForeColor = Theme.Text,
                    AutoEllipsis = true,
                    Bounds = new Rectangle(2, 4, 420, 20)
                });
                panel.Controls.Add(new Label
                {
                    Text = tweak.Description,
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Theme.Muted,
                    AutoEllipsis = true,
                    Bounds = new Rectangle(2, 24, 420, 22)
                });

                var toggle = new Toggle { Bounds = new Rectangle(452, 13, 62, 26) };
                toggle.Toggled += delegate { SetTweak(tweak, toggle.On, true); };
                toggles[i] = toggle;
                panel.Controls.Add(toggle);
                grid.Controls.Add(panel);
                // The separator line is added to every row except the last.
                if (i < Boost.All.Length - 1)
                    panel.Controls.Add(new Label { BackColor = Theme.Border, Bounds = new Rectangle(2, 51, 516, 1) });
                ty += 56;
            }

            // Sammel-Buttons sitzen unter dem scrollbaren Bereich der Optimierungs-Kachel
            var all = UiKit.AccentButton("Alle anwenden", new Rectangle(14, 398, 170, 34));
            // notify is false so that each tweak does not overwrite the feedback. One summary
            // message is shown at the end, unless a tweak failed and left its error there.
            all.Click += delegate { feedback.Text = ""; foreach (Tweak t in Boost.All) SetTweak(t, true, false); if (feedback.Text.Length == 0) Done("Alles aktiv!"); };
            // Mirrors the apply-all handler, reverting every tweak with a single summary message.
            var off = Theme.MakeButton("Alles rückgängig", new Rectangle(192, 398, 170, 34));
            off.Click += delegate { feedback.Text = ""; foreach (Tweak t in Boost.All) SetTweak(t, false, false); if (feedback.Text.Length == 0) Done("Original wiederhergestellt"); };
            // Assigned after the button handlers that use it; that is fine because those handlers
            // only run after construction.
            feedback = new Label
            {
                ForeColor = Theme.Accent, BackColor = Theme.Card,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(372, 398, 188, 34)
            };
            card.Controls.AddRange(new Control[] { all, off, feedback });

            // === Kachel "Dein System": Grafikkarte, Refresh-Rate, Strom ===
            var systemCard = UiKit.AddCard(this, "Dein System", new Rectangle(16, 540, 572, 112), null);

            system = new Label
            {
                ForeColor = Theme.Text, BackColor = Theme.Card,
                Bounds = new Rectangle(14, 36, 544, 36)
            };
            hzLabel = new Label
            {
                Font = new Font("Segoe UI Semibold", 9.5f), BackColor = Theme.Card,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(14, 74, 384, 30)
            };
            // Its caption is filled in by RefreshHz once the maximum rate is known.
            hzButton = UiKit.AccentButton("", new Rectangle(404, 73, 154, 30));
            hzButton.Click += delegate
            {
                // Switches to maxHz from the last read, then RefreshHz re-reads so the label and
                // button reflect what actually took effect.
                Done(RefreshRate.Set(maxHz) ? "Jetzt " + maxHz + " Hz!" : "Hat nicht geklappt");
                RefreshHz();
            };
            systemCard.Controls.AddRange(new Control[] { system, hzLabel, hzButton });

            // === Kachel "Aufräumen": Temp-Dateien + RAM ===
            var cleanCard = UiKit.AddCard(this, "Aufräumen", new Rectangle(16, 664, 572, 80), null);

            tempLabel = new Label
            {
                ForeColor = Theme.Muted, BackColor = Theme.Card,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(14, 36, 210, 32),
                Text = "Alte Temp-Dateien werden gezählt …"
            };
            var ramButton = Theme.MakeButton("RAM freigeben", new Rectangle(232, 36, 154, 32));
            ramButton.Click += delegate
            {
                // Disabled while the trim runs so clicks cannot start overlapping trims.
                ramButton.Enabled = false;
                tempLabel.Text = "Gebe RAM frei …";
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Runs on a pool thread; the count of processes is carried back to the UI
                    // thread in the closure.
                    int n = MemoryCleaner.TrimAll();
                    // BeginInvoke needs a window handle, so the UI update is skipped if the page
                    // has none.
                    if (IsHandleCreated)
                        BeginInvoke((Action)(() =>
                        {
                            ramButton.Enabled = true;
                            Done("RAM freigegeben (" + n + " Prozesse)");
                            // Re-counts temp files afterward, which also resets tempLabel from the
                            // "Gebe RAM frei" text.
                            MeasureTemp();
                        }));
                });
            };
            cleanButton = Theme.MakeButton("Jetzt aufräumen", new Rectangle(404, 36, 154, 32));
            cleanButton.Click += delegate { CleanTemp(); };
            cleanCard.Controls.Add(tempLabel);
            cleanCard.Controls.Add(ramButton);
            cleanCard.Controls.Add(cleanButton);

            // Stopping inside Tick makes the clear happen once per message.
            feedbackTimer.Tick += delegate { feedbackTimer.Stop(); feedback.Text = ""; };

            PowerPlanTweak.Remember(app.Settings.Backups);

            // Ab hier: alle nach der Kopfzeile erzeugten Controls gehören zu den Optimierungen
            for (int i = firstTweakControl; i < this.Controls.Count; i++) tweakGroup.Add(this.Controls[i]);

            // Added after the grouping loop, so the tab strip belongs to no group and stays
            // visible on every tab.
            var tabs = new Segmented(new[] { "Tweaks", "Game-Modus", "✦ System", "✦ Netz" });
            tabs.Bounds = new Rectangle(190, 18, 398, 30);
            tabs.SelectedChanged += delegate { ShowTab(tabs.SelectedIndex); };
            this.Controls.Add(tabs);

            BuildGameMode();

            // Without a LightPage instance, tabs 2 and 3 hide both groups and show nothing from
            // this page.
            if (LightPage.Instance != null) { LightPage.Instance.Build(LightPage.TabSystem, this); LightPage.Instance.Build(LightPage.TabNet, this); }
            // Sets the initial visibility, hiding the game-mode controls that BuildGameMode just
            // added.
            ShowTab(0);
        }

        private readonly System.Collections.Generic.List<Control> tweakGroup = new System.Collections.Generic.List<Control>();
        private readonly System.Collections.Generic.List<Control> gameGroup = new System.Collections.Generic.List<Control>();
        /// <summary>
        /// Refreshes the game-mode status every second, but only while the game-mode tab is
        /// selected.
        /// </summary>
        private readonly System.Windows.Forms.Timer gmTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private Toggle gmToggle;
        private Label gmStatus;
        private CheckedListBox gmApps;
        /// <summary>
        /// Set while FillAppList rewrites the list so ItemCheck does not save a half-built
        /// selection.
        /// </summary>
        private bool gmLoading;

        private void ShowTab(int index)
        {
            // Layout is suspended so the many visibility changes are applied in one pass.
            SuspendLayout();
            foreach (Control c in tweakGroup) c.Visible = index == 0;
            foreach (Control c in gameGroup) c.Visible = index == 1;
            if (LightPage.Instance != null) { LightPage.Instance.Show(LightPage.TabSystem, index == 2); LightPage.Instance.Show(LightPage.TabNet, index == 3); }
            ResumeLayout();
            // The status is refreshed immediately so it does not wait for the first timer tick.
            if (index == 1) { RefreshGameMode(); gmTimer.Start(); }
            else gmTimer.Stop();
            Invalidate();
        }

        /// <summary>Ein Umschalter pro Aktion + eigene Liste der Apps, die geschlossen werden.</summary>
        private void BuildGameMode()
        {
            Settings S = app.Settings;
            // Marks where the game-mode controls start in this.Controls; the loop at the end
            // collects everything from here into gameGroup.
            int first = this.Controls.Count;

            var card = UiKit.AddCard(this, "Game-Modus", new Rectangle(16, 84, 572, 132), null);
            card.Controls.Add(new Label
            {
                Text = "Automatisch beim Spielstart", Font = new Font("Segoe UI Semibold", 9.5f),
                ForeColor = Theme.Text, BackColor = Theme.Card, Bounds = new Rectangle(14, 40, 320, 26),
                TextAlign = ContentAlignment.MiddleLeft
            });
            gmToggle = new Toggle { Location = new Point(486, 38) };
            gmToggle.Toggled += delegate
            {
                // The setting is saved at once; switching off also ends a game mode that is
                // currently running.
                S.GameModeOn = gmToggle.On; S.Save();
                if (!S.GameModeOn) GameMode.Deactivate();
                RefreshGameMode();
            };
            card.Controls.Add(gmToggle);
            card.Controls.Add(new Label
            {
                Text = "Erkennt Spiele im Vollbild. Danach wird alles automatisch zurückgesetzt – das Spiel selbst wird nie angefasst.",
                ForeColor = Theme.Muted, BackColor = Theme.Card,
                Font = new Font("Segoe UI", 8.5f), Bounds = new Rectangle(14, 70, 544, 34)
            });
            gmStatus = new Label
            {
                ForeColor = Theme.Accent, BackColor = Theme.Card,
                Font = new Font("Segoe UI Semibold", 9f), Bounds = new Rectangle(14, 104, 544, 20)
            };
            card.Controls.Add(gmStatus);

            // Aktionen
            var actions = UiKit.AddCard(this, "Beim Spielstart", new Rectangle(16, 228, 572, 236), null);
            // Each row gets the stored value and a setter lambda; GmRow saves the settings after
            // calling the setter.
            GmRow(actions, 0, "Hintergrund-Apps bremsen", "Browser, Discord, Launcher … bekommen weniger CPU.",
                  S.GmPriority, v => S.GmPriority = v);
            GmRow(actions, 1, "Höchstleistung", "Energieplan auf Höchstleistung, danach zurück.",
                  S.GmPower, v => S.GmPower = v);
            GmRow(actions, 2, "RAM leeren", "Gibt Arbeitsspeicher von Hintergrund-Apps frei.",
                  S.GmRam, v => S.GmRam = v);
            GmRow(actions, 3, "Benachrichtigungen stumm", "Keine Windows-Popups während du spielst.",
                  S.GmMute, v => S.GmMute = v);
            GmRow(actions, 4, "Apps schließen", "Die unten ausgewählten Apps – danach wieder öffnen.",
                  S.GmClose, v => S.GmClose = v);

            // App-Liste
            var apps = UiKit.AddCard(this, "Apps, die geschlossen werden", new Rectangle(16, 476, 572, 268), null);
            gmApps = new CheckedListBox
            {
                BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text,
                CheckOnClick = true, Font = new Font("Segoe UI", 9.5f),
                Bounds = new Rectangle(14, 40, 544, 168), IntegralHeight = false
            };
            // ItemCheck fires before the item's checked state changes, so saving is posted with
            // BeginInvoke to read CheckedItems after the change.
            gmApps.ItemCheck += delegate { if (!gmLoading) BeginInvoke((Action)SaveAppList); };
            apps.Controls.Add(gmApps);

            var refresh = Theme.MakeButton("Liste aktualisieren", new Rectangle(14, 218, 170, 34));
            refresh.Click += delegate { FillAppList(); };
            apps.Controls.Add(refresh);
            apps.Controls.Add(new Label
            {
                Text = "Zeigt nur offene Programme. Anti-Cheat & Windows sind gesperrt.",
                ForeColor = Theme.Muted, BackColor = Theme.Card, Font = new Font("Segoe UI", 8.5f),
                Bounds = new Rectangle(194, 218, 364, 34), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false
            });

            for (int i = first; i < this.Controls.Count; i++) gameGroup.Add(this.Controls[i]);

            // Skips the refresh while the page itself is hidden, even if the timer is still
            // running.
            gmTimer.Tick += delegate { if (Visible) RefreshGameMode(); };
            FillAppList();
        }

        private void GmRow(Card card, int i, string title, string desc, bool value, Action<bool> set)
        {
            // Rows are 38 px apart starting at 38, so the fifth row (i = 4) sits at 190 and fits
            // the 236 px card.
            int y = 38 + i * 38;
            card.Controls.Add(new Label
            {
                Text = title, Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Theme.Text,
                BackColor = Theme.Card, Bounds = new Rectangle(14, y, 200, 34),
                TextAlign = ContentAlignment.MiddleLeft
            });
            card.Controls.Add(new Label
            {
                Text = desc, Font = new Font("Segoe UI", 8.5f), ForeColor = Theme.Muted,
                BackColor = Theme.Card, AutoEllipsis = true, Bounds = new Rectangle(214, y, 266, 34),
                TextAlign = ContentAlignment.MiddleLeft
            });
            var t = new Toggle { Bounds = new Rectangle(496, y + 4, 62, 26), On = value };
            // The setter writes into the shared Settings object and then persists the whole
            // object.
            t.Toggled += delegate { set(t.On); app.Settings.Save(); };
            card.Controls.Add(t);
        }

        private void FillAppList()
        {
            gmLoading = true;
            // Bereits gewählte Apps behalten (auch wenn sie gerade nicht offen sind)
            var keep = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The stored list is pipe-separated; blank and whitespace-only entries are dropped, so
            // "Discord| Steam |" keeps Discord and Steam.
            foreach (string s in (app.Settings.GmCloseApps ?? "").Split('|'))
                if (s.Trim().Length > 0) keep.Add(s.Trim());
            var running = GameMode.RunningApps();
            // Saved apps that are not running are added anyway so they stay checked and are not
            // lost on the next save.
            foreach (string s in keep)
                if (!running.Contains(s)) running.Add(s);
            running.Sort(StringComparer.OrdinalIgnoreCase);

            gmApps.Items.Clear();
            // Items are checked when their name matches a saved entry, ignoring case.
            foreach (string s in running) gmApps.Items.Add(s, keep.Contains(s));
            gmLoading = false;
        }

        private void SaveAppList()
        {
            var chosen = new System.Collections.Generic.List<string>();
            foreach (object o in gmApps.CheckedItems) chosen.Add(o.ToString());
            // Joins with '|', the format FillAppList parses; with nothing checked an empty string
            // is stored.
            app.Settings.GmCloseApps = string.Join("|", chosen.ToArray());
            app.Settings.Save();
        }

        private void RefreshGameMode()
        {
            // gmToggle is null until BuildGameMode has run, so there is nothing to refresh yet.
            if (gmToggle == null) return;
            // Resyncs the switch with the stored setting, assigning only when the two differ.
            if (gmToggle.On != app.Settings.GameModeOn) gmToggle.On = app.Settings.GameModeOn;
            gmStatus.Text = L.T(GameMode.StatusText(app.Settings));
            gmStatus.ForeColor = GameMode.Active ? Profile.StatusColors[0] : Theme.Accent;
        }

        private void UpdateScrollbar()
        {
            if (grid == null || scrollThumb == null) return;
            int viewH = scrollClip.Height;
            var dr = grid.DisplayRectangle;
            int contentH = dr.Height;
            if (contentH <= viewH) { scrollThumb.Visible = false; return; }
            // Thumb height is proportional to the visible share, at least 36 px: viewport 352 over
            // content 800 gives 154.
            int thumbH = Math.Max(36, viewH * viewH / contentH);
            int scrolled = -grid.DisplayRectangle.Y;
            int maxScroll = contentH - viewH;
            // Thumb position is proportional to the scroll offset: at 224 of 448 it sits at
            // 198*224/448 = 99.
            int top = maxScroll <= 0 ? 0 : (viewH - thumbH) * scrolled / maxScroll;
            // Width scales with the clip width against 548, giving 5 px at the current size and
            // never less than 3.
            int barW = Math.Max(3, (int)(5 * scrollClip.Width / 548f));
            scrollThumb.Bounds = new Rectangle(scrollClip.Width - barW - 2, top, barW, thumbH);
            scrollThumb.Visible = true;
            // Kept in front so the grid, which shares the clip, never covers it.
            scrollThumb.BringToFront();
        }

        /// <summary>Schalter-Zustände neu lesen (z. B. wenn die Seite sichtbar wird).</summary>
        public void RefreshState()
        {
            // Re-reads each tweak's state into its toggle through the shared index.
            for (int i = 0; i < Boost.All.Length; i++)
                toggles[i].On = Boost.Safe(Boost.All[i].IsActive);
            if (proToggle != null) proToggle.On = Boost.Safe(ProBoost.IsActive);
            UpdateScrollbar();
            // SystemInfo runs a WMI query on the UI thread before the hz and temp refreshes.
            system.Text = SystemInfo();
            RefreshHz();
            MeasureTemp();
        }

        private void SetTweak(Tweak tweak, bool on, bool notify)
        {
            try
            {
                // Apply and Revert both receive the settings' backup store, and the settings are
                // saved right after.
                if (on) tweak.Apply(app.Settings.Backups);
                else tweak.Revert(app.Settings.Backups);
                app.Settings.Save();
                if (notify) Done(on ? "Aktiviert" : "Zurückgesetzt");
            }
            catch (Exception ex)
            {
                // The error stays in the feedback label, which is how the apply-all and revert-all
                // handlers detect that a tweak failed.
                Done("Fehler: " + ex.Message);
            }

            // Runs after success or failure alike; tweaks are matched by reference to find the row
            // to resync.
            for (int i = 0; i < Boost.All.Length; i++)
                if (Boost.All[i] == tweak) toggles[i].On = Boost.Safe(tweak.IsActive);
            app.RefreshStatus();
        }

        private void MeasureTemp()
        {
            // The clean button stays disabled until the measurement returns.
            cleanButton.Enabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                long bytes = TempCleaner.MeasureBytes();
                if (!IsHandleCreated) return;
                BeginInvoke((Action)(() =>
                {
                    tempBytes = bytes;
                    // Below 1 MiB (1024*1024 bytes) the label reports nothing worth cleaning.
                    tempLabel.Text = bytes < 1048576
                        ? "Alte Temp-Dateien: fast nichts – alles sauber ✓"
                        : "Alte Temp-Dateien: " + Mb(bytes) + " können gelöscht werden";
                    // Cleaning is only offered once at least 1 MiB of old files has been counted.
                    cleanButton.Enabled = bytes >= 1048576;
                }));
            });
        }

        private void CleanTemp()
        {
            // Any answer other than Yes aborts; the size shown is tempBytes from the last
            // measurement.
            if (MessageBox.Show(this, L.T("Alte temporäre Dateien (" + Mb(tempBytes) + ") löschen?\n\nEs werden nur Dateien gelöscht, die älter als 1 Tag sind. Dateien in Benutzung bleiben."),
                "Norneto", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            cleanButton.Enabled = false;
            tempLabel.Text = "Räume auf …";
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // Runs off the UI thread; the freed byte count is shown, then a new measurement
                // refreshes the label and the button.
                long freed = TempCleaner.Clean();
                if (!IsHandleCreated) return;
                BeginInvoke((Action)(() =>
                {
                    Done(Mb(freed) + " frei!");
                    MeasureTemp();
                }));
            });
        }

        /// <summary>
        /// Rounds to whole megabytes: 2516582 bytes is about 2.4 and becomes "2 MB".
        /// </summary>
        private static string Mb(long bytes) { return (bytes / 1024.0 / 1024).ToString("0") + " MB"; }

        private void RefreshHz()
        {
            int current;
            // maxHz is an out argument, so it is overwritten even when Read fails; the button is
            // hidden in that case.
            if (!RefreshRate.Read(out current, out maxHz))
            {
                hzLabel.Text = "Bildwiederholrate: unbekannt";
                hzLabel.ForeColor = Theme.Muted;
                hzButton.Visible = false;
                return;
            }

            // Reaching or exceeding the maximum counts as optimal; at 60 of 144 Hz the label warns
            // in amber and the button reads "Auf 144 Hz stellen".
            bool atMax = current >= maxHz;
            hzLabel.Text = atMax
                ? "Bildwiederholrate: " + current + " Hz  ✓  (Maximum)"
                : "Bildwiederholrate: nur " + current + " Hz – möglich sind " + maxHz + " Hz!";
            hzLabel.ForeColor = atMax ? Theme.Accent : Color.FromArgb(255, 190, 70);
            hzButton.Text = "Auf " + maxHz + " Hz stellen";
            hzButton.Visible = !atMax;
        }

        private void Done(string text)
        {
            // Restarting the timer gives each new message the full 2.5 seconds.
            feedback.Text = text;
            feedbackTimer.Stop();
            feedbackTimer.Start();
        }

        /// <summary>Fragt Grafikkarte, Treiber und Stromzustand ab.</summary>
        private static string SystemInfo()
        {
            string gpu = "Grafikkarte: unbekannt";
            try
            {
                // Queries every video controller; without an NVIDIA match the last one listed is
                // shown, and any exception leaves "unbekannt".
                using (var s = new ManagementObjectSearcher("SELECT Name, DriverVersion FROM Win32_VideoController"))
                {
                    using (ManagementObjectCollection all = s.Get())
                    foreach (ManagementObject mo in all)
                    using (mo)
                    {
                        string name = Convert.ToString(mo["Name"]);
                        string drv = Convert.ToString(mo["DriverVersion"]);
                        gpu = "Grafikkarte: " + name + "   ·   Treiber: " + NvidiaVersion(name, drv);
                        // Stops at the first NVIDIA card, so on a system with integrated and
                        // NVIDIA graphics the NVIDIA card is reported.
                        if (name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) break;
                    }
                }
            }
            catch { }

            string power;
            PowerLineStatus line = PowerLineStatus.Unknown;
            // Mono's X11 driver has no power status and throws; that counts as unknown.
            try { line = SystemInformation.PowerStatus.PowerLineStatus; } catch (NotImplementedException) { }
            // Only Online and Offline give a definite message; every other status, including
            // unknown, falls to the default case.
            switch (line)
            {
                case PowerLineStatus.Online: power = "Strom: Netzteil angeschlossen ✓"; break;
                case PowerLineStatus.Offline: power = "Strom: AKKU – für volle FPS das Netzteil anschließen!"; break;
                default: power = "Strom: unbekannt"; break;
            }

            return gpu + "\n" + power;
        }

        /// <summary>Rechnet die interne NVIDIA-Treiberzahl in das übliche Format um (z. B. "32.0.15.9144" → 591.44).</summary>
        private static string NvidiaVersion(string name, string driver)
        {
            // Non-NVIDIA names, versions without exactly four parts, or fewer than five digits
            // return the raw driver string.
            if (name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) < 0) return driver;
            string[] parts = driver.Split('.');
            if (parts.Length != 4) return driver;
            string digits = parts[2] + parts[3];
            if (digits.Length < 5) return driver;
            // Takes the last five digits of the third and fourth parts joined: "31.0.15.2849"
            // gives "152849", then "52849", then "528.49".
            string tail = digits.Substring(digits.Length - 5); // 159144 → "59144" → "591.44"
            return tail.Substring(0, 3) + "." + tail.Substring(3);
        }
    }
}

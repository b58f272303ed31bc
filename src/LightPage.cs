/*
 * Builds the extra feature cards for seven settings tabs and decides, per tab, whether the user
 * sees those cards or a single upgrade card, based on whether the stored licence reports HasLight.
 * Build is called once per tab with its page control: it points the shared host field at that
 * page, adds the feature cards and then the lock card, and records both groups so Show can switch
 * between them. Show tracks the current tab, reloads toggle states and tab data when a feature
 * view opens, and runs a two-second timer that refreshes live readings while an unlocked tab is
 * visible. Background tests and hardware reads report back through SafeUi, which posts to the
 * captured UI context. The flags filling, loadingToggles and monLoading stop programmatic control
 * updates from being written back to the settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto {
    // Alles, was die Light-App bringt: Funktionen, die nur mit Key sichtbar sind,
    // sonst eine Karte mit Upgrade-Hinweis, plus Monitor/Audio/Pixel.
    internal class LightPage {
        /// <summary>
        /// Tab ids are used as keys for feat, locks and hosts and as indexes into LockItems, so
        /// they must stay consecutive from 0 and in the same order as the LockItems rows.
        /// </summary>
        public const int TabDisplay = 0, TabCrosshair = 1, TabSystem = 2, TabNet = 3, TabComfort = 4, TabDesign = 5, TabAudio = 6;

        /// <summary>
        /// Points at the most recently constructed page, which gives static callers such as hotkey
        /// handlers a way to reach ToggleAudio, ChangeVolume, ToggleHdr and ToggleFocus.
        /// </summary>
        public static LightPage Instance;

        /// <summary>
        /// Per tab id, the top-level controls added to the page by the feature builders; Show makes
        /// these visible only when the tab is shown and unlocked.
        /// </summary>
        readonly Dictionary<int, List<Control>> feat = new Dictionary<int, List<Control>>();
        /// <summary>
        /// Per tab id, the controls added by BuildLock; Show makes these visible only when the tab
        /// is shown and still locked.
        /// </summary>
        readonly Dictionary<int, List<Control>> locks = new Dictionary<int, List<Control>>();
        /// <summary>
        /// Per tab id, the page control passed to Build; the timer reads its Visible flag, and the
        /// system tab uses it to find the owning form.
        /// </summary>
        readonly Dictionary<int, Control> hosts = new Dictionary<int, Control>();
        readonly IApp app;
        readonly System.Threading.SynchronizationContext ui;
        Control host;
        Label[] pingName, pingMs;
        List<PingTest.Region> regions;
        Button pingBtn, dnsBtn, dnsAuto;
        Label pingHint, dnsState;
        Label[] dnsName, dnsMs;
        Button[] dnsUse;
        List<DnsTool.Server> servers;
        Toggle audioToggle;
        ComboBox devA, devB;
        Label audioState;
        /// <summary>
        /// True while FillDevices or FillApps repopulate combo boxes, so their SelectedIndexChanged
        /// handlers do not save the transient selections.
        /// </summary>
        bool filling;
        /// <summary>
        /// True while toggles or the wallpaper mode are set from code; the Row callbacks and the
        /// mode handler ignore changes made while it is set.
        /// </summary>
        bool loadingToggles;
        Toggle volToggle;
        ComboBox volApp;
        Label volState;
        SliderRow monB, monC, monS;
        Label monState, hdrState;
        Toggle hdrToggle;
        /// <summary>
        /// True while ReadMonitor copies values read from the monitor into the sliders, so the
        /// slider callbacks do not send those same values back with Ddc.Set.
        /// </summary>
        bool monLoading;
        Label ramState, drvText, tempText;
        Button drvBtn;
        Toggle[] tweakToggles;
        TempGraph graph;
        Toggle profToggle;
        ListBox profList;
        ComboBox profApp;
        Label profState;
        PixelGrid pixels;
        TextBox valoBox;
        Label xState, valoState;
        TextBox shareOut, shareIn;
        Label shareState, cloudState;
        Toggle wallToggle, sortToggle, clipToggle, focusToggle, focusKey;
        Segmented wallMode;
        Label wallState, sortState;
        ListBox clipList;
        /// <summary>
        /// Refreshes RAM, temperatures, the active profile and the sort count every two seconds;
        /// Show starts and stops it.
        /// </summary>
        readonly System.Windows.Forms.Timer pageTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// Id of the tab currently shown through Show, or -1 when none is; OnPageTimer and
        /// RefreshState act on this value.
        /// </summary>
        int tab = -1;

        /// <summary>
        /// Shorthand for the application's settings object, which every handler reads and saves
        /// through.
        /// </summary>
        Settings S { get { return app.Settings; } }

        /// <summary>
        /// Registers itself as Instance and captures the UI context so that callbacks from
        /// background work can be posted back to the thread that created the controls.
        /// </summary>
        public LightPage(IApp app) {
            this.app = app;
            Instance = this;
            // Without a current context, for example when constructed before a message loop
            // exists, a new WindowsFormsSynchronizationContext is created instead.
            ui = System.Threading.SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            pageTimer.Tick += delegate {
                // The tick does nothing unless a tab is current, the licence is unlocked and that
                // tab's page is on screen, so a hidden window does no refresh work.
                if (tab >= 0 && Unlocked && hosts[tab].Visible) OnPageTimer();
            };
        }

        /// <summary>
        /// Read fresh on each access, so a licence entered at runtime takes effect on the next Show
        /// or RefreshState without rebuilding anything.
        /// </summary>
        public static bool Unlocked {
            get { License l = LicenseStore.Current; return l != null && l.HasLight; }
        }

        /// <summary>
        /// Background colour of the badge that LCard adds to every card built here.
        /// </summary>
        public static readonly Color LightColor = Color.FromArgb(255, 79, 216);

        // --------------------------------------------------- Tab-Aufbau
        public void Build(int id, Control page) {
            // LCard adds its cards to host, so host must point at this page for the whole build
            // and is cleared again at the end; calling LCard outside Build has no page to add to.
            host = page;
            hosts[id] = page;
            // Controls are appended to page.Controls in creation order, so the count before and
            // after each builder marks exactly which top-level controls it added.
            int before = page.Controls.Count;
            switch (id) {
                case TabDisplay: BuildMonitor(); BuildGames(); break;
                case TabCrosshair: BuildCrosshair(); break;
                case TabSystem: BuildSystem(); break;
                case TabNet: BuildNetwork(); break;
                case TabComfort: BuildDesktop(); break;
                case TabDesign: BuildCloud(); break;
                case TabAudio: BuildAudio(); break;
            }
            // Only direct children of the page are collected, which are the cards; their child
            // controls are shown and hidden along with them.
            feat[id] = Collect(page, before);
            before = page.Controls.Count;
            BuildLock(id);
            locks[id] = Collect(page, before);
            // Both groups start hidden, and nothing appears until Show is called for this tab.
            foreach (Control c in feat[id]) c.Visible = false;
            foreach (Control c in locks[id]) c.Visible = false;
            host = null;
        }

        static List<Control> Collect(Control page, int start) {
            List<Control> res = new List<Control>();
            for (int i = start; i < page.Controls.Count; i++) res.Add(page.Controls[i]);
            return res;
        }

        /// <summary>
        /// Ids that were never built are ignored. Feature and lock groups are never visible
        /// together: with visible true, an unlocked licence shows the features and a locked one
        /// shows the upgrade card.
        /// </summary>
        public void Show(int id, bool visible) {
            if (!feat.ContainsKey(id)) return;
            bool unlocked = Unlocked;
            foreach (Control c in feat[id]) c.Visible = visible && unlocked;
            foreach (Control c in locks[id]) c.Visible = visible && !unlocked;
            // Hiding a tab only clears tab when it is the current one, so hiding some other tab
            // after a switch leaves the new current tab in place.
            if (visible) tab = id;
            else if (tab == id) tab = -1;
            // Toggle states and tab data are reloaded on every unlocked show, because settings or
            // system state may have changed while the tab was hidden.
            if (visible && unlocked) {
                LoadToggles();
                OnTabShown(id);
            }
            // The timer runs only while some tab is current and the licence is unlocked, whatever
            // tab was just passed in.
            if (tab >= 0 && unlocked) pageTimer.Start(); else pageTimer.Stop();
        }

        /// <summary>
        /// Re-running Show for the current tab swaps the lock card for the features, or back, after
        /// the licence state changes.
        /// </summary>
        public void RefreshState() {
            if (tab >= 0) Show(tab, true);
        }

        // ------------------------------------------------------ Kinder
        static Label Lbl(string text, Rectangle r, Color c, float size, bool bold) {
            // UseMnemonic is off so an ampersand in a text is drawn as written instead of
            // underlining the next letter, and AutoEllipsis cuts long texts that do not fit the
            // fixed bounds.
            return new Label {
                Text = text, ForeColor = c, BackColor = Theme.Card,
                Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", size),
                Bounds = r, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false
            };
        }

        /// <summary>
        /// Adds the card to the current host page and puts a badge at its top right; for the usual
        /// width of 572 the badge starts at x = 572 - 14 - 64 = 494.
        /// </summary>
        Card LCard(string title, Rectangle r, string _) {
            Card c = UiKit.AddCard(host, title, r, null);
            c.Controls.Add(new Label {
                Text = "✦ LIGHT", Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = LightColor,
                TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(r.Width - 14 - 64, 12, 64, 18)
            });
            return c;
        }

        /// <summary>
        /// Maps a latency to one of three colours for under 40 ms, 40 to 79 ms and 80 ms or more;
        /// any negative value, meaning pending or failed, gets the muted colour. For example 55 ms
        /// falls in the second tier.
        /// </summary>
        static Color Quality(int ms) {
            if (ms < 0) return Theme.Muted;
            if (ms < 40) return Color.FromArgb(46, 204, 113);
            if (ms < 80) return Color.FromArgb(245, 166, 35);
            return Color.FromArgb(239, 68, 68);
        }

        /// <summary>
        /// -1 marks a measurement in progress and -2 a failed one; any other value is printed as
        /// milliseconds, so 23 becomes "23 ms".
        /// </summary>
        static string MsText(int ms) {
            if (ms == -1) return "…";
            if (ms == -2) return "–";
            return ms + " ms";
        }

        // ------------------------------------------------- Tab-Sperren
        static readonly string[][] LockItems = {
            new[] { "🖥  Helligkeit, Kontrast und Schärfe direkt im Monitor", "☀  HDR an/aus per Hotkey", "🎯  Profile pro Spiel: Farben + Crosshair schalten automatisch um" },
            new[] { "✏  Crosshair-Editor: dein Crosshair Pixel für Pixel malen", "🎯  Valorant-Crosshair-Codes übernehmen" },
            new[] { "🧹  Standby-Speicher leeren gegen Ruckler", "🚫  Windows-Debloat: Werbung, Tipps und Müll-Apps weg", "🌡  Treiber-Check und Temperatur-Verlauf" },
            new[] { "📶  Ping-Test zu Spiele-Servern in Europa und USA", "🌐  DNS-Test: schnellsten DNS finden und mit einem Klick einstellen" },
            new[] { "🌌  Live-Wallpaper: animierter Desktop", "📂  Desktop räumt sich automatisch auf", "📋  Zwischenablage-Verlauf und Fokus-Modus" },
            new[] { "🔗  Setup per Code mit Freunden teilen", "☁  Cloud-Sync: neuer PC, alles wieder da", "✨  4 exklusive Themes" },
            new[] { "🎧  Headset ↔ Lautsprecher per Hotkey", "🔉  Lautstärke einer App (z.B. Discord) per Hotkey" },
        };

        /// <summary>
        /// The card grows with the number of bullet lines: three items give a height of 150 + 3 *
        /// 34 = 252, and the button row starts at y = 76 + 3 * 34 = 178, under the last item.
        /// </summary>
        void BuildLock(int id) {
            string[] items = LockItems[id];
            Card c = LCard("Norneto Light", new Rectangle(16, 84, 572, 150 + items.Length * 34), "");
            c.Controls.Add(Lbl("Das hier gibt es mit Norneto Light – alles von Norneto plus Extras, einmal zahlen, für immer.",
                new Rectangle(14, 38, 544, 22), Theme.Muted, 8.5f, false));
            for (int i = 0; i < items.Length; i++)
                c.Controls.Add(Lbl(items[i], new Rectangle(14, 68 + i * 34, 544, 30), Theme.Text, 9.5f, false));
            int y = 76 + items.Length * 34;
            FancyButton buy = new FancyButton("Upgrade auf Light – 19,99 €", true) { Bounds = new Rectangle(14, y, 260, 42) };
            buy.Click += delegate {
                // Errors from opening the browser are swallowed, so the click simply has no effect
                // when no handler is available.
                try { System.Diagnostics.Process.Start("https://shop.example"); } catch { }
            };
            c.Controls.Add(buy);
            c.Controls.Add(Lbl("Code im Discord-Shop kaufen, dann unter Einstellungen → Konto anmelden.",
                new Rectangle(284, y, 274, 42), Theme.Muted, 8.5f, false));
        }

        // ----------------------------------------------------- Netzwerk
        void BuildNetwork() {
            // Regions are laid out three per row, 184 px apart horizontally and 50 px apart
            // vertically; the fifth region (i = 4) lands in column 1, row 1, with its name at x =
            // 198, y = 136.
            Card ping = LCard("Ping zu Spiele-Servern", new Rectangle(16, 84, 572, 250), "");
            pingBtn = UiKit.AccentButton("Test starten", new Rectangle(14, 40, 150, 34));
            pingBtn.Click += delegate { RunPing(); };
            ping.Controls.Add(pingBtn);
            pingHint = Lbl("Misst, wie schnell du die großen Rechenzentren erreichst, in denen viele Online-Spiele laufen.",
                new Rectangle(176, 40, 382, 34), Theme.Muted, 8.5f, false);
            ping.Controls.Add(pingHint);
            // The region list is fetched once here, and the label arrays are sized to it; RunPing
            // and ShowPing reuse the same region objects, so the count must not change afterwards.
            regions = PingTest.Regions();
            pingName = new Label[regions.Count];
            pingMs = new Label[regions.Count];
            for (int i = 0; i < regions.Count; i++) {
                int col = i % 3, row = i / 3;
                pingName[i] = Lbl(regions[i].Name, new Rectangle(14 + col * 184, 86 + row * 50, 110, 40), Theme.Text, 9.0f, false);
                pingMs[i] = Lbl("", new Rectangle(124 + col * 184, 86 + row * 50, 66, 40), Theme.Muted, 10.0f, true);
                ping.Controls.Add(pingName[i]); ping.Controls.Add(pingMs[i]);
            }

            Card dns = LCard("DNS-Test", new Rectangle(16, 346, 572, 330), "");
            dnsBtn = UiKit.AccentButton("DNS testen", new Rectangle(14, 40, 150, 34));
            dnsBtn.Click += delegate { RunDns(); };
            dns.Controls.Add(dnsBtn);
            dnsState = Lbl("", new Rectangle(176, 40, 382, 34), Theme.Muted, 8.5f, false);
            dns.Controls.Add(dnsState);
            // The DNS table has a fixed six rows; servers after the sixth are not shown.
            dnsName = new Label[6]; dnsMs = new Label[6]; dnsUse = new Button[6];
            for (int i = 0; i < 6; i++) {
                // The copy keeps each click handler bound to its own row, since all iterations of
                // a for loop share the single variable i.
                int idx = i;
                dnsName[i] = Lbl("", new Rectangle(14, 84 + i * 34, 300, 30), Theme.Text, 9.0f, false);
                dnsMs[i] = Lbl("", new Rectangle(320, 84 + i * 34, 90, 30), Theme.Muted, 10.0f, true);
                dnsUse[i] = Theme.MakeButton("Nutzen", new Rectangle(458, 85 + i * 34, 100, 28));
                // Use buttons stay hidden until a test has produced a time for that server (see
                // ShowDns).
                dnsUse[i].Visible = false;
                dnsUse[i].Click += delegate { UseDns(idx); };
                dns.Controls.Add(dnsName[i]); dns.Controls.Add(dnsMs[i]); dns.Controls.Add(dnsUse[i]);
            }
            dnsAuto = Theme.MakeButton("Zurück auf automatisch", new Rectangle(14, 290, 200, 30));
            // Index -1 makes UseDns pass null to DnsTool.Set, which is the request for automatic
            // DNS.
            dnsAuto.Click += delegate { UseDns(-1); };
            dns.Controls.Add(dnsAuto);
            // Fills names and the current DNS right away, so the card is readable before any test
            // runs.
            FillDnsList();
        }

        /// <summary>
        /// Marks every region as pending (-1) and shows that at once, then lets PingTest run in the
        /// background; both the per-result and the finished callbacks go through SafeUi so the
        /// labels are only touched on the UI thread.
        /// </summary>
        void RunPing() {
            pingBtn.Enabled = false;
            pingBtn.Text = L.T("Misst …");
            foreach (PingTest.Region r in regions) r.Ms = -1;
            ShowPing();
            PingTest.RunAsync(regions,
                delegate { SafeUi(ShowPing); },
                delegate { SafeUi(delegate {
                    ShowPing();
                    pingBtn.Enabled = true;
                    pingBtn.Text = L.T("Nochmal testen");
                    PingTest.Region best = null;
                    // The fastest region is the one with the smallest non-negative time; regions
                    // that failed or were never measured are skipped, and if none succeeded the
                    // hint asks whether the internet is on.
                    foreach (PingTest.Region r in regions) if (r.Ms >= 0 && (best == null || r.Ms < best.Ms)) best = r;
                    pingHint.Text = best == null ? L.T("Keine Verbindung – Internet an?") : L.T("Am schnellsten") + ": " + best.Name + " (" + best.Ms + " ms)";
                }); });
        }

        /// <summary>
        /// Relies on pingMs having one label per region, which holds because both are built from
        /// the same list in BuildNetwork.
        /// </summary>
        void ShowPing() {
            for (int i = 0; i < regions.Count; i++) {
                pingMs[i].Text = MsText(regions[i].Ms);
                pingMs[i].ForeColor = Quality(regions[i].Ms);
            }
        }

        /// <summary>
        /// Fetches the server list again each time, clears old times, hides the Use buttons and
        /// shows the current DNS, or "?" when none can be read.
        /// </summary>
        void FillDnsList() {
            servers = DnsTool.Servers();
            for (int i = 0; i < 6; i++) {
                bool has = i < servers.Count;
                dnsName[i].Text = has ? servers[i].Name : "";
                dnsMs[i].Text = ""; dnsUse[i].Visible = false;
            }
            string d = DnsTool.CurrentDns();
            dnsState.Text = L.T("Aktuell") + ": " + (d ?? "?");
        }

        /// <summary>
        /// FillDnsList replaces servers with a fresh list before the test, so indexes used later by
        /// ShowDns and UseDns refer to this run's list.
        /// </summary>
        void RunDns() {
            dnsBtn.Enabled = false;
            dnsBtn.Text = L.T("Misst …");
            FillDnsList();
            // Only rows that have a server get the pending mark; with four servers, rows five and
            // six stay empty.
            for (int i = 0; i < Math.Min(6, servers.Count); i++) dnsMs[i].Text = "…";
            DnsTool.RunAsync(servers,
                delegate { SafeUi(ShowDns); },
                delegate { SafeUi(delegate {
                    ShowDns();
                    dnsBtn.Enabled = true;
                    dnsBtn.Text = L.T("Nochmal testen");
                    DnsTool.Server best = null;
                    foreach (DnsTool.Server s in servers) if (s.Ms >= 0 && (best == null || s.Ms < best.Ms)) best = s;
                    // When no server answered, the label keeps the current-DNS text that
                    // FillDnsList set before the run.
                    if (best != null) dnsState.Text = L.T("Am schnellsten") + ": " + best.Name + " (" + best.Ms + " ms)";
                }); });
        }

        void ShowDns() {
            for (int i = 0; i < Math.Min(6, servers.Count); i++) {
                dnsMs[i].Text = MsText(servers[i].Ms);
                dnsMs[i].ForeColor = Quality(servers[i].Ms);
                // A server can be chosen only after it answered and only when it has a Secondary
                // address.
                dnsUse[i].Visible = servers[i].Ms >= 0 && servers[i].Secondary != null;
            }
        }

        /// <summary>
        /// Any index outside the list, including -1 from the automatic button, becomes null. The
        /// change runs synchronously on the UI thread, so Refresh paints the waiting message before
        /// the call blocks.
        /// </summary>
        void UseDns(int index) {
            DnsTool.Server s = index < 0 || index >= servers.Count ? null : servers[index];
            dnsState.Text = L.T("Wird umgestellt … (Windows fragt nach Admin)");
            dnsState.Refresh();
            bool ok = DnsTool.Set(s);
            if (ok) Sfx.Success(); else Sfx.Error();
            string d = DnsTool.CurrentDns();
            // After a failed or declined change the label only says it was cancelled; after
            // success it shows the DNS now in effect.
            dnsState.Text = ok ? L.T("Fertig") + ". " + L.T("Aktuell") + ": " + (d ?? "?") : L.T("Abgebrochen");
        }

        // -------------------------------------------------------- Audio
        void BuildAudio() {
            Card c = LCard("Audiogerät wechseln", new Rectangle(16, 84, 572, 300), "");
            c.Controls.Add(Lbl("Hotkey Strg + Alt + A", new Rectangle(14, 40, 300, 26), Theme.Text, 9.5f, true));
            audioToggle = new Toggle { Location = new Point(486, 38) };
            // The hotkey setting is saved and announced at once, so the hotkey handler picks up
            // the new state.
            audioToggle.Toggled += delegate { S.AudioHotkeyOn = audioToggle.On; S.Save(); QuickMenu.NotifyHotkeyChanged(); };
            c.Controls.Add(audioToggle);
            c.Controls.Add(Lbl("Wechselt mit einem Tastendruck zwischen zwei Geräten, z.B. Headset und Lautsprecher – auch mitten im Spiel.", new Rectangle(14, 68, 544, 34), Theme.Muted, 8.5f, false));
            c.Controls.Add(Lbl("Gerät 1", new Rectangle(14, 116, 80, 28), Theme.Muted, 9f, false));
            devA = MakeCombo(new Rectangle(100, 116, 458, 28));
            // Stores the chosen device's Id, not its position, so the choice survives reordering
            // of the device list; changes made while filling are ignored.
            devA.SelectedIndexChanged += delegate { if (!filling && devA.SelectedItem != null) { S.AudioA = ((AudioSwitch.Device)devA.SelectedItem).Id; S.Save(); } };
            c.Controls.Add(devA);
            c.Controls.Add(Lbl("Gerät 2", new Rectangle(14, 156, 80, 28), Theme.Muted, 9f, false));
            devB = MakeCombo(new Rectangle(100, 156, 458, 28));
            devB.SelectedIndexChanged += delegate { if (!filling && devB.SelectedItem != null) { S.AudioB = ((AudioSwitch.Device)devB.SelectedItem).Id; S.Save(); } };
            c.Controls.Add(devB);
            Button go = UiKit.AccentButton("Jetzt wechseln", new Rectangle(14, 204, 150, 34));
            go.Click += delegate { ToggleAudio(false); };
            c.Controls.Add(go);
            Button scan = Theme.MakeButton("Liste aktualisieren", new Rectangle(174, 204, 160, 34));
            scan.Click += delegate { FillDevices(); };
            c.Controls.Add(scan);
            audioState = Lbl("", new Rectangle(14, 250, 544, 26), Theme.Accent, 9f, true);
            c.Controls.Add(audioState);

            BuildAppVolume();
        }

        /// <summary>
        /// A drop-down list with owner drawing, so item backgrounds and text follow the theme
        /// colours instead of the system ones.
        /// </summary>
        static ComboBox MakeCombo(Rectangle r) {
            ComboBox b = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Bounds = r,
                BackColor = Theme.Mix(Theme.Card, Theme.Back, 0.4), ForeColor = Theme.Text, Font = new Font("Segoe UI", 9.5f),
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22
            };
            b.DrawItem += delegate (object s, DrawItemEventArgs e) {
                // The highlight is used only for selected entries in the open list; the edit area
                // of the closed box always keeps the normal background.
                bool sel = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
                using (SolidBrush f = new SolidBrush(sel ? Theme.Mix(Theme.Accent, Theme.Card, 0.55) : b.BackColor)) e.Graphics.FillRectangle(f, e.Bounds);
                // Index -1 means nothing to draw, so only the background is painted; long names
                // are cut with an ellipsis.
                if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, b.Items[e.Index].ToString(), b.Font, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            return b;
        }

        /// <summary>
        /// Rebuilds both lists from the current output devices with filling set, so the selections
        /// made here are not saved by the change handlers.
        /// </summary>
        void FillDevices() {
            filling = true;
            List<AudioSwitch.Device> devs = AudioSwitch.Outputs();
            devA.Items.Clear(); devB.Items.Clear();
            foreach (AudioSwitch.Device d in devs) { devA.Items.Add(d); devB.Items.Add(d); }
            // The fallbacks 0 and 1 make the two boxes start on different devices when nothing is
            // saved yet.
            PickItem(devA, S.AudioA, 0);
            PickItem(devB, S.AudioB, 1);
            filling = false;
            // Writes the resolved selections back to the settings object so ToggleAudio uses what
            // is on screen, even when a saved device has gone; no Save is called here.
            if (devA.SelectedItem != null) S.AudioA = ((AudioSwitch.Device)devA.SelectedItem).Id;
            if (devB.SelectedItem != null) S.AudioB = ((AudioSwitch.Device)devB.SelectedItem).Id;
            audioState.Text = devs.Count < 2 ? L.T("Mindestens 2 Geräte nötig (Headset + Lautsprecher angeschlossen?)") : "";
        }

        /// <summary>
        /// Selects the item whose Id equals the saved id; otherwise the fallback index when it
        /// exists, else the first item, and nothing when the list is empty. With one device and
        /// fallback 1, index 0 is chosen.
        /// </summary>
        static void PickItem(ComboBox b, string id, int fallback) {
            for (int i = 0; i < b.Items.Count; i++) if (((AudioSwitch.Device)b.Items[i]).Id == id) { b.SelectedIndex = i; return; }
            if (b.Items.Count > fallback) b.SelectedIndex = fallback;
            else if (b.Items.Count > 0) b.SelectedIndex = 0;
        }

        /// <summary>
        /// Does nothing while locked. Hotkey calls report through the on-screen popup, button
        /// clicks through the card's status label, which may not be visible from a hotkey.
        /// </summary>
        public void ToggleAudio(bool fromHotkey) {
            if (!Unlocked) return;
            string name = AudioSwitch.Toggle(S.AudioA, S.AudioB);
            // A null name means the switch did not happen, which the message ties to not having
            // two different devices chosen.
            if (name == null) {
                if (fromHotkey) Osd.Popup("🎧", L.T("Audio: erst 2 Geräte unter Light → Audio wählen"), Theme.Muted);
                else audioState.Text = L.T("Wechseln ging nicht – 2 verschiedene Geräte wählen.");
                return;
            }
            Sfx.Switch();
            if (fromHotkey) Osd.Popup("🎧", name, Theme.Accent);
            else audioState.Text = L.T("Jetzt aktiv") + ": " + name;
        }

        /// <summary>
        /// Posts the action asynchronously to the captured UI context; exceptions thrown by the
        /// action, or by the post itself, are swallowed so a late callback cannot take down the UI
        /// thread.
        /// </summary>
        void SafeUi(Action a) {
            try { ui.Post(delegate { try { a(); } catch { } }, null); } catch { }
        }

        static TextBox MakeBox(Rectangle r, bool readOnly) {
            return new TextBox {
                Bounds = r, ReadOnly = readOnly, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5f), BackColor = Theme.Mix(Theme.Card, Theme.Back, 0.4), ForeColor = Theme.Text
            };
        }

        static ListBox MakeList(Rectangle r) {
            return new ListBox {
                Bounds = r, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.5f), IntegralHeight = false,
                BackColor = Theme.Mix(Theme.Card, Theme.Back, 0.4), ForeColor = Theme.Text
            };
        }

        /// <summary>
        /// Builds a labelled on/off row with an optional second line of description. The callback
        /// runs only for changes made while loadingToggles is false, so LoadToggles can set On
        /// without saving anything.
        /// </summary>
        Toggle Row(Card card, int y, string title, string desc, Action<bool> changed) {
            card.Controls.Add(Lbl(title, new Rectangle(14, y, 440, 22), Theme.Text, 9.5f, true));
            if (desc != null) card.Controls.Add(Lbl(desc, new Rectangle(14, y + 20, 440, 18), Theme.Muted, 8.5f, false));
            Toggle t = new Toggle { Location = new Point(486, y + 2) };
            t.Toggled += delegate { if (!loadingToggles) changed(t.On); };
            card.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Saves the settings and tells QuickMenu that hotkey flags changed, in that order, so the
        /// notified code reads saved values.
        /// </summary>
        void Hotkeys() {
            S.Save();
            QuickMenu.NotifyHotkeyChanged();
        }

        /// <summary>
        /// Copies saved settings into the toggles of every tab built so far; the null checks are
        /// needed because each toggle exists only after its tab's Build ran.
        /// </summary>
        void LoadToggles() {
            loadingToggles = true;
            if (audioToggle != null) audioToggle.On = S.AudioHotkeyOn;
            if (volToggle != null) volToggle.On = S.VolHotkeyOn;
            if (hdrToggle != null) hdrToggle.On = S.HdrHotkeyOn;
            if (profToggle != null) profToggle.On = S.ProfilesOn;
            // wallMode, sortToggle, clipToggle, focusToggle and focusKey are all created in
            // BuildDesktop together with wallToggle, so one null check covers them.
            if (wallToggle != null) {
                wallToggle.On = S.LiveWallOn;
                int mi = Array.IndexOf(LiveWallpaper.Modes, S.LiveWallMode);
                // A saved mode that is not in LiveWallpaper.Modes falls back to the first mode.
                wallMode.SelectedIndex = mi < 0 ? 0 : mi;
                sortToggle.On = S.AutoSortOn; clipToggle.On = S.ClipOn;
                // The focus toggle reflects FocusMode.Active, the live state, rather than a stored
                // setting.
                focusToggle.On = FocusMode.Active; focusKey.On = S.FocusHotkeyOn;
            }
            if (tweakToggles != null)
                for (int i = 0; i < tweakToggles.Length; i++)
                    tweakToggles[i].On = Debloat.IsOn(Debloat.Tweaks[i]);
            loadingToggles = false;
        }

        /// <summary>
        /// Per-tab data that can go stale, such as devices, apps, monitor values, drivers and
        /// clips, is re-read each time the tab opens.
        /// </summary>
        void OnTabShown(int id) {
            if (id == TabAudio) { FillDevices(); FillApps(); }
            if (id == TabDisplay) { ReadMonitor(); FillProfiles(); }
            if (id == TabSystem) { ReadDrivers(); UpdateRam(); graph.Invalidate(); }
            if (id == TabComfort) FillClips();
        }

        /// <summary>
        /// Called every two seconds while an unlocked tab is visible; only the current tab's live
        /// values are updated.
        /// </summary>
        void OnPageTimer() {
            if (tab == TabSystem) { UpdateRam(); graph.Invalidate(); UpdateTempText(); }
            if (tab == TabDisplay) profState.Text = GameProfiles.ActiveExe.Length > 0 ? L.T("Aktiv") + ": " + GameProfiles.ActiveExe : L.T("Kein Profil aktiv");
            // The sort count is updated only while auto-sort is on; a count of 0 clears the label.
            if (tab == TabComfort && S.AutoSortOn) sortState.Text = AutoSort.Sorted > 0 ? AutoSort.Sorted + " " + L.T("Dateien automatisch einsortiert") : "";
        }

        // ------------------------------------------------- Lautstärke
        void BuildAppVolume() {
            Card c = LCard("Lautstärke einer App", new Rectangle(16, 396, 572, 220), "");
            // Arrow up and down change the chosen app's volume through ChangeVolume, with the same
            // ten-percent steps as the buttons below.
            volToggle = Row(c, 40, "Hotkey Strg + Alt + ↑ / ↓", "Ändert nur die gewählte App, z.B. Discord leiser – ohne aus dem Spiel zu gehen.", delegate(bool on) { S.VolHotkeyOn = on; Hotkeys(); });
            c.Controls.Add(Lbl("App", new Rectangle(14, 96, 80, 28), Theme.Muted, 9f, false));
            volApp = MakeCombo(new Rectangle(100, 96, 300, 28));
            volApp.SelectedIndexChanged += delegate {
                if (!filling && volApp.SelectedItem != null) { S.VolApp = volApp.SelectedItem.ToString(); S.Save(); }
            };
            c.Controls.Add(volApp);
            Button scan = Theme.MakeButton("Aktualisieren", new Rectangle(410, 95, 148, 30));
            scan.Click += delegate { FillApps(); };
            c.Controls.Add(scan);
            Button dn = Theme.MakeButton("− 10 %", new Rectangle(14, 140, 100, 32));
            // The direction is scaled by 0.1 in ChangeVolume, so these buttons request a change of
            // minus or plus ten percent.
            dn.Click += delegate { ChangeVolume(-1, false); };
            Button up = Theme.MakeButton("+ 10 %", new Rectangle(124, 140, 100, 32));
            up.Click += delegate { ChangeVolume(1, false); };
            c.Controls.Add(dn); c.Controls.Add(up);
            volState = Lbl("", new Rectangle(14, 182, 544, 24), Theme.Accent, 9f, true);
            c.Controls.Add(volState);
        }

        /// <summary>
        /// Lists apps currently playing sound; the saved app is added at the top if it is not among
        /// them, so the selection survives while that app is silent.
        /// </summary>
        void FillApps() {
            filling = true;
            volApp.Items.Clear();
            List<string> apps = AppVolume.Apps();
            if (!string.IsNullOrEmpty(S.VolApp) && !apps.Contains(S.VolApp)) apps.Insert(0, S.VolApp);
            foreach (string a in apps) volApp.Items.Add(a);
            int idx = volApp.Items.IndexOf(S.VolApp);
            // Selects the saved app, or the first entry when the saved one is not listed; filling
            // keeps these selections from being saved.
            if (idx >= 0) volApp.SelectedIndex = idx; else if (volApp.Items.Count > 0) volApp.SelectedIndex = 0;
            filling = false;
            // Only when no app was saved yet does the first listed app become the saved choice.
            if (volApp.SelectedItem != null && string.IsNullOrEmpty(S.VolApp)) { S.VolApp = volApp.SelectedItem.ToString(); S.Save(); }
            // Because the saved app is inserted into apps above, this hint appears only when
            // nothing plays sound and no app was saved before.
            volState.Text = apps.Count == 0 ? L.T("Keine App spielt gerade Ton ab – App starten und aktualisieren.") : "";
        }

        /// <summary>
        /// Does nothing while locked or without a chosen app. AppVolume.Change gets dir * 0.1, so
        /// dir = 1 means plus ten percent; a negative result means the app has no active audio.
        /// </summary>
        public void ChangeVolume(int dir, bool fromHotkey) {
            if (!Unlocked || string.IsNullOrEmpty(S.VolApp)) return;
            int pct = AppVolume.Change(S.VolApp, dir * 0.1f);
            string msg = pct < 0 ? S.VolApp + ": " + L.T("spielt gerade keinen Ton") : S.VolApp + "  " + pct + " %";
            if (fromHotkey) Osd.Popup(dir > 0 ? "🔊" : "🔉", msg, pct < 0 ? Theme.Muted : Theme.Accent);
            else volState.Text = msg;
        }

        // -------------------------------------------------- Monitor
        void BuildMonitor() {
            Card c = LCard("Monitor direkt steuern", new Rectangle(16, 84, 572, 250), "");
            // Each slider runs from 0 to 100, starts at 50 and sends its value to the monitor on
            // change, except while monLoading is set during a read.
            monB = UiKit.Row(c, new Rectangle(6, 40, 560, 46), "Helligkeit (im Monitor)", 0, 100, 50, UiKit.Pct, delegate { if (!monLoading) Ddc.Set(Ddc.Brightness, (int)monB.Value); });
            monC = UiKit.Row(c, new Rectangle(6, 88, 560, 46), "Kontrast (im Monitor)", 0, 100, 50, UiKit.Pct, delegate { if (!monLoading) Ddc.Set(Ddc.Contrast, (int)monC.Value); });
            monS = UiKit.Row(c, new Rectangle(6, 136, 560, 46), "Schärfe (im Monitor)", 0, 100, 50, UiKit.Pct, delegate { if (!monLoading) Ddc.Set(Ddc.Sharpness, (int)monS.Value); });
            monState = Lbl("", new Rectangle(14, 190, 544, 56), Theme.Muted, 8.5f, false);
            c.Controls.Add(monState);

            Card h = LCard("HDR", new Rectangle(16, 346, 572, 104), "");
            hdrToggle = Row(h, 38, "Hotkey Strg + Alt + H", null, delegate(bool on) { S.HdrHotkeyOn = on; Hotkeys(); });
            Button tog = UiKit.AccentButton("HDR umschalten", new Rectangle(14, 64, 160, 28));
            hdrState = Lbl("", new Rectangle(186, 64, 280, 28), Theme.Muted, 9f, false);
            h.Controls.Add(hdrState);
            tog.Click += delegate { ToggleHdr(false); };
            h.Controls.Add(tog);
        }

        /// <summary>
        /// Reads monitor values in the background and applies them through SafeUi; the HDR state is
        /// read directly, before the monitor result arrives.
        /// </summary>
        void ReadMonitor() {
            monState.Text = L.T("Monitor wird gelesen …");
            Ddc.ReadAsync(delegate(int b, int ct, int sh) {
                SafeUi(delegate {
                    monLoading = true;
                    // A negative value means the monitor did not report that setting; the slider
                    // keeps its old value and is hidden below.
                    if (b >= 0) monB.Value = b;
                    if (ct >= 0) monC.Value = ct;
                    if (sh >= 0) monS.Value = sh;
                    monLoading = false;
                    monB.Visible = b >= 0; monC.Visible = ct >= 0; monS.Visible = sh >= 0;
                    // The "no answer" text appears only when both brightness and contrast failed;
                    // sharpness alone does not decide it.
                    monState.Text = b < 0 && ct < 0 ? L.T("Dein Monitor antwortet nicht. Im Monitor-Menü „DDC/CI“ einschalten (bei Laptops geht das nicht).") : L.T("Ändert die Werte direkt im Monitor – wie mit den Tasten am Monitor, nur schneller.");
                }); });
            bool? hdr = Hdr.State();
            // A null state means no HDR-capable display was found; otherwise the label says on or
            // off.
            hdrState.Text = hdr == null ? L.T("Kein HDR-Monitor gefunden") : L.T("HDR ist") + " " + (hdr.Value ? L.T("an") : L.T("aus"));
        }

        /// <summary>
        /// Toggles HDR and reports the resulting state; null from Hdr.Toggle means no HDR display.
        /// Hotkey calls show a popup, button clicks update the card label.
        /// </summary>
        public void ToggleHdr(bool fromHotkey) {
            if (!Unlocked) return;
            bool? on = Hdr.Toggle();
            string msg = on == null ? L.T("Kein HDR-Monitor gefunden") : "HDR " + (on.Value ? L.T("an") : L.T("aus"));
            if (fromHotkey) Osd.Popup("☀", msg, on == null ? Theme.Muted : Theme.Accent);
            else hdrState.Text = msg;
        }

        // ------------------------------------------------- System
        void BuildSystem() {
            Card ram = LCard("Speicher-Bereiniger", new Rectangle(16, 84, 572, 110), "");
            Button go = UiKit.AccentButton("Standby-Speicher leeren", new Rectangle(14, 40, 210, 34));
            // The purge runs synchronously on the UI thread, so Refresh paints the waiting text
            // first; a negative result means it was cancelled, otherwise it is the number of
            // megabytes freed.
            go.Click += delegate {
                ramState.Text = L.T("Wird geleert … (Windows fragt nach Admin)");
                ramState.Refresh();
                long mb = StandbyCleaner.PurgeElevated();
                ramState.Text = mb < 0 ? L.T("Abgebrochen") : L.T("Fertig") + ": +" + mb + " MB " + L.T("frei");
                if (mb >= 0) Sfx.Success();
            };
            ram.Controls.Add(go);
            ramState = Lbl("", new Rectangle(236, 40, 322, 34), Theme.Muted, 9f, false);
            ram.Controls.Add(ramState);
            ram.Controls.Add(Lbl("Gegen Ruckler nach langem Spielen: gibt Speicher frei, den Windows nur „vorsorglich“ belegt.", new Rectangle(14, 78, 544, 22), Theme.Muted, 8.5f, false));

            Card debloatCard = LCard("Windows-Debloat", new Rectangle(16, 206, 572, 290), "");
            // One toggle per tweak, in the same order as Debloat.Tweaks, because LoadToggles
            // matches them by index.
            tweakToggles = new Toggle[Debloat.Tweaks.Length];
            for (int i = 0; i < Debloat.Tweaks.Length; i++) {
                // Declared inside the loop body, so each toggle's callback keeps its own tweak.
                Debloat.Tweak t = Debloat.Tweaks[i];
                tweakToggles[i] = Row(debloatCard, 40 + i * 40, t.Title, t.Desc, delegate(bool on) { Debloat.Set(t, on, S); });
            }
            Button rm = Theme.MakeButton("Vorinstallierte Apps entfernen …", new Rectangle(14, 246, 260, 32));
            // The remover window is opened for the form that holds the system page.
            rm.Click += delegate { AppRemover.Open(hosts[TabSystem].FindForm()); };
            debloatCard.Controls.Add(rm);
            debloatCard.Controls.Add(Lbl("Alles umkehrbar (Schalter aus).", new Rectangle(284, 246, 274, 32), Theme.Muted, 8.5f, false));

            Card d = LCard("Treiber & Temperaturen", new Rectangle(16, 508, 572, 196), "");
            drvText = Lbl("", new Rectangle(14, 36, 380, 44), Theme.Text, 9f, false);
            d.Controls.Add(drvText);
            drvBtn = Theme.MakeButton("Treiber-Seite öffnen", new Rectangle(404, 40, 154, 32));
            // drvVendor stays empty until ReadDrivers has found a graphics card, so before that
            // the page URL is built from an empty vendor; start errors are swallowed.
            drvBtn.Click += delegate { try { System.Diagnostics.Process.Start(DriverCheck.Url(drvVendor)); } catch { } };
            d.Controls.Add(drvBtn);
            graph = new TempGraph { Bounds = new Rectangle(14, 86, 400, 96) };
            d.Controls.Add(graph);
            tempText = Lbl("", new Rectangle(424, 86, 134, 96), Theme.Muted, 8.5f, false);
            tempText.TextAlign = ContentAlignment.TopLeft;
            d.Controls.Add(tempText);
        }

        /// <summary>
        /// Shows free memory in GB with one decimal, for example 6144 MB as 6.0 (formatted by the
        /// current culture). Once a purge result beginning with the done text is shown, the timer
        /// no longer overwrites it.
        /// </summary>
        void UpdateRam() {
            long mb = StandbyCleaner.FreeMb();
            if (ramState != null && !ramState.Text.StartsWith(L.T("Fertig"))) ramState.Text = mb < 0 ? "" : L.T("Frei") + ": " + (mb / 1024.0).ToString("0.0") + " GB";
        }

        /// <summary>
        /// Shows the latest and peak sample of each series; an empty series or a negative value is
        /// printed as a dash.
        /// </summary>
        void UpdateTempText() {
            int gpu = TempLog.Gpu.Count > 0 ? TempLog.Gpu[TempLog.Gpu.Count - 1] : -1;
            int cpu = TempLog.Cpu.Count > 0 ? TempLog.Cpu[TempLog.Cpu.Count - 1] : -1;
            tempText.Text = "GPU: " + (gpu < 0 ? "–" : gpu + " °C") + "\nMax: " + (TempLog.Peak(TempLog.Gpu) < 0 ? "–" : TempLog.Peak(TempLog.Gpu) + " °C")
                + "\n\nCPU: " + (cpu < 0 ? "–" : cpu + " °C") + "\nMax: " + (TempLog.Peak(TempLog.Cpu) < 0 ? "–" : TempLog.Peak(TempLog.Cpu) + " °C");
        }

        /// <summary>
        /// Vendor of the card chosen by ReadDrivers, used to build the driver page address.
        /// </summary>
        string drvVendor = "";
        void ReadDrivers() {
            drvText.Text = L.T("Treiber wird gelesen …");
            UpdateTempText();
            // Runs the driver scan in the background and updates the labels through SafeUi.
            DriverCheck.ReadAsync(delegate(List<DriverCheck.Gpu> list) {
                SafeUi(delegate {
                    if (list.Count == 0) { drvText.Text = L.T("Keine Grafikkarte gefunden."); return; }
                    DriverCheck.Gpu g = list[0];
                    // Prefers the first card whose Vendor is one of the two listed strings, and
                    // otherwise keeps the first card found.
                    foreach (DriverCheck.Gpu x in list) if (x.Vendor == "nvidia" || x.Vendor == "amd") { g = x; break; }
                    drvVendor = g.Vendor;
                    string extra = "";
                    if (g.Date != null) {
                        // Age is counted in whole days from the driver date; above 90 days, say
                        // 120, the text recommends an update and turns to the warning colour,
                        // while 90 or fewer gets a check mark.
                        int days = (int)(DateTime.Now - g.Date.Value).TotalDays;
                        extra = "  ·  " + days + " " + L.T("Tage alt") + (days > 90 ? "  ·  " + L.T("Update empfohlen") : "  ✓");
                        drvText.ForeColor = days > 90 ? Color.FromArgb(245, 166, 35) : Theme.Text;
                    }
                    drvText.Text = g.Name + "\n" + L.T("Treiber") + " " + g.Nice + extra;
                }); });
        }

        // ------------------------------------------ Profile pro Spiel
        void BuildGames() {
            Card c = LCard("Profile pro Spiel", new Rectangle(16, 462, 572, 286), "");
            // Only stores the on/off flag; switching between profiles is done by GameProfiles.
            profToggle = Row(c, 38, "Automatisch umschalten", "Startet ein Spiel mit Profil, werden seine Farben + Crosshair aktiv. Danach kommt dein normaler Look zurück.", delegate(bool on) { S.ProfilesOn = on; S.Save(); });
            profList = MakeList(new Rectangle(14, 84, 544, 74));
            c.Controls.Add(profList);
            Button del = Theme.MakeButton("Profil löschen", new Rectangle(14, 166, 130, 30));
            // Removes the selected profile by its key, the name shown in the list, then refreshes
            // both lists.
            del.Click += delegate { if (profList.SelectedItem != null) { GameProfiles.Remove(profList.SelectedItem.ToString()); FillProfiles(); } };
            c.Controls.Add(del);
            c.Controls.Add(Lbl("Neu: Spiel starten, Farben + Crosshair einstellen, unten das Spiel wählen, speichern.", new Rectangle(154, 166, 404, 30), Theme.Muted, 8.5f, false));
            profApp = MakeCombo(new Rectangle(14, 204, 330, 28));
            c.Controls.Add(profApp);
            Button refr = Theme.MakeButton("Aktualisieren", new Rectangle(354, 203, 100, 30));
            refr.Click += delegate { FillProfiles(); };
            c.Controls.Add(refr);
            Button save = UiKit.AccentButton("Speichern", new Rectangle(464, 203, 94, 30));
            // Saves the current settings as the profile for the selected process; without a
            // selection the click does nothing.
            save.Click += delegate { if (profApp.SelectedItem == null) return; GameProfiles.Set(profApp.SelectedItem.ToString(), S); Sfx.Success(); FillProfiles(); };
            c.Controls.Add(save);
            profState = Lbl("", new Rectangle(14, 244, 544, 26), Theme.Accent, 9f, true);
            c.Controls.Add(profState);
        }

        /// <summary>
        /// Fills the profile list from GameProfiles.All and the process list from running processes
        /// that have a main window.
        /// </summary>
        void FillProfiles() {
            profList.Items.Clear();
            foreach (string e in GameProfiles.All.Keys) profList.Items.Add(e);
            List<string> procs = new List<string>();
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses()) {
                // This application's own process is left out and repeated names are listed once;
                // processes whose properties cannot be read are skipped by the catch.
                try { if (p.MainWindowHandle != IntPtr.Zero && p.Id != System.Diagnostics.Process.GetCurrentProcess().Id && !procs.Contains(p.ProcessName)) procs.Add(p.ProcessName); } catch { }
                // Every Process object from GetProcesses is disposed, including those that were
                // skipped.
                p.Dispose();
            }
            // Sorting ignores case, so names beginning with upper and lower case letters are mixed
            // alphabetically.
            procs.Sort(StringComparer.OrdinalIgnoreCase);
            profApp.Items.Clear();
            foreach (string e in procs) profApp.Items.Add(e);
            profState.Text = GameProfiles.ActiveExe.Length > 0 ? L.T("Aktiv") + ": " + GameProfiles.ActiveExe : L.T("Kein Profil aktiv");
        }

        // ------------------------------------------- Crosshair-Editor
        void BuildCrosshair() {
            Card c = LCard("Crosshair-Editor", new Rectangle(16, 84, 572, 330), "");
            pixels = new PixelGrid { Bounds = new Rectangle(14, 40, 272, 272) };
            c.Controls.Add(pixels);
            c.Controls.Add(Lbl("Linksklick = Pixel an, Rechtsklick = aus. Farbe wie auf der Crosshair-Seite.", new Rectangle(300, 40, 258, 40), Theme.Muted, 8.5f, false));
            Button use = UiKit.AccentButton("Als Crosshair nutzen", new Rectangle(300, 90, 258, 34));
            use.Click += delegate { UsePixels(); };
            c.Controls.Add(use);
            Button clear = Theme.MakeButton("Leeren", new Rectangle(300, 132, 124, 32));
            // Clearing creates a new Grid by Grid array, all off, and repaints.
            clear.Click += delegate { pixels.Px = new bool[CrosshairPixels.Grid, CrosshairPixels.Grid]; pixels.Invalidate(); };
            Button def = Theme.MakeButton("Standard", new Rectangle(434, 132, 124, 32));
            def.Click += delegate { pixels.Px = CrosshairPixels.Default(); pixels.Invalidate(); };
            c.Controls.Add(clear); c.Controls.Add(def);
            xState = Lbl("", new Rectangle(300, 176, 258, 60), Theme.Accent, 9f, true);
            c.Controls.Add(xState);

            Card v = LCard("Valorant-Crosshair-Code", new Rectangle(16, 426, 572, 150), "");
            v.Controls.Add(Lbl("Code aus Valorant (Einstellungen → Crosshair → Profil-Code kopieren) einfügen:", new Rectangle(14, 36, 544, 22), Theme.Muted, 8.5f, false));
            valoBox = MakeBox(new Rectangle(14, 62, 424, 28), false);
            v.Controls.Add(valoBox);
            Button apply = UiKit.AccentButton("Übernehmen", new Rectangle(448, 61, 110, 30));
            apply.Click += delegate {
                // A null result means the pasted text could not be read as a crosshair code; the
                // error text is red and the crosshair settings stay unchanged.
                CrosshairSpec t = ValorantCode.Parse(valoBox.Text);
                if (t == null) { xState.Text = ""; valoState.Text = L.T("Das ist kein gültiger Valorant-Code."); valoState.ForeColor = Color.FromArgb(239, 68, 68); return; }
                // A valid code replaces the crosshair, switches it on, redraws the look and then
                // saves.
                S.Crosshair = t; S.CrosshairOn = true; app.ReloadLook(); S.Save(); Sfx.Success();
                valoState.Text = L.T("Übernommen – auf der Crosshair-Seite kannst du es noch anpassen."); valoState.ForeColor = Theme.Accent;
            };
            v.Controls.Add(apply);
            valoState = Lbl("", new Rectangle(14, 100, 544, 34), Theme.Accent, 9f, true);
            v.Controls.Add(valoState);
        }

        /// <summary>
        /// Refuses an empty grid, saves the pixel image with the current tint and then switches the
        /// crosshair to that image by setting the fixed Style and Size values.
        /// </summary>
        void UsePixels() {
            bool any = false;
            foreach (bool b in pixels.Px) any |= b;
            if (!any) { xState.Text = L.T("Erst ein paar Pixel malen."); return; }
            if (!CrosshairPixels.Save(pixels.Px, S.Crosshair.Tint)) { xState.Text = L.T("Speichern ging nicht."); return; }
            // The changed values are set on the result of Clone and then assigned back to
            // S.Crosshair.
            CrosshairSpec c = S.Crosshair.Clone();
            c.Style = 16;
            c.Size = 7.5;
            S.Crosshair = c; S.CrosshairOn = true; app.ReloadLook(); S.Save(); Sfx.Success();
            xState.Text = L.T("Fertig – dein Crosshair ist aktiv.");
        }

        // -------------------------------------------------- Cloud/Teilen
        void BuildCloud() {
            Card share = LCard("Setup teilen", new Rectangle(16, 84, 572, 250), "");
            share.Controls.Add(Lbl("Dein Farb-Tuning + Crosshair als Code – Freunde fügen ihn ein und haben dein Setup.", new Rectangle(14, 36, 544, 22), Theme.Muted, 8.5f, false));
            Button mk = UiKit.AccentButton("Code erstellen + kopieren", new Rectangle(14, 64, 230, 32));
            // Builds the share code from the current settings and copies it; clipboard errors are
            // swallowed, leaving the success text unset.
            mk.Click += delegate {
                shareOut.Text = LookData.ToCode(S);
                // ClipHistory.Ignore is set to the history flag right before this application
                // writes to the clipboard.
                try { ClipHistory.Ignore = S.ClipOn; Clipboard.SetText(shareOut.Text); shareState.Text = L.T("Kopiert ✓"); } catch { }
            };
            share.Controls.Add(mk);
            shareOut = MakeBox(new Rectangle(254, 66, 304, 28), true);
            share.Controls.Add(shareOut);
            share.Controls.Add(Lbl("Code von jemand anderem:", new Rectangle(14, 112, 544, 22), Theme.Muted, 8.5f, false));
            shareIn = MakeBox(new Rectangle(14, 138, 424, 28), false);
            share.Controls.Add(shareIn);
            Button load = Theme.MakeButton("Laden", new Rectangle(448, 137, 110, 30));
            load.Click += delegate {
                string json = LookData.FromCode(shareIn.Text);
                // Two checks: the code must decode to JSON and that JSON must be accepted by
                // LookData.Apply; the look is reloaded and saved only after both pass.
                if (json == null || !LookData.Apply(json, S)) { shareState.Text = L.T("Das ist kein gültiger Setup-Code."); return; }
                app.ReloadLook(); S.Save(); Sfx.Success(); shareState.Text = L.T("Setup übernommen ✓");
            };
            share.Controls.Add(load);
            shareState = Lbl("", new Rectangle(14, 180, 544, 50), Theme.Accent, 9f, true);
            share.Controls.Add(shareState);

            Card cloud = LCard("Cloud-Sync", new Rectangle(16, 346, 572, 180), "");
            cloud.Controls.Add(Lbl("Speichert ALLE Einstellungen an deinem Code. Neuer PC? Mit dem Code anmelden, runterladen – fertig.", new Rectangle(14, 36, 544, 34), Theme.Muted, 8.5f, false));
            Button up = UiKit.AccentButton("Hochladen", new Rectangle(14, 78, 160, 34));
            // The upload runs on the UI thread; a null result means success, and any other value
            // is an error key passed through L.T.
            up.Click += delegate {
                cloudState.Text = L.T("Lädt hoch …"); cloudState.Refresh();
                string err = CloudSync.Upload(S);
                cloudState.Text = err == null ? L.T("Gespeichert ✓") + "  " + DateTime.Now.ToString("HH:mm") : L.T(err);
                if (err == null) Sfx.Success(); else Sfx.Error();
            };
            Button dl = Theme.MakeButton("Runterladen", new Rectangle(184, 78, 160, 34));
            // Download returns a file path or null with an error; the file is imported as settings
            // and then deleted.
            dl.Click += delegate {
                cloudState.Text = L.T("Lädt …"); cloudState.Refresh();
                string err;
                string path = CloudSync.Download(out err);
                if (path == null) { cloudState.Text = L.T(err); Sfx.Error(); return; }
                // The finally block deletes the downloaded file even when the import throws, and a
                // failed delete is ignored.
                try { app.ImportSettings(path); } finally { try { System.IO.File.Delete(path); } catch { } }
                cloudState.Text = L.T("Einstellungen geladen ✓"); Sfx.Success();
            };
            cloud.Controls.Add(up); cloud.Controls.Add(dl);
            cloudState = Lbl("", new Rectangle(14, 124, 544, 40), Theme.Accent, 9f, true);
            cloud.Controls.Add(cloudState);

            Card design = LCard("Exklusive Themes", new Rectangle(16, 538, 572, 90), "");
            // Theme buttons sit side by side, 136 px apart; the third one starts at x = 14 + 2 *
            // 136 = 286.
            for (int i = 0; i < Theme.LightPresets.Length; i++) {
                // Declared inside the loop, so each button's handler applies its own preset.
                ThemePreset p = Theme.LightPresets[i];
                FancyButton b = new FancyButton(p.Name, false) { Bounds = new Rectangle(14 + i * 136, 38, 128, 38) };
                b.Click += delegate {
                    app.ApplyDesign(delegate { Theme.SetPreset(p.Name); });
                };
                design.Controls.Add(b);
            }
        }

        // ------------------------------------------- Live-Wallpaper/Komfort
        void BuildDesktop() {
            Card w = LCard("Live-Wallpaper", new Rectangle(16, 84, 572, 150), "");
            wallToggle = Row(w, 40, "Animierter Desktop-Hintergrund", "Pausiert automatisch, wenn ein Spiel oder Vollbild läuft – kostet beim Zocken nichts.", delegate(bool on) { SetWallpaper(on); });
            string[] names = new string[LiveWallpaper.Modes.Length];
            // Mode names are looked up in BackgroundFX.Names using each mode value, so the segment
            // order matches LiveWallpaper.Modes.
            for (int i = 0; i < names.Length; i++) names[i] = BackgroundFX.Names[LiveWallpaper.Modes[i]];
            wallMode = new Segmented(names) { Bounds = new Rectangle(14, 86, 544, 30) };
            // Ignored while loadingToggles is set; otherwise the chosen mode is saved and applied
            // right away.
            wallMode.SelectedChanged += delegate { if (loadingToggles) return; S.LiveWallMode = LiveWallpaper.Modes[wallMode.SelectedIndex]; S.Save(); LiveWallpaper.SetMode(S.LiveWallMode); };
            w.Controls.Add(wallMode);
            wallState = Lbl("", new Rectangle(14, 122, 544, 20), Color.FromArgb(245, 166, 35), 8.5f, true);
            w.Controls.Add(wallState);

            Card com = LCard("Komfort", new Rectangle(16, 246, 572, 230), "");
            // Saves the flag and then starts or stops sorting with the current settings.
            sortToggle = Row(com, 40, "Desktop automatisch aufräumen", "Neue Dateien auf dem Desktop landen sofort im richtigen Ordner (Einstellungen wie unter Desktop).", delegate(bool on) { S.AutoSortOn = on; S.Save(); AutoSort.Set(S, on); });
            // Turning history on or off also refills the list, which shows a note instead of
            // entries while it is off.
            clipToggle = Row(com, 84, "Zwischenablage-Verlauf", "Merkt sich die letzten 30 kopierten Texte (nur im Speicher, wird nie gespeichert).", delegate(bool on) { S.ClipOn = on; S.Save(); ClipHistory.Set(on); FillClips(); });
            focusToggle = Row(com, 128, "Fokus-Modus", "Keine Windows-Benachrichtigungen, Taskleiste blendet sich aus.", delegate(bool on) { FocusMode.Set(on); });
            focusKey = Row(com, 172, "Fokus-Modus per Strg + Alt + F", null, delegate(bool on) { S.FocusHotkeyOn = on; Hotkeys(); });
            sortState = Lbl("", new Rectangle(14, 202, 544, 20), Theme.Accent, 8.5f, false);
            com.Controls.Add(sortState);

            Card clip = LCard("Zwischenablage", new Rectangle(16, 488, 572, 120), "");
            clipList = MakeList(new Rectangle(14, 36, 544, 74));
            // Copies back the clicked entry; the index check keeps the placeholder lines from
            // being used, since they appear only when ClipHistory.Items is empty or the history is
            // off.
            clipList.Click += delegate {
                int i = clipList.SelectedIndex;
                if (i >= 0 && i < ClipHistory.Items.Count) { ClipHistory.CopyBack(ClipHistory.Items[i]); Osd.Popup("📋", L.T("Kopiert"), Theme.Accent); }
            };
            clip.Controls.Add(clipList);
            // The refill is posted through SafeUi so the list box is only changed on the UI
            // context.
            ClipHistory.Changed += delegate { SafeUi(FillClips); };
        }

        /// <summary>
        /// Saves the requested state first. If starting fails, the error is shown in the card and a
        /// popup, the setting is set back to off, and the toggle is turned off with loadingToggles
        /// set so this method is not called again.
        /// </summary>
        void SetWallpaper(bool on) {
            S.LiveWallOn = on; S.Save();
            if (!on) { LiveWallpaper.Stop(); wallState.Text = ""; return; }
            string err = LiveWallpaper.Start(S.LiveWallMode);
            wallState.Text = err == null ? "" : L.T(err);
            if (err != null) { Osd.Popup("🌌", L.T(err), Theme.Muted); S.LiveWallOn = false; S.Save(); loadingToggles = true; wallToggle.On = false; loadingToggles = false; }
        }

        /// <summary>
        /// Does nothing before the desktop tab exists. Each entry is shown on one line, and texts
        /// over 90 characters are cut: a 120-character copy shows its first 90 characters and an
        /// ellipsis.
        /// </summary>
        void FillClips() {
            if (clipList == null) return;
            clipList.Items.Clear();
            if (!S.ClipOn) { clipList.Items.Add(L.T("Verlauf ist aus (oben einschalten).")); return; }
            foreach (string text in ClipHistory.Items) {
                string t = text.Replace("\r", " ").Replace("\n", " ").Trim();
                clipList.Items.Add(t.Length > 90 ? t.Substring(0, 90) + "…" : t);
            }
            // With history on but empty, a note takes the place of entries.
            if (ClipHistory.Items.Count == 0) clipList.Items.Add(L.T("Noch nichts kopiert."));
        }

        /// <summary>
        /// Does nothing while locked. Flips focus mode, shows the new state in a popup and updates
        /// the toggle without firing its callback.
        /// </summary>
        public void ToggleFocus() {
            if (!Unlocked) return;
            FocusMode.Set(!FocusMode.Active);
            Osd.Popup("🎯", L.T(FocusMode.Active ? "Fokus-Modus an" : "Fokus-Modus aus"), FocusMode.Active ? Theme.Accent : Theme.Muted);
            if (focusToggle != null) { loadingToggles = true; focusToggle.On = FocusMode.Active; loadingToggles = false; }
        }

        public void StartServices() {
            // At start the four desktop service flags are switched off, and settings are saved
            // only when at least one was on.
            if (S.LiveWallOn || S.AutoSortOn || S.ClipOn || S.FocusHotkeyOn) {
                S.LiveWallOn = false; S.AutoSortOn = false; S.ClipOn = false; S.FocusHotkeyOn = false;
                S.Save();
            }
            // Desktop immer in Ruhe lassen
            StopServices();
        }

        /// <summary>
        /// Each service is stopped in its own try block, so one that throws does not keep the
        /// others running.
        /// </summary>
        public static void StopServices() {
            try { LiveWallpaper.Stop(); } catch { }
            try { AutoSort.Stop(); } catch { }
            try { ClipHistory.Set(false); } catch { }
            try { FocusMode.Set(false); } catch { }
        }

        // -------------------------------------------------- Temperatur-Verlauf
        class TempGraph : Control {
            /// <summary>
            /// Draws the CPU and GPU temperature history as two lines on a fixed scale from 20 to
            /// 100 °C, with guide lines at 40, 60 and 80 °C.
            /// </summary>
            public TempGraph() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Theme.Card; }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(Theme.Mix(Theme.Card, Theme.Back, 0.5))) g.FillRectangle(b, ClientRectangle);
                using (Pen pen = new Pen(Color.FromArgb(40, Theme.Muted)))
                    for (int t = 40; t <= 80; t += 20) {
                        // Maps a temperature to a y position with 4 px margins: at a height of 96,
                        // 60 °C gives 96 - 4 - 40 / 80 * 88 = 48.
                        float y = Height - 4 - (t - 20) / 80f * (Height - 8);
                        g.DrawLine(pen, 0, y, Width, y);
                    }
                Draw(g, TempLog.Cpu, Color.FromArgb(160, Theme.Muted));
                // The GPU line is drawn after the CPU line, so it lies on top where they cross.
                Draw(g, TempLog.Gpu, Theme.Accent);
                // Until the GPU series has two samples, a note is shown instead of a line.
                if (TempLog.Gpu.Count < 2) TextRenderer.DrawText(g, L.T("Sammelt Daten … (alle 5 Sek.)"), Font, ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            /// <summary>
            /// Spreads the samples over the full width as if there were TempLog.Max of them, so a
            /// short series fills only the left part. Negative samples are skipped and values are
            /// clamped to 20–100 °C, so 110 °C is drawn at the top edge.
            /// </summary>
            void Draw(Graphics g, List<int> data, Color c) {
                if (data.Count < 2) return;
                List<PointF> pts = new List<PointF>();
                for (int i = 0; i < data.Count; i++) {
                    if (data[i] < 0) continue;
                    float x = i * (Width - 1) / (TempLog.Max - 1f);
                    float y = Height - 4 - Math.Max(0, Math.Min(80, data[i] - 20)) / 80f * (Height - 8);
                    pts.Add(new PointF(x, y));
                }
                // A line needs at least two points, even after negative samples were skipped.
                if (pts.Count < 2) return;
                using (Pen pen = new Pen(c, 2f)) g.DrawLines(pen, pts.ToArray());
            }
        }

        // -------------------------------------------------- Pixel-Editor
        class PixelGrid : Control {
            /// <summary>
            /// Grid of pixels indexed [x, y], starting from the default crosshair; the Clear and
            /// Default buttons replace it and then repaint.
            /// </summary>
            public bool[,] Px = CrosshairPixels.Default();

            public PixelGrid() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Cross;
            }

            /// <summary>
            /// Cells are square and sized from the shorter side, so in a non-square control part of
            /// the area lies outside the grid.
            /// </summary>
            float Cell { get { return Math.Min(Width, Height) / (float)CrosshairPixels.Grid; } }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                float s = Cell;
                using (SolidBrush bg = new SolidBrush(Theme.Mix(Theme.Card, Theme.Back, 0.6))) g.FillRectangle(bg, ClientRectangle);
                using (SolidBrush b = new SolidBrush(Theme.Accent))
                using (Pen grid = new Pen(Color.FromArgb(35, Theme.Muted)))
                    for (int x = 0; x < CrosshairPixels.Grid; x++)
                        for (int y = 0; y < CrosshairPixels.Grid; y++) {
                            // Set pixels are filled inset by one pixel, so the grid lines stay
                            // visible around them.
                            if (Px[x, y]) g.FillRectangle(b, x * s + 1, y * s + 1, s - 2, s - 2);
                            g.DrawRectangle(grid, x * s, y * s, s, s);
                        }
                // Mittelpunkt markieren
                int mid = CrosshairPixels.Grid / 2;
                // Outlines the centre cell; with an odd Grid it is the middle cell, with an even
                // one the cell just right of and below the centre.
                using (Pen p = new Pen(Color.FromArgb(90, Theme.Muted))) g.DrawRectangle(p, mid * s, mid * s, s, s);
            }

            /// <summary>
            /// Left button turns a cell on and right button turns it off; other buttons and points
            /// outside the grid are ignored, and repainting happens only when a cell actually
            /// changes.
            /// </summary>
            void PaintAt(MouseEventArgs e) {
                if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right) return;
                int x = (int)Math.Floor(e.X / Cell), y = (int)Math.Floor(e.Y / Cell);
                if (x < 0 || y < 0 || x >= CrosshairPixels.Grid || y >= CrosshairPixels.Grid) return;
                bool on = e.Button == MouseButtons.Left;
                if (Px[x, y] == on) return;
                Px[x, y] = on;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); PaintAt(e); }
            /// <summary>
            /// Handling mouse move as well lets the user paint or erase by dragging with a button
            /// held.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); PaintAt(e); }
        }
    }
}

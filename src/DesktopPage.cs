/*
 * Builds a settings page with three sections chosen by a segmented control: the taskbar look with
 * the Windows transparency switch, desktop tidying, and a comfort section that LightPage fills in.
 * Each option writes its value into app.Settings and saves it, and taskbar changes then go through
 * ApplyTaskbar to TaskbarFx. RefreshState copies the settings and the registry back into the
 * controls under the loading flag, so those writes do not echo back. Tidying asks DesktopCleaner
 * for a plan, then previews, runs or undoes it and reports the counts in the result label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Norneto
{
    /// <summary>Desktop-Seite: durchsichtige Taskleiste, Desktop aufräumen und die Light-Komfort-Funktionen.</summary>
    internal class DesktopPage : GlowPage
    {
        /// <summary>
        /// Per-user registry key whose EnableTransparency DWORD the Windows-Transparenz card reads
        /// and writes.
        /// </summary>
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        private readonly IApp app;
        private readonly Segmented section;
        /// <summary>
        /// Controls of section 0 and section 1. ShowSection makes only the list at the selected
        /// index visible, and section 2 has no list here.
        /// </summary>
        private readonly List<Control>[] groups = { new List<Control>(), new List<Control>() };
        private readonly Toggle tbToggle, winTransparency;
        private readonly Segmented tbMode;
        private readonly SliderRow tbOpacity;
        private readonly CheckBox tbAccent, tbMaxNormal;
        private readonly CheckBox keepLinks, keepFolders, oneFolder;
        private readonly Button undoButton;
        private readonly Label result;
        /// <summary>
        /// True while RefreshState pushes stored values into the controls. Change handlers check
        /// it, either directly or through ApplyTaskbar, so during that time they neither store nor
        /// apply anything.
        /// </summary>
        private bool loading;

        private Settings S { get { return app.Settings; } }

        public DesktopPage(IApp app)
        {
            this.app = app;
            UiKit.Header(this, "Desktop", "Bequemlichkeiten für Windows – dein Spiel wird nie angefasst.");

            // ---- Taskleiste ----------------------------------------------
            int first = Controls.Count;
            Card tb = UiKit.AddCard(this, "Durchsichtige Taskleiste", new Rectangle(16, 84, 572, 356), null);
            tb.Controls.Add(Lbl("Einschalten", new Rectangle(14, 40, 400, 26), Theme.Text, true));
            tbToggle = new Toggle { Location = new Point(486, 38) };
            // This handler and the segment handler do not check loading themselves. While loading,
            // ApplyTaskbar returns early, so only the settings field is set.
            tbToggle.Toggled += delegate { S.TbOn = tbToggle.On; ApplyTaskbar(); };
            tb.Controls.Add(tbToggle);
            tb.Controls.Add(Lbl("Look", new Rectangle(14, 80, 120, 30), Theme.Text, true));
            // Index = TbMode: 0 klar, 1 Blur, 2 Acryl, 3 Farbe.
            tbMode = new Segmented("Transparent", "Blur", "Acryl", "Farbe") { Bounds = new Rectangle(134, 80, 424, 30) };
            tbMode.SelectedChanged += delegate { S.TbMode = tbMode.SelectedIndex; ApplyTaskbar(); };
            tb.Controls.Add(tbMode);
            // The slider value is rounded to a whole percent before it is stored as an int.
            tbOpacity = UiKit.Row(tb, new Rectangle(6, 120, 560, 46), "Deckkraft (Acryl / Farbe)", 0, 100, 40, UiKit.Pct,
                delegate { if (!loading) { S.TbOpacity = (int)Math.Round(tbOpacity.Value); ApplyTaskbar(); } });
            tbAccent = UiKit.Check("Akzentfarbe statt Schwarz", new Point(16, 176), Theme.Card);
            tbAccent.CheckedChanged += delegate { if (!loading) { S.TbAccent = tbAccent.Checked; ApplyTaskbar(); } };
            tb.Controls.Add(tbAccent);
            tbMaxNormal = UiKit.Check("Normal, wenn ein Fenster maximiert ist", new Point(16, 206), Theme.Card);
            tbMaxNormal.CheckedChanged += delegate { if (!loading) { S.TbMaxNormal = tbMaxNormal.Checked; ApplyTaskbar(); } };
            tb.Controls.Add(tbMaxNormal);
            tb.Controls.Add(Lbl("Wird beim Beenden von Norneto automatisch wieder normal.", new Rectangle(14, 240, 544, 22), Theme.Muted, false));
            // The build check runs once at construction and decides whether the warning label
            // exists at all.
            if (IsWindows11())
                tb.Controls.Add(Lbl("Hinweis: Auf deinem Windows 11 klappt der Effekt evtl. nur teilweise. Norneto hängt sich absichtlich nicht in den Explorer (wie TranslucentTB), damit kein Virenscanner anschlägt. Unten kannst du die Windows-Transparenz zusätzlich einschalten.",
                    new Rectangle(14, 266, 544, 76), Color.FromArgb(245, 166, 35), false));

            Card win = UiKit.AddCard(this, "Windows-Transparenz", new Rectangle(16, 452, 572, 110), null);
            win.Controls.Add(Lbl("Transparenz-Effekte von Windows", new Rectangle(14, 40, 440, 26), Theme.Text, true));
            win.Controls.Add(Lbl("Taskleiste, Startmenü und Fenster leicht durchsichtig (Einstellung von Windows selbst).",
                new Rectangle(14, 68, 460, 34), Theme.Muted, false));
            winTransparency = new Toggle { Location = new Point(486, 38) };
            // This switch writes the registry directly rather than Settings, so it is not saved
            // with the other options.
            winTransparency.Toggled += delegate { SetTransparency(winTransparency.On); };
            win.Controls.Add(winTransparency);
            // Every control added to the page since first, here the two cards, forms the taskbar
            // section.
            for (int i = first; i < Controls.Count; i++) groups[0].Add(Controls[i]);

            // ---- Aufräumen -----------------------------------------------
            first = Controls.Count;
            // This card has the same position as the taskbar card, and ShowSection keeps only one
            // of them visible.
            Card clean = UiKit.AddCard(this, "Desktop aufräumen", new Rectangle(16, 84, 572, 420), null);
            clean.Controls.Add(Lbl("Sortiert die Dateien auf deinem Desktop in Ordner (Bilder, Videos, Dokumente …). Es wird nichts gelöscht und du kannst alles mit einem Klick rückgängig machen.",
                new Rectangle(14, 38, 544, 40), Theme.Muted, false));
            keepLinks = DeskCheck(clean, "Verknüpfungen auf dem Desktop lassen", 88, delegate (bool v) { S.DeskKeepLinks = v; });
            keepFolders = DeskCheck(clean, "Ordner auf dem Desktop lassen", 118, delegate (bool v) { S.DeskKeepFolders = v; });
            oneFolder = DeskCheck(clean, "Alles in einen Ordner „Aufgeräumt“ packen", 148, delegate (bool v) { S.DeskOneFolder = v; });

            Button preview = Theme.MakeButton("Vorschau", new Rectangle(14, 190, 130, 36));
            preview.Click += delegate { Preview(); };
            Button run = UiKit.AccentButton("Aufräumen", new Rectangle(152, 190, 130, 36));
            run.Click += delegate { Clean(); };
            undoButton = Theme.MakeButton("Rückgängig", new Rectangle(290, 190, 130, 36));
            undoButton.Click += delegate { Undo(); };
            Button open = Theme.MakeButton("Ordner öffnen", new Rectangle(428, 190, 130, 36));
            open.Click += delegate { DesktopCleaner.OpenFolder(S.DeskOneFolder); };
            clean.Controls.AddRange(new Control[] { preview, run, undoButton, open });
            result = new Label
            {
                ForeColor = Theme.Accent, BackColor = Theme.Card, Font = new Font("Segoe UI Semibold", 9.5f),
                Bounds = new Rectangle(14, 240, 544, 166)
            };
            clean.Controls.Add(result);
            // The tidying card goes into groups[1]. The section selector is added after both lists
            // are filled, so it belongs to no group and stays visible in every section.
            for (int i = first; i < Controls.Count; i++) groups[1].Add(Controls[i]);

            section = new Segmented("Taskleiste", "Aufräumen", "✦ Komfort") { Bounds = new Rectangle(250, 18, 338, 30) };
            section.SelectedChanged += delegate { ShowSection(section.SelectedIndex); };
            Controls.Add(section);

            // Abschnitt 2 baut LightPage (Tab 4: Live-Wallpaper, Komfort, Zwischenablage).
            if (LightPage.Instance != null) LightPage.Instance.Build(LightPage.TabComfort, this);
            // Controls are filled only once all of them exist. ShowSection(0) then hides
            // everything outside the taskbar section.
            RefreshState();
            ShowSection(0);
        }

        private static Label Lbl(string text, Rectangle r, Color c, bool bold)
        {
            return new Label
            {
                Text = text, ForeColor = c, BackColor = Theme.Card, Bounds = r,
                Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", bold ? 9.5f : 8.5f),
                TextAlign = bold ? ContentAlignment.MiddleLeft : ContentAlignment.TopLeft
            };
        }

        /// <summary>
        /// Creates one tidying option at the given y, hooks its handler and adds it to the card.
        /// The set callback only writes the chosen settings field, and saving is done here.
        /// </summary>
        private CheckBox DeskCheck(Card card, string text, int y, Action<bool> set)
        {
            CheckBox c = UiKit.Check(text, new Point(16, y), Theme.Card);
            // AutoSort liest diese Schalter beim Einsortieren, darum sofort speichern.
            c.CheckedChanged += delegate { if (!loading) { set(c.Checked); S.Save(); } };
            card.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Layout is suspended while visibility flips so that the page redraws once. For index 2
        /// both groups are hidden and LightPage is asked to show its comfort tab. For 0 or 1
        /// LightPage is asked to hide it.
        /// </summary>
        private void ShowSection(int index)
        {
            SuspendLayout();
            for (int g = 0; g < groups.Length; g++)
                foreach (Control c in groups[g]) c.Visible = g == index;
            if (LightPage.Instance != null) LightPage.Instance.Show(LightPage.TabComfort, index == 2);
            ResumeLayout();
            Invalidate();
        }

        /// <summary>Schalter neu aus den Einstellungen und aus Windows lesen (z. B. nach Import oder Cloud-Sync).</summary>
        public void RefreshState()
        {
            // Set before any control is touched, so the change handlers do not write back or save.
            loading = true;
            tbToggle.On = S.TbOn;
            tbMode.SelectedIndex = S.TbMode;
            tbOpacity.Value = S.TbOpacity;
            tbAccent.Checked = S.TbAccent;
            tbMaxNormal.Checked = S.TbMaxNormal;
            keepLinks.Checked = S.DeskKeepLinks;
            keepFolders.Checked = S.DeskKeepFolders;
            oneFolder.Checked = S.DeskOneFolder;
            // Read from the registry, not from Settings, because the value lives in Windows and
            // can change outside this page.
            winTransparency.On = ReadTransparency();
            loading = false;
            // Undo is offered only while DesktopCleaner still reports moves to revert.
            undoButton.Enabled = DesktopCleaner.UndoCount > 0;
            // Re-shows the comfort tab when it is the section on screen.
            if (section != null && section.SelectedIndex == 2 && LightPage.Instance != null) LightPage.Instance.Show(LightPage.TabComfort, true);
        }

        private void ApplyTaskbar()
        {
            // Saving before applying keeps the stored settings in step with what TaskbarFx
            // receives.
            if (loading) return;
            S.Save();
            TaskbarFx.FromSettings(S);
        }

        private static bool ReadTransparency()
        {
            try
            {
                // A missing key counts as on, the same as a missing value, and any registry error
                // also reads as on.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
                {
                    // Fehlt der Wert, hat Windows die Transparenz an.
                    return k == null || Convert.ToInt32(k.GetValue("EnableTransparency", 1)) != 0;
                }
            }
            catch { return true; }
        }

        private void SetTransparency(bool on)
        {
            try
            {
                // CreateSubKey opens the key or creates it, and any failure is swallowed by the
                // empty catch.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(PersonalizeKey))
                    k.SetValue("EnableTransparency", on ? 1 : 0, RegistryValueKind.DWord);
            }
            catch { }
            // Reading the value back makes the toggle show the real registry state, so a write
            // that failed flips the toggle back.
            winTransparency.On = ReadTransparency();
        }

        private static bool IsWindows11()
        {
            try
            {
                object build = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", null);
                int n;
                // Windows 11 builds start at 22000. A missing or non-numeric value, or any
                // exception, counts as not Windows 11.
                return build != null && int.TryParse(build.ToString(), out n) && n >= 22000;
            }
            catch { return false; }
        }

        private List<DesktopCleaner.Move> Plan()
        {
            // The plan depends only on the three stored tidying options, which DeskCheck saves as
            // soon as they change.
            return DesktopCleaner.Plan(S.DeskKeepLinks, S.DeskKeepFolders, S.DeskOneFolder);
        }

        private void Preview()
        {
            List<DesktopCleaner.Move> plan;
            // Any exception while planning becomes a message in the result label instead of
            // propagating.
            try { plan = Plan(); }
            catch { result.Text = "Desktop konnte nicht gelesen werden."; return; }
            if (plan.Count == 0) { result.Text = "Dein Desktop ist schon aufgeräumt. ✓"; return; }
            // Counts are keyed by category name. Categories with no entry in counts are left out
            // of the summary.
            Dictionary<string, int> counts = DesktopCleaner.Count(plan);
            var parts = new List<string>();
            // Kategorien in der festen Reihenfolge von DesktopCleaner.Cats.
            foreach (DesktopCleaner.Cat c in DesktopCleaner.Cats)
            {
                int n;
                if (counts.TryGetValue(c.Name, out n)) parts.Add(c.Name + ": " + n);
            }
            // For three files, two in one category and one in another, this shows "3 Dateien
            // werden einsortiert." followed by a line such as "A: 2   ·   B: 1". A single file
            // gets the singular text.
            result.Text = plan.Count + (plan.Count == 1 ? " Datei wird einsortiert." : " Dateien werden einsortiert.")
                + "\n\n" + string.Join("   ·   ", parts.ToArray());
        }

        private void Clean()
        {
            List<DesktopCleaner.Move> plan;
            try { plan = Plan(); }
            catch { result.Text = "Desktop konnte nicht gelesen werden."; return; }
            // Same early exits as Preview, so nothing is moved when planning fails or the plan is
            // empty.
            if (plan.Count == 0) { result.Text = "Dein Desktop ist schon aufgeräumt. ✓"; return; }
            int skipped;
            // Run returns how many files were moved and reports the skipped ones through the out
            // parameter.
            int done = DesktopCleaner.Run(plan, out skipped);
            result.Text = done + " einsortiert"
                + (skipped > 0 ? ", " + skipped + " übersprungen (gerade geöffnet?)" : "")
                + ". Rückgängig geht jederzeit.";
            // Checked again because a run can create undo entries.
            undoButton.Enabled = DesktopCleaner.UndoCount > 0;
        }

        private void Undo()
        {
            int failed;
            // Undo returns how many moves were reverted and reports the failed ones through the
            // out parameter.
            int done = DesktopCleaner.Undo(out failed);
            result.Text = done + " zurück auf den Desktop"
                + (failed > 0 ? ", " + failed + " gingen nicht (gerade geöffnet?)" : "");
            undoButton.Enabled = DesktopCleaner.UndoCount > 0;
        }
    }
}

/*
 * Lists the programs that start with Windows and lets the user switch each one on or off without
 * deleting anything. Read collects entries from the Run keys of the current user and the local
 * machine and from the user's Startup folder. It reads each entry's on/off state from the matching
 * StartupApproved key. Fill rebuilds one row with a toggle per entry, and a toggle calls Set,
 * which writes a new StartupApproved value under the current user. The constructor only builds the
 * empty card, so the list appears once Fill is called, and the refresh button calls it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Norneto
{
    // Programme, die mit Windows starten
    internal class AutostartSection
    {
        /// <summary>
        /// Run holds the commands, and the two StartupApproved keys hold only the on/off flags. One
        /// is for Run values and one is for Startup folder files, each keyed by the same value name
        /// or file name.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ApprovedRun = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string ApprovedFolder = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

        private readonly SlimScroll scroll;
        private readonly Label info;
        public bool Showing;
        /// <summary>
        /// Rows live in the scroll control's content panel, which Fill clears and refills.
        /// </summary>
        private Panel list { get { return scroll.Content; } }

        public AutostartSection(GlowPage page, Action<Control> register)
        {
            Card card = UiKit.AddCard(page, "Autostart-Programme", new Rectangle(16, 84, 572, 600));
            register(card);

            card.Controls.Add(new Label { Text = "Weniger Programme beim Start = schnellerer PC und mehr freier RAM. Nichts wird gelöscht – nur an/aus.",
                ForeColor = Theme.Muted, BackColor = Theme.Card, Font = new Font("Segoe UI", 8.5f), Bounds = new Rectangle(14, 36, 544, 32) });

            scroll = new SlimScroll(card, new Rectangle(12, 72, 548, 472));

            info = new Label { ForeColor = Theme.Accent, BackColor = Theme.Card, Font = new Font("Segoe UI Semibold", 8.5f),
                Bounds = new Rectangle(14, 556, 380, 30), TextAlign = ContentAlignment.MiddleLeft };
            card.Controls.Add(info);
            Button btn = Theme.MakeButton("Aktualisieren", new Rectangle(420, 556, 138, 30));
            btn.Click += (s, e) => Fill();
            card.Controls.Add(btn);
        }

        public void Fill()
        {
            // Layout numbers below are for a 548-pixel-wide view and are scaled by s. An 822-pixel
            // clip gives s = 1.5, so a row becomes 792 by 72 pixels.
            float s = scroll.Clip.Width / 548f;
            list.SuspendLayout();
            // Children are copied out first so the collection can be cleared before each old row
            // is disposed.
            var kids = new Control[list.Controls.Count];
            list.Controls.CopyTo(kids, 0);
            list.Controls.Clear();
            foreach (Control c in kids) c.Dispose();

            {
                List<Entry> found = Read();
                int y = 0, on = 0;
                foreach (Entry e in found)
                {
                    Panel p = new Panel { BackColor = Theme.Card, Bounds = new Rectangle(0, y, (int)(528 * s), (int)(48 * s)) };
                    p.Controls.Add(new Label { Text = e.Name, Font = new Font("Segoe UI Semibold", 9.5f * s), ForeColor = Theme.Text,
                        BackColor = Theme.Card, AutoEllipsis = true, Bounds = new Rectangle((int)(4 * s), (int)(3 * s), (int)(420 * s), (int)(22 * s)) });
                    // Non-editable entries prefix the command with a note that admin rights are
                    // needed, which matches the disabled toggle below.
                    p.Controls.Add(new Label { Text = (e.Editable ? "" : L.T("nur mit Admin änderbar") + "  ·  ") + e.Command, Font = new Font("Segoe UI", 8f * s), ForeColor = Theme.Muted,
                        BackColor = Theme.Card, AutoEllipsis = true, Bounds = new Rectangle((int)(4 * s), (int)(24 * s), (int)(420 * s), (int)(20 * s)) });

                    // The toggle starts in the state read from StartupApproved. It is disabled for
                    // non-editable entries, which in Read are the local-machine Run values.
                    Toggle t = new Toggle { Bounds = new Rectangle((int)(456 * s), (int)(10 * s), (int)(66 * s), (int)(28 * s)), On = e.Enabled, Enabled = e.Editable };
                    // The handler captures this row's entry and toggle. The status line names the
                    // new state only when Set succeeded and shows a failure text otherwise.
                    t.Toggled += (s2, e2) => { if (Set(e, t.On)) info.Text = e.Name + (t.On ? L.T(" startet wieder mit Windows") : L.T(" startet nicht mehr mit Windows")); else info.Text = L.T("Ging nicht"); };
                    p.Controls.Add(t);
                    p.Controls.Add(new Label { BackColor = Theme.Border, Bounds = new Rectangle((int)(4 * s), (int)(47 * s), (int)(520 * s), 1) });

                    list.Controls.Add(p);
                    // Rows step by 50·s but are 48·s high, so there is a gap below the 1-pixel
                    // separator drawn at 47·s.
                    y += (int)(50 * s);
                    if (e.Enabled) on++;
                }
                if (found.Count == 0)
                    list.Controls.Add(new Label { Text = L.T("Keine Autostart-Programme gefunden."), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(4, 6) });

                list.ResumeLayout();
                list.AutoScrollPosition = new Point(0, 0);
                scroll.Update();
                // The count reflects the states at refresh time. Later toggles replace this text
                // with their own message instead of updating the count.
                info.Text = on + " " + L.T("von") + " " + found.Count + " " + L.T("starten mit Windows");
            }
        }

        // ---- Lesen ----
        private List<Entry> Read()
        {
            var list = new List<Entry>();
            // Current-user Run values are editable and local-machine ones are not. Each root's
            // enabled state is read from StartupApproved under that same root.
            ReadRun(list, Registry.CurrentUser, true, "HKCU");
            ReadRun(list, Registry.LocalMachine, false, "HKLM");

            // Any failure while reading the Startup folder is swallowed, so its files are just
            // missing from the list.
            try
            {
                string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                if (Directory.Exists(startup))
                {
                    foreach (string file in Directory.GetFiles(startup))
                    {
                        string fileName = Path.GetFileName(file);
                        if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                        // Source is "folder:" plus the file name, so Set can recognise folder
                        // entries and find their StartupApproved value, which is keyed by the full
                        // file name. Name drops the extension for display.
                        list.Add(new Entry
                        {
                            Name = Path.GetFileNameWithoutExtension(file), Command = file, Source = "folder:" + fileName,
                            Enabled = Approved(Registry.CurrentUser, ApprovedFolder, fileName), Editable = true
                        });
                    }
                }
            }
            catch { }

            // Entries named like the namespace, in any letter case, are removed, so no row is
            // shown for them.
            list.RemoveAll(e => e.Name.Equals("Norneto", StringComparison.OrdinalIgnoreCase));
            // The sort is by name and ignores case, so the order of the three sources does not
            // affect the display.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Appends one entry per named value of root's Run key, tagged with tag as Source. A
        /// missing key adds nothing, and an exception keeps the entries already added and skips the
        /// rest.
        /// </summary>
        private static void ReadRun(List<Entry> list, RegistryKey root, bool editable, string tag)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(RunKey))
                {
                    if (key == null) return;
                    foreach (string name in key.GetValueNames())
                    {
                        // The unnamed default value has an empty name, so it is skipped.
                        if (name.Length == 0) continue;
                        list.Add(new Entry
                        {
                            Name = name, Command = Convert.ToString(key.GetValue(name)), Source = tag,
                            Enabled = Approved(root, ApprovedRun, name), Editable = editable
                        });
                    }
                }
            }
            catch { }
        }

        // In StartupApproved steht der Schalter im ersten Byte: gerade (02) = an, ungerade (03) = aus
        private static bool Approved(RegistryKey root, string key, string name)
        {
            // A missing key, a missing or non-binary value, an empty value and any exception all
            // count as enabled. Otherwise bit 0 decides: 0x02 & 1 = 0 means on.
            try
            {
                using (RegistryKey sub = root.OpenSubKey(key))
                {
                    byte[] v = sub == null ? null : sub.GetValue(name) as byte[];
                    return v == null || v.Length == 0 || (v[0] & 1) == 0;
                }
            }
            catch { return true; }
        }

        private static bool Set(Entry e, bool enabled)
        {
            try
            {
                // Set always writes under the current user and picks the folder or Run key from
                // the Source prefix. Enabled changes only after the write succeeded, and any
                // exception returns false.
                string key = e.Source.StartsWith("folder:") ? ApprovedFolder : ApprovedRun;
                // Substring(7) removes the seven characters of "folder:", which leaves the file
                // name that Read used as the value name.
                string name = e.Source.StartsWith("folder:") ? e.Source.Substring(7) : e.Name;
                // 12 Bytes: erstes = 02/03, ab Byte 4 Zeitstempel
                byte[] v = new byte[12];
                v[0] = (byte)(enabled ? 0x02 : 0x03);
                // Disabling stores the current UTC file time in bytes 4 to 11, and enabling leaves
                // them zero. Bytes 1 to 3 are zero in both cases.
                if (!enabled) Array.Copy(BitConverter.GetBytes(DateTime.Now.ToFileTimeUtc()), 0, v, 4, 8);

                // CreateSubKey opens the key or creates it, so the first toggle also works when no
                // StartupApproved key exists yet.
                using (RegistryKey sub = Registry.CurrentUser.CreateSubKey(key))
                    sub.SetValue(name, v, RegistryValueKind.Binary);
                e.Enabled = enabled;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Mutable row data shared by Read, Fill and the toggle handler. Set updates Enabled in
        /// place.
        /// </summary>
        private class Entry
        {
            public string Name, Command, Source;
            public bool Enabled, Editable;
        }
    }
}

/*
 * Shows a modal dialog that lists what Debloat.InstalledAsync reports and passes the checked
 * entries to Debloat.RemoveAsync. The search starts once the dialog is visible. Both asynchronous
 * callbacks move their UI updates onto the form's thread with BeginInvoke. The found list and the
 * CheckedListBox are filled in the same order, so a row index in the list is also the index of
 * that entry in found.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>
    /// Zweck: Vorinstallierte Apps per Klick entfernen. Alles laesst sich jederzeit ueber den
    /// Microsoft Store neu installieren. Xbox-/Game-Pass-Apps sind absichtlich NICHT dabei.
    /// Inhalt: öffnet ein Fenster mit Haken-Liste.
    /// </summary>
    internal static class AppRemover
    {
        public static void Open(Form owner)
        {
            Form f = new Form();
            f.Text = "Norneto – " + L.T("Apps entfernen");
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(420, 420);
            f.BackColor = Theme.Card;
            f.ForeColor = Theme.Text;
            f.Font = new Font("Segoe UI", 9.5f);
            f.ShowInTaskbar = false;

            Label info = new Label();
            info.Text = L.T("Wird gesucht …");
            info.Bounds = new Rectangle(14, 12, 392, 40);
            info.ForeColor = Theme.Muted;

            CheckedListBox list = new CheckedListBox();
            list.Bounds = new Rectangle(14, 56, 392, 290);
            list.BorderStyle = BorderStyle.None;
            list.CheckOnClick = true;
            list.BackColor = Theme.Mix(Theme.Card, Theme.Back, 0.4);
            list.ForeColor = Theme.Text;
            list.IntegralHeight = false;

            Button go = UiKit.AccentButton(L.T("Ausgewählte entfernen"), new Rectangle(14, 360, 220, 40));
            go.Enabled = false;
            Button close = Theme.MakeButton(L.T("Schließen"), new Rectangle(246, 360, 160, 40));
            close.Click += delegate(object s, EventArgs e) { f.Close(); };
            f.Controls.AddRange(new Control[] { info, list, go, close });

            // Each entry is a string array: element 1 is the text shown in the list, and element 0
            // is what gets passed to RemoveAsync for that row.
            List<string[]> found = new List<string[]>();
            // Searching starts on Shown rather than before ShowDialog, so the window already shows
            // the searching text while results are pending.
            f.Shown += delegate(object s0, EventArgs e0)
            {
                Debloat.InstalledAsync(delegate(List<string[]> apps)
                {
                    // BeginInvoke throws if the form's handle is gone, for example when the dialog
                    // was closed before the callback arrived, and the empty catch then drops the
                    // result.
                    try
                    {
                        f.BeginInvoke((Action)delegate
                        {
                            found.AddRange(apps);
                            foreach (string[] a in apps)
                            {
                                list.Items.Add(a[1], false);
                            }
                            info.Text = apps.Count == 0
                                ? L.T("Nichts gefunden – dein Windows ist schon sauber ✓")
                                : L.T("Neu installieren geht jederzeit über den Microsoft Store. Xbox-Apps sind absichtlich nicht dabei (Game Pass).");
                            // The remove button becomes usable only once at least one entry has
                            // arrived.
                            go.Enabled = apps.Count > 0;
                        });
                    }
                    catch { }
                });
            };

            go.Click += delegate(object s, EventArgs e)
            {
                List<string> chosen = new List<string>();
                for (int i = 0; i < list.Items.Count; i++)
                {
                    if (list.GetItemChecked(i))
                    {
                        // Row i maps to found[i] because both were filled by the same loop;
                        // checking rows 0 and 2 collects found[0][0] and found[2][0].
                        chosen.Add(found[i][0]);
                    }
                }
                if (chosen.Count == 0)
                {
                    return;
                }
                // Disabled before the removal starts so that a second click cannot queue the same
                // removal again, and it is not re-enabled afterwards.
                go.Enabled = false;
                info.Text = L.T("Wird entfernt … (kann kurz dauern)");
                Debloat.RemoveAsync(chosen, delegate
                {
                    try
                    {
                        f.BeginInvoke((Action)delegate
                        {
                            info.Text = L.T("Fertig ✓");
                            Sfx.Success();
                        });
                    }
                    catch { }
                });
            };

            // A form shown with ShowDialog is not disposed when it closes, hence the explicit
            // Dispose once the modal loop returns.
            f.ShowDialog(owner);
            f.Dispose();
        }
    }
}

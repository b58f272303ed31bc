/*
 * Shows the current profile in a header card and offers renaming, copying the username and saving
 * a PNG profile card. It also fills four tiles with play-time figures. RefreshAll reads everything
 * anew from ProfileStore and PlayTime; it runs once in the constructor and again whenever
 * ProfileStore raises Changed. StatTile is a small owner-drawn control that paints a rounded
 * background, a large value and a smaller label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>
    /// Zweck: Die Profil-Seite – dein Foto, Name und kleine Statistiken (Spielzeit etc.).
    /// Inhalt: ProfilePage und die Statistik-Kachel StatTile.
    /// </summary>
    internal class ProfilePage : GlowPage
    {
        private readonly IApp app;
        private readonly ProfileHero hero;
        private readonly FancyButton copyUser;
        private readonly StatTile[] stats = new StatTile[4];

        public ProfilePage(IApp app)
        {
            this.app = app;
            UiKit.Header(this, "Profil", "Dein Benutzername und deine Statistiken.");

            hero = new ProfileHero();
            hero.Bounds = new Rectangle(16, 84, 572, 150);
            Controls.Add(hero);

            FancyButton edit = new FancyButton("Benutzernamen ändern", true);
            edit.Bounds = new Rectangle(12, 244, 290, 46);
            edit.Click += delegate { ProfileEditForm.Open(FindForm()); };
            copyUser = new FancyButton("Namen kopieren", false);
            copyUser.Bounds = new Rectangle(306, 244, 286, 46);
            copyUser.Click += delegate
            {
                Profile p = ProfileStore.Current;
                // With no current profile there is nothing to copy. Clipboard failures are
                // swallowed, and on success the button text stays changed until RefreshAll resets
                // it.
                if (p == null) return;
                try { Clipboard.SetText(p.Username); copyUser.Text = L.T("Kopiert ✓"); copyUser.Invalidate(); }
                catch { }
            };
            Controls.AddRange(new Control[] { edit, copyUser });

            FancyButton export = new FancyButton("Profilkarte als Bild speichern …", false);
            export.Bounds = new Rectangle(12, 428, 290, 46);
            export.Click += delegate
            {
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PNG-Bild (*.png)|*.png", FileName = "Profilkarte.png" })
                {
                    // Cancelling returns without rendering anything, and the exported bitmap is
                    // disposed right after it is saved.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    using (Bitmap card = ProfileHero.Export(ProfileStore.Current, ProfileStore.Avatar))
                        card.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
                }
            };
            Controls.Add(export);

            Card c = UiKit.AddCard(this, "Statistiken", new Rectangle(16, 304, 572, 112), "aus dem Zeit-Tracker");
            for (int i = 0; i < stats.Length; i++)
            {
                stats[i] = new StatTile();
                // Tiles are 130 wide and spaced 139 apart, giving x = 14, 153, 292 and 431; the
                // last tile ends at 561, inside the 572-wide card.
                stats[i].Bounds = new Rectangle(14 + i * 139, 40, 130, 60);
                c.Controls.Add(stats[i]);
            }

            // Static event: the handler is taken off when the page is disposed, so the event keeps
            // no disposed page alive.
            EventHandler changed = delegate { if (!IsDisposed) RefreshAll(); };
            ProfileStore.Changed += changed;
            Disposed += delegate { ProfileStore.Changed -= changed; };
            RefreshAll();
        }

        public void RefreshAll()
        {
            // A missing profile is replaced by an empty Profile, so the hero never receives null.
            Profile p = ProfileStore.Current ?? new Profile();
            hero.Profile = p;
            hero.Avatar = ProfileStore.Avatar;
            hero.Invalidate();
            copyUser.Text = L.T("Namen kopieren");
            // Only the first entry of Top(30, 1) is used, for the top-game tile, which shows a
            // dash when the list is empty.
            List<KeyValuePair<string, int>> top = PlayTime.Top(30, 1);
            stats[0].Set(PlayTime.Format(PlayTime.DaySeconds(DateTime.Today)), "Heute");
            stats[1].Set(PlayTime.Format(PlayTime.RangeSeconds(7)), "Letzte 7 Tage");
            stats[2].Set(PlayTime.Format(PlayTime.RangeSeconds(30)), "Letzte 30 Tage");
            stats[3].Set(top.Count > 0 ? top[0].Key : "—", "Top-Spiel (30 T.)");
        }
    }

    /// <summary>Statistik-Kachel: großer Wert oben, kleine Beschriftung darunter.</summary>
    internal class StatTile : Control
    {
        private string value = "";
        private string label = "";

        public StatTile()
        {
            // User-painted and double-buffered, so repaints on resize draw in one pass.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
        }

        /// <summary>
        /// Stores both strings and repaints. The label is translated with L.T at paint time, so
        /// callers pass the untranslated text.
        /// </summary>
        public void Set(string v, string l)
        {
            value = v; label = l; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gr = e.Graphics;
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset and reduced size keep the anti-aliased rounded edge inside the
            // control's bounds.
            using (GraphicsPath p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10))
            using (SolidBrush b = new SolidBrush(Theme.Mix(Theme.Card, Theme.Back, 0.5)))
            {
                gr.FillPath(b, p);
            }
            using (Font f1 = new Font("Segoe UI Semibold", 12.5f))
            {
                // The value box fills the upper half with text aligned to its bottom, and the
                // label box starts right below it; for a 60 px tile the value spans y 6 to 38 and
                // the label y 38 to 58.
                TextRenderer.DrawText(gr, value, f1, new Rectangle(10, 6, Width - 16, Height / 2 + 2), Theme.Text, TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
            }
            using (Font f2 = new Font("Segoe UI", 8f))
            {
                TextRenderer.DrawText(gr, L.T(label), f2, new Rectangle(10, Height / 2 + 8, Width - 16, Height / 2 - 10), Theme.Muted, TextFormatFlags.EndEllipsis);
            }
        }
    }
}

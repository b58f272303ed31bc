/*
 * Draws the profile card shown inside the app and used for image export. Render is static and
 * works only from its arguments, so OnPaint calls it with the control's fields and Export calls it
 * on a bitmap. The card gets a themed body, plus a gradient wash and a 3 pixel accent line from
 * the profile's look clipped to its rounded outline. It then draws the avatar, the name, an
 * optional license badge and, outside compact mode, the member-since line.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Norneto {
    // The in-app identity card: the user's look as a banner, their badge,
    // avatar and name.
    internal class ProfileHero : Card {
        public Profile Profile;
        public Image Avatar;
        public bool Compact;

        public ProfileHero() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Render(e.Graphics, Size, Profile, Avatar, Compact);
        }

        /// <summary>
        /// Returns an empty string when no license is loaded, which makes Render leave out the
        /// badge pill.
        /// </summary>
        public static string BadgeText() {
            License l = LicenseStore.Current;
            return l == null ? "" : l.Badge;
        }

        public static void Render(Graphics g, Size size, Profile p, Image avatar, bool compact) {
            // A null profile is replaced by a new empty one so drawing still works.
            p = p ?? new Profile();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int w = size.Width, h = size.Height;
            RectangleF rect = new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f);
            // The wash and the border both read stops[1], so the look must yield at least two
            // colours.
            Color[] stops = Looks.Stops(p.Look);
            using (var path = Theme.Round(rect, 16)) {
                using (var body = new SolidBrush(Theme.Card))
                    g.FillPath(body, path);
                // Banner: the look washes in from the left edge and
                // dissolves towards the name, clipped to the card.
                RectangleF washR = new RectangleF(0, 0, w * 0.75f, h);
                using (var wash = new LinearGradientBrush(washR,
                        Color.FromArgb(60, stops[1]), Color.FromArgb(0, stops[1]), 0f)) {
                    // The clip is narrowed to the rounded path only for the wash and the accent
                    // strip, then restored so the avatar and text are not clipped.
                    Region oldClip = g.Clip;
                    g.SetClip(path, CombineMode.Intersect);
                    g.FillRectangle(wash, washR);
                    using (var accent = Looks.Brush(
                            new RectangleF(0, 0, w, 3), p.Look, 0f))
                        g.FillRectangle(accent, 0, 0, w, 3);
                    g.Clip = oldClip; oldClip.Dispose();
                }
                using (var border = new Pen(Color.FromArgb(110, stops[1])))
                    g.DrawPath(border, path);
            }

            // The full layout caps the avatar at 96; on the 190 pixel export card that gives 96,
            // placed at y = (190 - 96) / 2 = 47.
            float avSize = compact ? h - 40 : Math.Min(96, h - 48);
            float avX = compact ? 20 : 26;
            RectangleF avR = new RectangleF(avX, (h - avSize) / 2f, avSize, avSize);
            ProfileStore.DrawAvatar(g, avR, p, avatar, true, false, Theme.Card);

            float tx = avR.Right + (compact ? 18 : 26);
            float tw = w - tx - 18;
            // An empty username falls back to a translated placeholder.
            string name = p.Username.Length > 0 ? p.Username : L.T("benutzername");
            using (var nameFont = new Font("Segoe UI Semibold", compact ? 16 : 20))
            using (var nameBrush = new SolidBrush(Theme.Text))
            using (var nameFormat = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter }) {
                // The name's line ends two pixels below the card's middle (ny + font height = h/2
                // + 2), and the badge row starts six pixels further down.
                float ny = h / 2f - nameFont.Height + 2;
                g.DrawString(name, nameFont, nameBrush,
                    new RectangleF(tx - 2, ny, tw, nameFont.Height + 4), nameFormat);

                float by = ny + nameFont.Height + 6;
                float bx = tx;
                string badge = BadgeText();
                if (badge.Length > 0) {
                    using (var bf = new Font("Segoe UI", 7.5f, FontStyle.Bold)) {
                        SizeF sz = g.MeasureString(badge, bf);
                        RectangleF br = new RectangleF(tx, by, sz.Width + 12, 20);
                        using (var path = Theme.Round(br, 10))
                        using (var fill = Looks.Brush(br, p.Look, 0f)) g.FillPath(fill, path);
                        using (var tb = new SolidBrush(Theme.OnAccent))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString(badge, bf, tb, br, sf);
                        // The member-since text starts 10 pixels after the badge, or at the name's
                        // left edge when there is no badge.
                        bx = br.Right + 10;
                    }
                }
                if (!compact) {
                    using (var lf = new Font("Segoe UI", 9))
                    using (var mb = new SolidBrush(Theme.Muted))
                        g.DrawString(L.T("Mitglied seit") + " " + ProfileStore.MemberSince(p), lf, mb, bx, by + 1f);
                }
            }
        }

        /// <summary>
        /// Draws a rounded pill sized to the text and returns the x for the next chip, 8 pixels
        /// further on; if the chip would cross limit, nothing is drawn and x comes back unchanged.
        /// </summary>
        static float Chip(Graphics g, Font f, string text, float x, float y, float limit) {
            SizeF sz = g.MeasureString(text, f);
            float w = sz.Width + 16;
            if (x + w > limit) return x;
            RectangleF r = new RectangleF(x, y, w, 24);
            using (var path = Theme.Round(r, 12)) {
                using (var bg = new SolidBrush(Color.FromArgb(150, Theme.Back)))
                    g.FillPath(bg, path);
                using (var border = new Pen(Theme.Border))
                    g.DrawPath(border, path);
            }
            using (var tb = new SolidBrush(Theme.Text))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, f, tb, r, sf);
            return x + w + 8;
        }

        // 2x render of the card at fixed width, in its full layout.
        public static Bitmap Export(Profile p, Image avatar) {
            Size sz = new Size(620, 190);
            // The bitmap is twice the card size and the graphics are scaled by 2, so Render lays
            // out at 620 by 190 while the result is 1240 by 380 pixels; the caller owns the
            // returned bitmap.
            Bitmap bmp = new Bitmap(sz.Width * 2, sz.Height * 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.Transparent);
                g.ScaleTransform(2, 2);
                Render(g, sz, p, avatar, false);
            }
            return bmp;
        }
    }
}

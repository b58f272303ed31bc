/*
 * Draws the sidebar profile entry as a custom control: a rounded highlight whose opacity follows
 * two Tweens, one for mouse hover and one for selection, then the avatar, the username, an
 * optional badge pill and a fixed version label. It repaints whenever ProfileStore.Changed fires,
 * and a left click calls OpenProfilePage, which the owner must set for clicks to do anything.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Norneto {
    // The profile block at the top of the sidebar: avatar, name, look.
    internal class ProfileHeader : Control {
        readonly Tween hov, sel;
        bool selected;
        public Action OpenProfilePage;
        public Func<string> Badge;

        public bool Selected {
            get { return selected; }
            // The field changes at once while the tween moves the highlight toward 1 or 0.
            set { selected = value; sel.To(value ? 1f : 0f, 180); }
        }

        public ProfileHeader() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            // A transparent back colour together with SupportsTransparentBackColor lets the
            // sidebar behind show through wherever no highlight is drawn.
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            hov = new Tween(this, 0f); sel = new Tween(this, 0f);
            // The handler is taken off the static event when the control is disposed, so the event
            // keeps no disposed header alive.
            EventHandler changed = delegate { if (!IsDisposed) Invalidate(); };
            ProfileStore.Changed += changed;
            Disposed += delegate { ProfileStore.Changed -= changed; };
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Profile p = ProfileStore.Current;
            // Both tween values run from 0 to 1 and scale the alpha below: hover fills up to 200,
            // selection fills up to 230 and its outline up to 120.
            float h = hov.Value, s = sel.Value;
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Values at or below 0.01 count as off, so a faded-out highlight is not drawn at all.
            if (h > 0.01f || s > 0.01f) {
                using (var path = Theme.Round(rect, 12)) {
                    if (h > 0.01f) using (var b = new SolidBrush(Color.FromArgb((int)(200 * h), Theme.Button)))
                        g.FillPath(b, path);
                    if (s > 0.01f) {
                        using (var b = new SolidBrush(Color.FromArgb((int)(230 * s), Theme.Selected)))
                            g.FillPath(b, path);
                        using (var pen = new Pen(Color.FromArgb((int)(120 * s), Theme.Accent)))
                            g.DrawPath(pen, path);
                    }
                }
            }
            // The avatar is square with an 8 pixel margin; at a height of 56 it is 40 pixels wide
            // and the text starts at 8 + 40 + 10 = 58.
            float avSize = Height - 16;
            ProfileStore.DrawAvatar(g, new RectangleF(8, 8, avSize, avSize), p, ProfileStore.Avatar,
                false, false, Theme.Side);
            // TextRenderer (GDI) instead of DrawString: on a layered,
            // per-pixel-alpha window DrawString's subpixel rendering bleeds
            // around glyph edges into the half-transparent backdrop - the
            // name read as blurry/double over the vibrancy behind it.
            int tx = (int)(8 + avSize + 10);
            using (var f = new Font("Segoe UI Semibold", 11)) {
                // With no profile loaded a dash stands in for the name; the name fills the upper
                // half, bottom-aligned and cut with an ellipsis.
                TextRenderer.DrawText(g, p != null ? p.Username : "—", f,
                    new Rectangle(tx, 6, Width - tx - 6, Height / 2 - 2), Theme.Text,
                    TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
            // The web badge, so the desktop app shows the same rank line.
            float versionX = tx;
            float by = Height / 2f + 3;
            using (var bf = new Font("Segoe UI", 7f, FontStyle.Bold)) {
                // A missing Badge delegate counts as an empty badge, and then the version text
                // starts where the name does.
                string badge = Badge != null ? Badge() : "";
                if (badge.Length > 0) {
                    Size sz = TextRenderer.MeasureText(badge, bf);
                    RectangleF badgeRect = new RectangleF(tx, by, sz.Width + 8, 16);
                    using (var path = Theme.Round(badgeRect, 8))
                    using (var fill = new SolidBrush(Theme.Accent))
                        g.FillPath(fill, path);
                    TextRenderer.DrawText(g, badge, bf, Rectangle.Round(badgeRect), Theme.OnAccent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    // The version label moves right of the pill with a 6 pixel gap.
                    versionX = badgeRect.Right + 6;
                }
                TextRenderer.DrawText(g, "v5.29", bf,
                    new Rectangle((int)versionX, (int)by, Width - (int)versionX - 4, 16), Theme.Muted,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hov.To(1f, 110); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hov.To(0f, 180); }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && OpenProfilePage != null) {
                // The navigation sound plays only when the header is not already selected, but the
                // page opens either way.
                if (!selected) Sfx.Nav();
                OpenProfilePage();
            }
        }
    }
}

/*
 * BgCache keeps a pane's background in an offscreen bitmap and blits only the clipped part on each
 * paint. It re-runs the caller's render callback only when a key changes; the key combines
 * BackgroundFX state, several Theme values, the pane size and one caller-supplied number.
 * SidePanel and TitleBarPanel use it when BackgroundFX.Mode is non-zero, and draw the backdrop
 * over an area larger than themselves so their slice lines up with the parent's art. NavButton,
 * Tile, Swatch and Segmented draw themselves entirely. NavButton and Segmented retarget Tween
 * objects from mouse events and setters, and read each Tween's Value on every paint.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Norneto
{
    // Caches a pane's painted background (backdrop + tint) and only re-renders when something
    // visual changes, instead of recomposing the tint and redrawing cards on every repaint.
    internal class BgCache
    {
        /// <summary>
        /// Offscreen copy of the rendered background, reallocated whenever the requested size
        /// changes.
        /// </summary>
        private Bitmap bmp;
        /// <summary>
        /// long.MinValue marks "nothing rendered yet"; it is reset with every new bitmap so the
        /// first Paint after a resize always renders.
        /// </summary>
        private long key = long.MinValue;

        /// <summary>
        /// extra folds caller-specific layout into the key: SidePanel passes the parent's width and
        /// TitleBarPanel its virtual canvas height, so a parent resize re-renders even when the
        /// pane's own size is unchanged.
        /// </summary>
        public void Paint(PaintEventArgs e, Size size, long extra, Action<Graphics> render)
        {
            // A zero or negative dimension returns before the Bitmap constructor, which rejects
            // zero sizes.
            if (size.Width <= 0 || size.Height <= 0) return;

            // Multiply-by-31-and-add hash over every input that affects the picture; long overflow
            // wraps silently in C#'s default unchecked context. Because FrameNo is included, each
            // change of it forces a re-render.
            long k = BackgroundFX.FrameNo;
            k = k * 31 + BackgroundFX.Mode;
            k = k * 31 + BackgroundFX.Dim;
            // A null ImagePath is hashed as an empty string so GetHashCode is never called on
            // null.
            k = k * 31 + (BackgroundFX.ImagePath ?? "").GetHashCode();
            k = k * 31 + Theme.Back.ToArgb();
            k = k * 31 + Theme.Side.ToArgb();
            k = k * 31 + Theme.Accent.ToArgb();
            k = k * 31 + Theme.Glow;
            k = k * 31 + Theme.Radius;
            k = k * 31 + (Theme.Gradient ? 1 : 0);
            k = k * 31 + size.Width;
            k = k * 31 + size.Height;
            k = k * 31 + extra;

            // A size mismatch disposes the old bitmap, releasing its GDI+ memory, before
            // allocating a new one.
            if (bmp == null || bmp.Width != size.Width || bmp.Height != size.Height)
            {
                if (bmp != null) bmp.Dispose();
                // Premultiplied-alpha format, which GDI+ blits faster than plain ARGB.
                bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
                key = long.MinValue;
            }
            if (k != key)
            {
                // The bitmap is not cleared first, so render must paint every pixel; both callers
                // end by filling the whole ClientRectangle.
                using (Graphics g = Graphics.FromImage(bmp)) render(g);
                key = k;
            }

            // Source and destination are the same rectangle, a 1:1 pixel copy. For example, a clip
            // of (0,0,300,50) on a 200x40 pane copies (0,0,200,40).
            Rectangle area = Rectangle.Intersect(e.ClipRectangle, new Rectangle(Point.Empty, size));
            if (area.Width > 0 && area.Height > 0)
                e.Graphics.DrawImage(bmp, area, area, GraphicsUnit.Pixel);
        }
    }

    // The side panel shares the window background, painted across the parent's full width.
    internal class SidePanel : Panel
    {
        private readonly BgCache cache = new BgCache();
        /// <summary>
        /// Theme.Side is what base.OnPaintBackground fills with when Mode is 0.
        /// </summary>
        public SidePanel() { BackColor = Theme.Side; DoubleBuffered = true; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (BackgroundFX.Mode == 0) { base.OnPaintBackground(e); return; }
            // Falls back to the panel's own width when it has no parent.
            int full = Parent != null ? Parent.ClientSize.Width : Width;
            cache.Paint(e, ClientSize, full, g =>
            {
                // The backdrop is laid out from x = 0 across the wider of the parent's width and
                // the panel's width, so the panel shows a left slice of window-sized art rather
                // than the whole image squeezed into the panel.
                BackgroundFX.Paint(g, new Rectangle(0, 0, Math.Max(full, Width), Height));
                BackgroundFX.Tint(g, ClientRectangle);
                // A 45-alpha wash of the side colour on top of the generic tint sets the panel
                // slightly apart from the window.
                using (var tint = new SolidBrush(Color.FromArgb(45, Theme.Side)))
                    g.FillRectangle(tint, ClientRectangle);
            });
        }
    }

    // Title bar with the window art stretched across it too (seamless join with the window)
    internal class TitleBarPanel : Panel
    {
        /// <summary>
        /// Only used when the bar has no parent.
        /// </summary>
        public int CanvasHeight = 760;   // window height used to stretch the backdrop
        private readonly BgCache cache = new BgCache();
        public TitleBarPanel() { BackColor = Theme.Side; DoubleBuffered = true; }

        // backdrop stretched across the full client area (titlebar + app) to match the window
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (BackgroundFX.Mode == 0) { base.OnPaintBackground(e); return; }
            // Virtual backdrop height: the parent's client height minus this bar, but at least
            // twice the bar's height. A 40 px bar in a 760 px parent gives 720; in a 60 px parent
            // it gives 80.
            int ch = Parent != null ? Math.Max(Height * 2, Parent.ClientSize.Height - Height) : CanvasHeight;
            cache.Paint(e, ClientSize, ch, g =>
            {
                // Shifting up by ch - Height puts the bottom Height rows of the ch-tall backdrop
                // into the bar. With ch 720 and Height 40, backdrop rows 680 to 720 land on rows 0
                // to 40.
                g.TranslateTransform(0, -(ch - Height));
                BackgroundFX.Paint(g, new Rectangle(0, 0, Width, ch));
                // Reset so the tint and wash use the untranslated client rectangle.
                g.ResetTransform();
                BackgroundFX.Tint(g, ClientRectangle);
                using (var tint = new SolidBrush(Color.FromArgb(45, Theme.Side)))
                    g.FillRectangle(tint, ClientRectangle);
            });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);   // Label children draw themselves
            // One-pixel divider at the bar's right edge.
            using (var pen = new Pen(Theme.Border))
                e.Graphics.DrawLine(pen, Width - 1, 0, Width - 1, Height);
        }
    }

    /// <summary>
    /// Owner-drawn navigation entry showing an icon glyph and a label; hover and selection fade
    /// independently through two Tweens.
    /// </summary>
    internal class NavButton : Control
    {
        private readonly string icon;
        private bool selected;
        private readonly Tween hov;   // hover fade (morphs on retarget)
        private readonly Tween sel;   // selected fade (morphs on change)
        private static readonly Font IconFont = new Font("Segoe UI Symbol", 11F);

        public bool Selected
        {
            get { return selected; }
            // Every assignment retargets the fade with duration 180, even when the value is
            // unchanged.
            set { selected = value; sel.To(value ? 1f : 0f, 180); Invalidate(); }
        }

        public NavButton(string icon, string text)
        {
            this.icon = icon;
            Text = text;
            // plain double-buffered UserPaint with a transparent back color, so the button
            // stays seamless over the backdrop.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            Size = new Size(172, 38);
            Cursor = Cursors.Hand;
            BackColor = Color.Transparent;
            Font = new Font("Segoe UI Semibold", 10F);
            hov = new Tween(this, 0);
            sel = new Tween(this, 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            float h = hov.Value, a = sel.Value;
            // Below 0.01 on both fades the background is skipped entirely and only the glyph and
            // text are drawn.
            if (h > 0.01f || a > 0.01f)
            {
                // The half-pixel inset keeps the antialiased one-pixel outline inside the control.
                RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
                using (var path = Theme.Round(r, 9))
                {
                    // The hover wash fades out as selection fades in, at alpha 16·h·(1−a); h = 1,
                    // a = 0.5 gives 8. It is skipped once a reaches 0.99.
                    if (h > 0.01f && a < 0.99f)
                        using (var hb = new SolidBrush(Color.FromArgb((int)(16 * h * (1 - a)), Theme.Text)))
                            g.FillPath(hb, path);
                    if (a > 0.01f)
                    {
                        // Fill alpha scales to 235 and the accent outline to 120 at full
                        // selection.
                        using (var fb = new SolidBrush(Color.FromArgb((int)(235 * a), Theme.Selected)))
                            g.FillPath(fb, path);
                        using (var sp = new Pen(Color.FromArgb((int)(120 * a), Theme.Accent)))
                            g.DrawPath(sp, path);
                    }
                }
                if (a > 0.01f)   // active indicator bar grows/fades in
                {
                    // The bar grows from the vertical centre; at the default height of 38 it
                    // reaches 22 px, and never drops below 1 px.
                    float barH = (Height - 16) * a;
                    using (var bar = Theme.Round(new RectangleF(4, (Height - barH) / 2f, 3, Math.Max(1, barH)), 1.5f))
                        using (var bb = new SolidBrush(Theme.Accent))
                            g.FillPath(bb, bar);
                }
            }

            // Shift runs from 0 to 3 px and moves both icon and text right; the text rectangle
            // narrows by the same amount so its right edge stays put.
            int shift = (int)System.Math.Round(3f * a);   // icon nudges toward accent as it activates
            Color ic = Theme.Mix(Theme.Muted, Theme.Accent, a);
            // Text reaches full Theme.Text when either the hover or the selection fade is
            // complete.
            Color tc = Theme.Mix(Theme.Muted, Theme.Text, System.Math.Max(h, a));
            TextFormatFlags fl = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, icon, IconFont, new Rectangle(12 + shift, 0, 24, Height), ic, fl | TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(44 + shift, 0, Width - 48 - shift, Height), tc, fl);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hov.To(1f, 110); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hov.To(0f, 180); }
        /// <summary>
        /// The navigation sound plays only for a left press on an unselected button; Selected
        /// itself is not changed here.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (!selected && e.Button == MouseButtons.Left) Sfx.Nav(); }
    }

    /// <summary>
    /// Card that previews a CrosshairSpec centred on a rounded, state-coloured background.
    /// </summary>
    internal class Tile : Control
    {
        private CrosshairSpec spec;
        public CrosshairSpec Spec { get { return spec; } set { spec = value; Invalidate(); } }
        private bool selected;
        private bool hover;
        public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }

        public Tile()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var path = Theme.Round(r, 8))
                using (var bg = new SolidBrush(selected ? Theme.Selected : hover ? Theme.ButtonHover : Theme.Back))
                using (var pn = new Pen(selected ? Theme.Accent : Theme.Border, selected ? 1.5f : 1f))
                {
                    g.FillPath(bg, path);
                    g.DrawPath(pn, path);
                }
            // The card frame is drawn even when there is no spec.
            if (spec == null) return;
            // Scales the crosshair down to fit half the smaller side less a 7 px margin, never
            // above 1. A 60x60 tile with Extent 46 gives (30 − 7) / 46 = 0.5.
            float scale = System.Math.Min(1f, (System.Math.Min(Width, Height) / 2f - 7) / CrosshairRenderer.Extent(spec));
            CrosshairRenderer.Draw(g, Width / 2, Height / 2, spec, scale);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    }

    internal class Swatch : Control
    {
        private readonly Color value;
        private bool selected;
        public Color Value { get { return value; } }
        public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }

        public Swatch(Color color)
        {
            value = color;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The colour disc is inset 4 px so the selection ring has room around it.
            using (var b = new SolidBrush(value))
                g.FillEllipse(b, 4, 4, Width - 9, Height - 9);
            // Selected draws a 2 px white ring out near the control edge; unselected draws a thin
            // border just inside the disc's rim.
            using (var p = new Pen(selected ? Color.White : Theme.Border, selected ? 2f : 1f))
                g.DrawEllipse(p, selected ? 1.5f : 3.5f, selected ? 1.5f : 3.5f,
                    selected ? Width - 4 : Width - 8, selected ? Height - 4 : Height - 8);
        }
    }
    // Flat connected segmented control with one fluid sliding accent pill.
    internal class Segmented : Control
    {
        /// <summary>
        /// SelectedIndex and IndexAt clamp to this array, so with no options both settle on 0.
        /// </summary>
        private readonly string[] options;
        private int selected;
        /// <summary>
        /// Tween value is a fractional segment index while sliding; 1.4 means 40 % of the way from
        /// segment 1 to segment 2.
        /// </summary>
        private readonly Tween pos;     // eased pill position (index, fractional while moving)
        private readonly Tween press;   // press squash (0 rest .. 1 pressed), decays naturally
        public event EventHandler SelectedChanged;

        public int SelectedIndex
        {
            get { return selected; }
            // Setting the index in code animates the pill but does not raise SelectedChanged; only
            // OnMouseDown does.
            set { selected = Math.Max(0, Math.Min(options.Length - 1, value)); pos.To(selected, 170); Invalidate(); }
        }

        /// <summary>
        /// -1 means the cursor is not over the control.
        /// </summary>
        private int hoverIndex = -1;

        public Segmented(params string[] options)
        {
            this.options = options;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI Semibold", 9F);
            pos = new Tween(this, 0);
            press = new Tween(this, 0);
        }

        /// <summary>
        /// Segments share the width left after a 3 px inset on each side; a 306 px control with 3
        /// options gives 100 px segments.
        /// </summary>
        private float SegW { get { return (Width - 6f) / options.Length; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (Width < 10 || Height < 10) return;
            RectangleF track = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var path = Theme.Round(track, Height / 2f))
            {
                // The track is a 35 % blend from the back colour toward the card colour.
                using (var bg = new SolidBrush(Theme.Mix(Theme.Back, Theme.Card, 0.35)))
                    g.FillPath(bg, path);
                using (var border = new Pen(Theme.Border))
                    g.DrawPath(border, path);
            }
            float segW = SegW;

            // hover tint on the segment under the cursor (not the current pill)
            if (hoverIndex >= 0 && hoverIndex != selected)
            {
                RectangleF hr = new RectangleF(3 + hoverIndex * segW, 3, segW, Height - 6);
                using (var hp = Theme.Round(hr, hr.Height / 2f))
                using (var hb = new SolidBrush(Color.FromArgb(22, Theme.Text)))
                    g.FillPath(hb, hp);
            }

            float p = pos.Value;
            // While pressed, the pill shrinks by up to 1.6 px on every side, but never below 4 px
            // in either dimension.
            float k = press.Value * 1.6f;
            RectangleF pill = new RectangleF(3 + p * segW + k, 3 + k, Math.Max(4, segW - 2 * k), Math.Max(4, Height - 6 - 2 * k));
            // soft halo + gradient fill + glossy top highlight
            for (int i = 3; i >= 1; i--)
            {
                RectangleF halo = RectangleF.Inflate(pill, i * 0.9f, i * 0.9f);
                using (var haloPath = Theme.Round(halo, halo.Height / 2f))
                using (var haloPen = new Pen(Color.FromArgb(14 + (4 - i) * 14, Theme.Accent), 1.3f))
                    g.DrawPath(haloPen, haloPath);
            }
            using (var pp = Theme.Round(pill, pill.Height / 2f))
            {
                // At 90 degrees the gradient runs vertically from AccentHover at the top to Accent
                // at the bottom.
                using (var pb = new System.Drawing.Drawing2D.LinearGradientBrush(pill, Theme.AccentHover, Theme.Accent, 90f))
                    g.FillPath(pb, pp);
                using (var gloss = new System.Drawing.Drawing2D.LinearGradientBrush(pill,
                    Color.FromArgb(45, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                    g.FillPath(gloss, pp);
            }
            for (int i = 0; i < options.Length; i++)
            {
                // Closeness falls off linearly with distance from the pill. At p = 0.3, segment 0
                // gets 0.7, segment 1 gets 0.3 and the rest get 0, and each label blends toward
                // OnAccent by that amount.
                float c = Math.Max(0f, 1f - Math.Abs(p - i));   // how "under" the pill this segment is
                Color txt = i == hoverIndex ? Theme.Text : Theme.Muted;
                RectangleF r = new RectangleF(3 + i * segW, 3, segW, Height - 6);
                TextRenderer.DrawText(g, L.T(options[i]), Font, Rectangle.Round(r),
                    Theme.Mix(txt, Theme.OnAccent, c),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private int IndexAt(int x)
        {
            // Integer truncation then clamping maps any x, including ones left of the inset or
            // past the right edge, to a valid index; x = 150 with 100 px segments gives 1.
            int i = (int)((x - 3) / SegW);
            return Math.Max(0, Math.Min(options.Length - 1, i));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = IndexAt(e.X);
            if (i != hoverIndex) { hoverIndex = i; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hoverIndex = -1;
            press.To(0f, 120);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // The squash starts even when the selected segment is clicked again.
            press.To(1f, 70);   // squash now, ease back on release
            int i = IndexAt(e.X);
            if (i == selected) return;
            Sfx.Switch();
            // The setter starts the pill animation before listeners are told, so handlers read the
            // new index.
            SelectedIndex = i;
            if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Release eases the squash back over 140, whether or not the selection changed.
            press.To(0f, 140);
        }
    }
}

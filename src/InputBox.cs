/*
 * Custom-painted WinForms controls for a themed form: a labelled input field wrapped around a
 * borderless TextBox, a primary or secondary button, a row of colour circles, an animated side
 * panel and a row of progress bars. Each control turns on UserPaint and double buffering and draws
 * itself entirely in OnPaint from Theme colours. Mouse and focus handlers only set Tween targets
 * or flags, and OnPaint reads the current Tween values to blend colours and sizes. Shake and the
 * button spinner use Anim.Run callbacks that return true to finish, while BrandPanel runs its own
 * timer only while it is visible.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Norneto
{
    // Themed, custom-painted single/multi-line input.
    internal class InputBox : Control
    {
        /// <summary>
        /// Declared with a string last argument so the translated placeholder can be passed
        /// straight to the inner TextBox's native handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr wp, string lp);

        /// <summary>
        /// Public so callers can reach the real TextBox for events and focus; this control only
        /// draws the label, status and rounded frame around it.
        /// </summary>
        public readonly TextBox Box = new TextBox();
        private readonly string label, placeholder;
        /// <summary>
        /// Focus amount from 0 to 1, read in OnPaint to blend the label colour, glow and border.
        /// </summary>
        private readonly Tween focus;
        private string status = "";
        private Color statusColor = Theme.Muted;
        // extra room reserved on the right
        public int RightInset = 0;

        /// <summary>
        /// The label and placeholder are stored as given and translated each time they are used.
        /// </summary>
        public InputBox(string label, string placeholder, bool multiline)
        {
            this.label = label;
            this.placeholder = placeholder;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            focus = new Tween(this, 0f);

            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = FieldColor;
            Box.ForeColor = Theme.Text;
            Box.Font = new Font("Segoe UI", 10.5f);
            Box.Multiline = multiline;
            // A multiline box shows no scrollbars, so long text scrolls only with the caret.
            if (multiline) Box.ScrollBars = ScrollBars.None;
            Box.GotFocus += (s, e) => focus.To(1f, 140);
            Box.LostFocus += (s, e) => focus.To(0f, 180);
            // The native message needs a window handle, so it is sent when the handle is created;
            // this also covers a handle being recreated later. Only single-line boxes get it, and
            // any failure is ignored so the field still works without a placeholder.
            Box.HandleCreated += (s, e) =>
            {
                if (!multiline && placeholder != null)
                {
                    try { SendMessage(Box.Handle, 0x1501, (IntPtr)1, L.T(placeholder)); }
                    catch { }
                }
            };
            Controls.Add(Box);
            Cursor = Cursors.IBeam;
        }

        /// <summary>
        /// Computed on every read rather than cached, so it follows whatever Theme returns at that
        /// moment; the constructor and OnPaint both use it, which keeps the TextBox background
        /// matching the painted field.
        /// </summary>
        public static Color FieldColor
        {
            get { return Theme.Mix(Theme.Card, Theme.Back, 0.25); }
        }

        /// <summary>
        /// Setting null stores an empty string, so Box.Text is never null here.
        /// </summary>
        public string Value { get { return Box.Text; } set { Box.Text = value ?? ""; } }

        /// <summary>
        /// A null text becomes empty, which hides the status; Invalidate is needed because the
        /// status exists only in OnPaint.
        /// </summary>
        public void SetStatus(string text, Color color)
        {
            status = text ?? "";
            statusColor = color;
            Invalidate();
        }

        /// <summary>
        /// Leaves the top 21 pixels for the label row, which is drawn from 0 to 18. For a 300x60
        /// control this gives (1, 21, 298, 38).
        /// </summary>
        private RectangleF FieldRect
        {
            get { return new RectangleF(1, 21, Width - 2, Height - 22); }
        }

        /// <summary>
        /// Sets the TextBox inside FieldRect with 12 pixels of padding on each side, minus
        /// RightInset on the right.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            RectangleF r = FieldRect;
            int pad = 12;
            if (Box.Multiline)
                Box.SetBounds((int)r.X + pad, (int)r.Y + 9, (int)r.Width - pad * 2 - RightInset, (int)r.Height - 16);
            else
            {
                int th = Box.PreferredHeight;
                // Centres a single-line box vertically and then shifts it 1 pixel down: with a
                // 38-pixel field and a preferred height of 25, y = (int)(21 + 6.5) + 1 = 28.
                Box.SetBounds((int)r.X + pad, (int)(r.Y + (r.Height - th) / 2f) + 1, (int)r.Width - pad * 2 - RightInset, th);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float f = focus.Value;
            using (Font lf = new Font("Segoe UI Semibold", 7.5f))
            {
                // The label box runs to Width/2 + 40 and the status box starts at Width/2 - 40, so
                // the two overlap by 80 pixels; the status is right-aligned and cut with an
                // ellipsis.
                TextRenderer.DrawText(g, L.T(label), lf,
                    new Rectangle(2, 0, Width / 2 + 40, 18),
                    Theme.Mix(Theme.Muted, Theme.Text, f * 0.6), TextFormatFlags.VerticalCenter);
                if (status.Length > 0)
                    TextRenderer.DrawText(g, status, lf,
                        new Rectangle(Width / 2 - 40, 0, Width / 2 + 38, 18), statusColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

            RectangleF r = FieldRect;
            // focus glow
            if (f > 0.01f)
            {
                using (GraphicsPath glow = Theme.Round(RectangleF.Inflate(r, -0.5f, -0.5f), 10f))
                using (Pen gp = new Pen(Color.FromArgb((int)(60 * f), Theme.Accent), 4))
                    g.DrawPath(gp, glow);
            }
            using (GraphicsPath p = Theme.Round(RectangleF.Inflate(r, -1.5f, -1.5f), 9f))
            {
                using (SolidBrush br = new SolidBrush(FieldColor))
                    g.FillPath(br, p);
                // The border blends from Border to Accent and thickens from 1 to 1.5 pixels as
                // focus rises.
                using (Pen pen = new Pen(Theme.Mix(Theme.Border, Theme.Accent, f), 1f + f * 0.5f))
                    g.DrawPath(pen, p);
            }
        }

        /// <summary>
        /// A click on the padding or label area moves focus into the TextBox, so the whole control
        /// acts as one field.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Box.Focus();
        }

        /// <summary>
        /// Moves the control sideways and back to its starting Left. The offset is sin(p * 6π) * 7
        /// * (1 - p), which is three swings whose size shrinks from 7 pixels to 0 over 320 units of
        /// Anim.Now; at p = 1/12 it is round(7 * 11/12) = 6.
        /// </summary>
        public void Shake()
        {
            int baseX = Left;
            long t0 = Anim.Now;
            Anim.Run(() =>
            {
                if (IsDisposed) return true;
                double p = (Anim.Now - t0) / 320.0;
                // Restores the exact starting position at the end, so rounding never leaves the
                // control shifted.
                if (p >= 1) { Left = baseX; return true; }
                Left = baseX + (int)Math.Round(Math.Sin(p * Math.PI * 6) * 7 * (1 - p));
                return false;
            });
        }
    }

    // Primary / secondary button with hover glow, press squash and loading spinner.
    internal class FancyButton : Control
    {
        public bool Primary = true;
        /// <summary>
        /// Hover and press amounts from 0 to 1, read in OnPaint for the glow, colours and squash.
        /// </summary>
        private readonly Tween hov, press;
        private bool loading;
        private float spin;

        public FancyButton(string text, bool primary)
        {
            Text = text;
            Primary = primary;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI Semibold", primary ? 10.5f : 9.5f);
            hov = new Tween(this, 0f);
            press = new Tween(this, 0f);
        }

        /// <summary>
        /// Setting the same value again returns early, so repeated true values never start a second
        /// spinner loop. Each callback turns the arc 14 degrees and repaints; the loop ends when
        /// loading turns off or the control is disposed, with one last Invalidate so the text is
        /// drawn again.
        /// </summary>
        public bool Loading
        {
            get { return loading; }
            set
            {
                if (loading == value) return;
                loading = value;
                Invalidate();
                if (loading)
                    Anim.Run(() =>
                    {
                        if (IsDisposed || !loading) { Invalidate(); return true; }
                        spin = (spin + 14) % 360;
                        Invalidate();
                        return false;
                    });
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float h = hov.Value, pr = press.Value * 1.5f;
            // Pressing shrinks the rectangle by up to 1.5 pixels on each side to give the squash.
            RectangleF r = new RectangleF(3 + pr, 3 + pr, Width - 7 - 2 * pr, Height - 7 - 2 * pr);

            // A disabled button fills at alpha 120 instead of 255.
            int alpha = Enabled ? 255 : 120;
            if (Primary)
            {
                // soft glow under the button
                if (h > 0.01f && Enabled)
                    for (int i = 3; i >= 1; i--)
                        using (GraphicsPath gp = Theme.Round(RectangleF.Inflate(r, i, i), 11 + i))
                        using (Pen gpen = new Pen(Color.FromArgb((int)(h * (14 + (4 - i) * 12)), Theme.Accent), 1.5f))
                            g.DrawPath(gpen, gp);

                using (GraphicsPath p = Theme.Round(r, 11))
                {
                    Color a = Color.FromArgb(alpha, Theme.Mix(Theme.AccentHover, Color.White, 0.1 * h));
                    Color b = Color.FromArgb(alpha, Theme.Mix(Theme.Accent, Color.White, 0.08 * h));
                    // A 90-degree gradient runs from AccentHover at the top to Accent at the
                    // bottom, and both ends get a little lighter as hover rises.
                    using (LinearGradientBrush br = new LinearGradientBrush(r, a, b, 90f))
                        g.FillPath(br, p);
                    // top highlight
                    using (LinearGradientBrush hl = new LinearGradientBrush(r,
                        Color.FromArgb(40, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                        g.FillPath(hl, p);
                }
            }
            else
            {
                using (GraphicsPath p = Theme.Round(r, 10))
                {
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(alpha, Theme.Mix(Theme.Card, Theme.ButtonHover, h))))
                        g.FillPath(br, p);
                    using (Pen pen = new Pen(Theme.Mix(Theme.Border, Theme.Accent, h * 0.7)))
                        g.DrawPath(pen, p);
                }
            }

            Color fg = Primary ? Theme.OnAccent : Theme.Text;
            if (!Enabled) fg = Color.FromArgb(150, fg);
            if (loading)
            {
                // spinner
                float d = Math.Min(18, Height - 18);
                RectangleF sr = new RectangleF(Width / 2f - d / 2, Height / 2f - d / 2, d, d);
                using (Pen tp = new Pen(Color.FromArgb(70, fg), 2.4f))
                    g.DrawEllipse(tp, sr);
                using (Pen ap = new Pen(fg, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(ap, sr, spin, 100f);
            }
            else
                TextRenderer.DrawText(g, L.T(Text), Font,
                    Rectangle.Round(r), fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hov.To(1f, 120); }
        /// <summary>
        /// Leaving also releases the press, so dragging off a held button undoes the squash.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hov.To(0f, 180); press.To(0f, 120); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) press.To(1f, 70); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); press.To(0f, 140); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnClick(EventArgs e)
        {
            // Clicks while loading or disabled are dropped before base.OnClick, so Click handlers
            // and Sfx.Click never run in those states.
            if (loading || !Enabled) return;
            Sfx.Click();
            base.OnClick(e);
        }
    }

    // Colour-circle row to pick a look.
    internal class LookPicker : Control
    {
        /// <summary>
        /// Circle diameter and spacing; circle i starts at x = 4 + i * 36.
        /// </summary>
        private const int D = 26, Gap = 10;
        private int value = 0, hover = -1;
        public event EventHandler Changed;

        public LookPicker()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Size = new Size(Looks.Names.Length * (D + Gap), D + 8);
        }

        /// <summary>
        /// Setting Value in code repaints but does not raise Changed; only a mouse click does.
        /// </summary>
        public int Value
        {
            get { return value; }
            set { this.value = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = 0; i < Looks.Names.Length; i++)
            {
                RectangleF r = new RectangleF(4 + i * (D + Gap), 4, D, D);
                // Only a hovered circle that is not the selected one grows by 1.5 pixels; the
                // selected circle gets a ring 3 pixels outside it.
                if (i == hover && i != value) r.Inflate(1.5f, 1.5f);
                using (LinearGradientBrush br = Looks.Brush(r, i, 45f)) g.FillEllipse(br, r);
                if (i == value)
                    using (Pen p = new Pen(Theme.Text, 2f)) g.DrawEllipse(p, RectangleF.Inflate(r, 3f, 3f));
            }
        }

        /// <summary>
        /// Maps an x position to a circle index in 36-pixel slots starting at x = 2. The gap after
        /// a circle counts as part of that circle: x = 32 gives 30 / 36 = 0. Positions past the
        /// last slot give -1.
        /// </summary>
        private int At(int x)
        {
            int i = (x - 2) / (D + Gap);
            return (i >= 0 && i < Looks.Names.Length) ? i : -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = At(e.X);
            // Repaints only when the hovered index changes, not on every mouse move.
            if (i != hover) { hover = i; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int i = At(e.X);
            // Clicking outside the circles or on the selected circle does nothing, so Changed
            // fires only for a real change.
            if (i < 0 || i == value) return;
            value = i;
            Sfx.Switch();
            Invalidate();
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }

    // The animated left-hand panel: moving colour blobs + specks, so the
    // very first screen of the app is already alive.
    internal class BrandPanel : Control
    {
        /// <summary>
        /// Ticks about 30 times a second. It starts and stops with visibility and is disposed with
        /// the panel.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 33 };
        private float t;

        public BrandPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // t advances a fixed 0.016 per tick, not by real time, so the blob speed follows the
            // tick rate.
            timer.Tick += (s, e) => { t += 0.016f; Invalidate(); };
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) timer.Start(); else timer.Stop();
        }
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int w = Width, h = Height;

            using (LinearGradientBrush bg = new LinearGradientBrush(
                ClientRectangle, Theme.Mix(Theme.Side, Color.Black, 0.35), Theme.Mix(Theme.Side, Theme.Accent, 0.1), 65f))
                g.FillRectangle(bg, ClientRectangle);

            // soft colour blobs
            Blob(g, w * (0.25f + 0.10f * (float)Math.Sin(t * 0.9)), h * (0.28f + 0.07f * (float)Math.Cos(t * 0.7)), w * 0.75f, Theme.Accent, 95);
            // Each blob centre moves on sine and cosine of t at its own rates around a fixed
            // point, so the three blobs never move in step.
            Blob(g, w * (0.85f + 0.08f * (float)Math.Cos(t * 0.6)), h * (0.70f + 0.08f * (float)Math.Sin(t * 0.8)), w * 0.85f,
                Theme.Mix(Theme.Accent, Color.FromArgb(80, 120, 255), 0.6), 80);
            Blob(g, w * (0.10f + 0.06f * (float)Math.Sin(t * 0.5 + 2)), h * (0.95f + 0.04f * (float)Math.Cos(t * 0.9)), w * 0.6f,
                Theme.Mix(Theme.Accent, Color.FromArgb(255, 90, 180), 0.5), 60);

            // tiny specks
            using (SolidBrush sp = new SolidBrush(Color.FromArgb(18, 255, 255, 255)))
                for (int y = 14; y < h; y += 22)
                    for (int x = 14; x < w; x += 22)
                        g.FillRectangle(sp, x, y, 1.5f, 1.5f);

            // logo
            RectangleF logo = new RectangleF(40, 52, 48, 48);
            // The rounded gradient square is drawn first, and then a white ring and a centre dot
            // are drawn on top of it.
            using (GraphicsPath p = Theme.Round(logo, 14))
            using (LinearGradientBrush br = new LinearGradientBrush(logo, Theme.AccentHover, Theme.Mix(Theme.Accent, Color.Black, 0.2), 45f))
                g.FillPath(br, p);
            using (Pen pen = new Pen(Color.White, 3.2f)) g.DrawEllipse(pen, logo.X + 13, logo.Y + 13, 22, 22);
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillEllipse(b, logo.X + 20.5f, logo.Y + 20.5f, 7, 7);

            using (Font big = new Font("Segoe UI Semibold", 26)) using (SolidBrush tb = new SolidBrush(Color.White))
                g.DrawString("Norneto", big, tb, 34, 112);
            using (Font sub = new Font("Segoe UI", 11))
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(200, 235, 240, 255)))
                g.DrawString(L.T("Dein Bild. Dein Setup. Dein Vorteil."), sub, tb,
                    new RectangleF(38, 164, w - 70, 50));

            // Untranslated texts; each is passed through L.T when drawn.
            string[] bullets = {
                "Farben & Bild perfekt einstellen",
                "Eigenes Crosshair-Overlay",
                "FPS-Boost ohne Spiel-Eingriff",
                "Updates kommen automatisch"
            };
            // Each bullet takes a 40-pixel row starting at y 236: a faint circle, a three-point
            // check mark, then the text 12 pixels to its right.
            float y0 = 236;
            using (Font bf = new Font("Segoe UI", 10))
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(225, 240, 244, 255)))
                for (int i = 0; i < bullets.Length; i++)
                {
                    RectangleF dot = new RectangleF(40, y0 + i * 40, 24, 24);
                    using (SolidBrush db = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
                        g.FillEllipse(db, dot);
                    using (Pen cp = new Pen(Color.White, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLines(cp, new[] { new PointF(dot.X + 7, dot.Y + 12.5f), new PointF(dot.X + 10.5f, dot.Y + 16), new PointF(dot.X + 17.5f, dot.Y + 8.5f) });
                    g.DrawString(L.T(bullets[i]), bf, tb, dot.Right + 12, dot.Y + 2);
                }

            // Anchored 38 pixels above the bottom edge, so it follows the panel's height.
            using (Font ver = new Font("Segoe UI", 8))
            using (SolidBrush vb = new SolidBrush(Color.FromArgb(150, 230, 235, 250)))
                g.DrawString("v5.29  ·  © Norneto", ver, vb, 40, h - 38);
        }

        /// <summary>
        /// Fills a circle of radius rad around (cx, cy) with a radial gradient from colour c at the
        /// given alpha in the middle to fully transparent at the edge, so blobs blend into each
        /// other and the background.
        /// </summary>
        private static void Blob(Graphics g, float cx, float cy, float rad, Color c, int alpha)
        {
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddEllipse(cx - rad, cy - rad, rad * 2, rad * 2);
                using (PathGradientBrush br = new PathGradientBrush(p))
                {
                    br.CenterColor = Color.FromArgb(alpha, c);
                    br.SurroundColors = new[] { Color.FromArgb(0, c) };
                    g.FillPath(br, p);
                }
            }
        }
    }

    // Little progress bars for the first-run screen.
    internal class StepBar : Control
    {
        private readonly Tween pos;
        /// <summary>
        /// Fixed at two bars; nothing here changes it.
        /// </summary>
        private int steps = 2;

        public StepBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            pos = new Tween(this, 0f);
        }

        /// <summary>
        /// Step is write-only and animates over 260. Bar i fills while the position moves from i -
        /// 1 to i, so Step 0 fills the first bar and Step = steps - 1 fills them all.
        /// </summary>
        public int Step { set { pos.To(value, 260); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Bar width is what is left after the 6-pixel gaps, shared equally: Width 200 gives
            // (200 - 6) / 2 = 97.
            float gap = 6, w = (Width - gap * (steps - 1)) / steps;
            for (int i = 0; i < steps; i++)
            {
                RectangleF bar = new RectangleF(i * (w + gap), 0, w, Height);
                // For example, a position of 0.5 gives bar 0 a state of 1 (clamped) and bar 1 a
                // state of 0.5, so it is half filled.
                float state = Math.Max(0f, Math.Min(1f, pos.Value - i + 1f));
                using (GraphicsPath back = Theme.Round(bar, Height / 2f))
                using (SolidBrush b = new SolidBrush(Theme.Track))
                    g.FillPath(b, back);
                if (state > 0.01f)
                {
                    // The fill is never narrower than Height, so even a barely started bar shows a
                    // full rounded end instead of a thin sliver.
                    RectangleF fill = new RectangleF(bar.X, bar.Y, Math.Max(Height, bar.Width * state), bar.Height);
                    using (GraphicsPath p = Theme.Round(fill, Height / 2f))
                    using (LinearGradientBrush br = new LinearGradientBrush(
                        new RectangleF(bar.X - 1, bar.Y, bar.Width + 2, bar.Height), Theme.AccentHover, Theme.Accent, 0f))
                        g.FillPath(br, p);
                }
            }
        }
    }
}

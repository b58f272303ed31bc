using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Norneto
{
    // An/Aus-Schalter mit gleitendem Knopf. Toggled kommt nur vom Klick des Nutzers; On im Code
    // zu setzen bewegt nur den Knopf, damit Handler beim Laden oder in sich selbst nicht erneut laufen.
    internal class Toggle : Control
    {
        private bool on;
        private readonly Tween knob;
        public event EventHandler Toggled;

        public bool On
        {
            get { return on; }
            set { if (on == value) return; on = value; knob.To(value ? 1f : 0f, 160); Invalidate(); }
        }

        public Toggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            // Schnelles Doppelklicken schaltet zweimal, statt den zweiten Klick zu verschlucken.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Size = new Size(58, 28);
            knob = new Tween(this, 0f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float k = knob.Value;
            int alpha = Enabled ? 255 : 110;
            RectangleF track = new RectangleF(1.5f, 1.5f, Width - 3f, Height - 3f);
            using (GraphicsPath p = Theme.Round(track, track.Height / 2f))
            {
                using (var b = new SolidBrush(Color.FromArgb(alpha, Theme.Mix(Theme.Track, Theme.Accent, k))))
                    g.FillPath(b, p);
                using (var pen = new Pen(Color.FromArgb(alpha, Theme.Mix(Theme.Border, Theme.Accent, k))))
                    g.DrawPath(pen, p);
            }
            float d = track.Height - 6;
            RectangleF kr = new RectangleF(track.X + 3 + k * (track.Width - 6 - d), track.Y + 3, d, d);
            using (var b = new SolidBrush(Color.FromArgb(alpha, Theme.Mix(Theme.Muted, Theme.OnAccent, k))))
                g.FillEllipse(b, kr);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            // Erst der neue Zustand, dann das Ereignis: Handler lesen On als neuen Wert.
            On = !on;
            Sfx.Toggle(on);
            if (Toggled != null) Toggled(this, EventArgs.Empty);
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    }
}

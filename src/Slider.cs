using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Norneto
{
    // Schiene mit Knopf, ohne Text. Ziehen rastet auf die Schrittweite ein und meldet nur echte
    // Änderungen; Doppelklick setzt den Standardwert zurück. Werte aus dem Code werden nur begrenzt.
    internal class Slider : Control
    {
        private double min, max = 100, def, step = 1, value;
        private bool dragging;
        public event EventHandler ValueChanged;

        public double Value { get { return value; } }

        public Slider()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Cursor = Cursors.Hand;
            Size = new Size(176, 24);
        }

        public void Configure(double min, double max, double def, double step)
        {
            this.min = min; this.max = max; this.def = def; this.step = step;
            value = Clamp(def);
            Invalidate();
        }

        public void SetValue(double v, bool notify)
        {
            v = Clamp(v);
            if (v == value) return;
            value = v;
            Invalidate();
            if (notify && ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        internal void Reset() { SetValue(def, true); }

        private double Clamp(double v) { return Math.Max(min, Math.Min(max, v)); }

        private float KnobD { get { return Math.Max(6, Math.Min(Height - 6, 14)); } }
        private float TrackLeft { get { return KnobD / 2 + 2; } }
        private float TrackRight { get { return Width - KnobD / 2 - 2; } }

        private double ValueAt(int x)
        {
            double f = Math.Max(0, Math.Min(1, (x - TrackLeft) / Math.Max(1f, TrackRight - TrackLeft)));
            double v = min + f * (max - min);
            if (step > 0) v = min + Math.Round((v - min) / step) * step;
            return Clamp(v);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float d = KnobD, cy = Height / 2f, l = TrackLeft, r = TrackRight;
            float f = max > min ? (float)((value - min) / (max - min)) : 0f;
            float x = l + f * (r - l);
            Color fill = Enabled ? Theme.Accent : Theme.Mix(Theme.Track, Theme.Muted, 0.4);
            using (GraphicsPath p = Theme.Round(new RectangleF(l - 2, cy - 2.5f, r - l + 4, 5), 2.5f))
            using (var b = new SolidBrush(Theme.Track))
                g.FillPath(b, p);
            if (x > l - 2)
                using (GraphicsPath p = Theme.Round(new RectangleF(l - 2, cy - 2.5f, x - l + 4, 5), 2.5f))
                using (var b = new SolidBrush(fill))
                    g.FillPath(b, p);
            RectangleF kr = new RectangleF(x - d / 2, cy - d / 2, d, d);
            if (Enabled && dragging)
                using (var halo = new SolidBrush(Color.FromArgb(50, Theme.Accent)))
                    g.FillEllipse(halo, RectangleF.Inflate(kr, 3, 3));
            using (var b = new SolidBrush(Enabled ? Theme.Text : Theme.Muted))
                g.FillEllipse(b, kr);
            using (var pen = new Pen(fill, 2f))
                g.DrawEllipse(pen, RectangleF.Inflate(kr, -1, -1));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            dragging = true;
            Capture = true;
            SetValue(ValueAt(e.X), true);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging) SetValue(ValueAt(e.X), true);
        }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; Invalidate(); }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && Enabled) Reset();
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    }

    // Regler-Zeile: Titel links, Wert rechts (beide übersetzt gezeichnet), darunter ein Slider.
    internal class SliderRow : Control
    {
        private readonly string title;
        private readonly Func<double, string> fmt;
        private readonly Slider slider = new Slider();
        private string reason;
        public event EventHandler ValueChanged;

        public SliderRow(string title, double min, double max, double def, double step, Func<double, string> fmt)
        {
            this.title = title;
            this.fmt = fmt;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            slider.Configure(min, max, def, step);
            slider.ValueChanged += (s, e) => { Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); };
            Controls.Add(slider);
            Size = new Size(560, 46);
        }

        /// <summary>Setzen begrenzt auf den Bereich und meldet ValueChanged, wenn sich der Wert ändert.</summary>
        public double Value
        {
            get { return slider.Value; }
            set { slider.SetValue(value, true); }
        }

        /// <summary>Dauerhaft aus; statt des Werts steht der Grund da.</summary>
        public void Disable(string reason)
        {
            this.reason = reason;
            Enabled = false;
            Invalidate();
        }

        private int TextH { get { return Font.Height + 2; } }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int top = TextH, h = Math.Max(12, Math.Min(24, Height - top - 2));
            slider.SetBounds(4, top + (Height - top - h) / 2, Math.Max(10, Width - 8), h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int th = TextH;
            TextFormatFlags fl = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, L.T(title), Font, new Rectangle(8, 0, Width * 2 / 3 - 8, th),
                Enabled ? Theme.Text : Theme.Muted, fl);
            string v = reason != null ? L.T(reason) : L.T(fmt(Value));
            TextRenderer.DrawText(g, v, Font, new Rectangle(Width / 3, 0, Width * 2 / 3 - 8, th),
                reason != null ? Theme.Muted : Theme.Accent, fl | TextFormatFlags.Right);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && Enabled) slider.Reset();
        }

        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); PerformLayout(); }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    // Das Crosshair auf dem Bildschirm: ein kleines, randloses Fenster ganz oben, durch das jeder
    // Klick hindurchgeht und das nie den Fokus nimmt. Es sitzt in der Bildschirmmitte (plus Versatz).
    internal class CrosshairOverlay : Form
    {
        private const int WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
                          WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;

        private readonly Timer animTimer = new Timer { Interval = 33 };
        private CrosshairSpec spec;
        private int anim;
        private double phase;

        public CrosshairOverlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // Fast-Schwarz als Schlüsselfarbe: Kantenglättung blendet dunkel statt farbig aus.
            BackColor = TransparencyKey = Color.FromArgb(1, 1, 1);
            DoubleBuffered = true;
            animTimer.Tick += delegate
            {
                phase += animTimer.Interval / 1000.0;
                // Puls: atmet etwa alle 1,6 s zwischen 35 % und 100 % Deckkraft.
                if (anim == 1) Opacity = 0.675 + 0.325 * Math.Cos(phase * 2 * Math.PI / 1.6);
                else Invalidate();
            };
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE;
                return cp;
            }
        }

        /// <summary>
        /// Shows spec, drawn again completely from it (the page changes the same object in place).
        /// anim: 0 = ruhig, 1 = Puls, 2 = RGB.
        /// </summary>
        public void ShowSpec(CrosshairSpec spec, int anim)
        {
            this.spec = spec;
            this.anim = anim;
            // The renderer centres on the corner at (r, r), so a 2r square keeps the arms symmetric.
            int r = (int)Math.Ceiling(CrosshairRenderer.Extent(spec)) + 2;
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            int cx = screen.X + screen.Width / 2 + (int)Math.Round(spec.OffsetX);
            int cy = screen.Y + screen.Height / 2 + (int)Math.Round(spec.OffsetY);
            Bounds = new Rectangle(cx - r, cy - r, 2 * r, 2 * r);
            if (anim == 0) { animTimer.Stop(); Opacity = 1; }
            else animTimer.Start();
            if (!Visible) Show();
            Invalidate();
        }

        public void HideOverlay()
        {
            animTimer.Stop();
            Hide();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (spec == null) return;
            CrosshairSpec s = spec;
            if (anim == 2)
            {
                // RGB: the colour runs once through the rainbow every 4 s.
                s = spec.Clone();
                s.Argb = Rainbow(phase * 90 % 360).ToArgb();
            }
            CrosshairRenderer.Draw(e.Graphics, ClientSize.Width / 2, ClientSize.Height / 2, s, 1f);
        }

        private static Color Rainbow(double hue)
        {
            double h = hue / 60;
            int i = (int)h % 6, up = (int)(255 * (h - Math.Floor(h))), down = 255 - up;
            switch (i)
            {
                case 0: return Color.FromArgb(255, up, 0);
                case 1: return Color.FromArgb(down, 255, 0);
                case 2: return Color.FromArgb(0, 255, up);
                case 3: return Color.FromArgb(0, down, 255);
                case 4: return Color.FromArgb(up, 0, 255);
                default: return Color.FromArgb(255, 0, down);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) animTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}

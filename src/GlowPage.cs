using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Norneto
{
    // Basis jeder Seite: zeigt ihren Ausschnitt des Fenster-Hintergrunds, den Farbverlauf und
    // das Neon-Leuchten um die sichtbaren Karten. Alles liegt im BgCache und wird nur neu
    // gezeichnet, wenn sich etwas Sichtbares ändert.
    internal class GlowPage : Panel
    {
        private readonly BgCache cache = new BgCache();

        public GlowPage()
        {
            BackColor = Theme.Back;
            DoubleBuffered = true;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Die Lage der Seite und die sichtbaren Neon-Karten gehen in den Schlüssel ein, so
            // dass ein Tab-Wechsel (Karten ein-/ausgeblendet) das Leuchten neu aufbaut.
            long extra = Left;
            foreach (Control c in Controls)
            {
                Card card = c as Card;
                if (card != null && card.Visible && card.Neon)
                    extra = extra * 31 + card.Bounds.GetHashCode();
            }
            cache.Paint(e, ClientSize, extra, Render);
        }

        private void Render(Graphics g)
        {
            // Der Hintergrund wird ab x = 0 über Seitenleiste und Seite gelegt; die Seite zeigt
            // davon nur ihren rechten Teil.
            g.TranslateTransform(-Left, 0);
            BackgroundFX.Paint(g, new Rectangle(0, 0, Left + Width, Height));
            g.ResetTransform();
            BackgroundFX.Tint(g, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            if (Theme.Gradient)
            {
                // sanfter Akzent-Schimmer von oben rechts, nach unten auslaufend
                using (var br = new LinearGradientBrush(ClientRectangle,
                    Color.FromArgb(42, Theme.Accent), Color.FromArgb(0, Theme.Accent), 70f))
                    g.FillRectangle(br, ClientRectangle);
            }

            if (Theme.Glow <= 0) return;
            float strength = Theme.Glow / 100f;
            foreach (Control c in Controls)
            {
                Card card = c as Card;
                if (card == null || !card.Visible || !card.Neon) continue;
                RectangleF r = card.Bounds;
                // Sechs Ringe nach außen, jeder schwächer: passt in die 12 px zwischen den Karten.
                for (int i = 6; i >= 1; i--)
                {
                    RectangleF gr = RectangleF.Inflate(r, i - 0.5f, i - 0.5f);
                    int a = (int)(strength * 70 * (7 - i) / 6f * (7 - i) / 6f);
                    if (a <= 0) continue;
                    using (GraphicsPath p = Theme.Round(gr, Theme.Radius + i))
                    using (Pen pen = new Pen(Color.FromArgb(a, Theme.Accent), 1.2f))
                        g.DrawPath(pen, p);
                }
            }
        }
    }

    // Abgerundete Karte in Theme.Card; Kinder liegen ab (0,0). Die Ecken schneidet eine Region
    // mit Theme.Radius aus, so dass dort der (animierte) Hintergrund des Elternteils erscheint.
    internal class Card : Panel
    {
        private int regionRadius = -1;
        private Size regionSize;

        public bool Neon { get; set; }

        public Card()
        {
            Neon = true;
            BackColor = Theme.Card;
            DoubleBuffered = true;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateRegion();
        }

        private void UpdateRegion()
        {
            if (regionRadius == Theme.Radius && regionSize == Size) return;
            regionRadius = Theme.Radius;
            regionSize = Size;
            Region old = Region;
            if (Width <= 0 || Height <= 0 || regionRadius <= 0) Region = null;
            else
                using (GraphicsPath p = Theme.Round(new RectangleF(0, 0, Width, Height), regionRadius))
                    Region = new Region(p);
            if (old != null) old.Dispose();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Ecken-Rundung kann sich live ändern (Design-Seite), darum hier nachgeführt.
            UpdateRegion();
            Graphics g = e.Graphics;
            using (var b = new SolidBrush(Theme.Card))
                g.FillRectangle(b, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color border = Neon ? Theme.Mix(Theme.Border, Theme.Accent, Theme.Glow / 100.0 * 0.6) : Theme.Border;
            using (GraphicsPath p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Radius))
            using (Pen pen = new Pen(border))
                g.DrawPath(pen, p);
        }
    }
}

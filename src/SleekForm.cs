using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Norneto
{
    // Randloser Dialog im Theme: dunkel, dünner Rahmen, Schatten, mit der Maus verschiebbar.
    internal class SleekForm : Form
    {
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public SleekForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // Escape-Handler der Unterklassen sollen auch greifen, während ein Textfeld den Fokus hat.
            KeyPreview = true;
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9f);
            DoubleBuffered = true;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x20000;   // CS_DROPSHADOW
                return cp;
            }
        }

        /// <summary>Ein linker Druck auf c verschiebt das ganze Fenster (wie die Titelleiste).</summary>
        protected void MakeDraggable(Control c)
        {
            c.MouseDown += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            using (var top = new SolidBrush(Theme.Accent))
                g.FillRectangle(top, 0, 0, Width, 2);
            using (var pen = new Pen(Theme.Border))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    // Fenster-Knopf mit Zeichen (✕, —); der Schließen-Stil wird beim Überfahren rot.
    internal class ChromeButton : Control
    {
        private readonly string glyph;
        private readonly bool closeStyle;
        private bool hover;

        public ChromeButton(string glyph, bool closeStyle)
        {
            this.glyph = glyph;
            this.closeStyle = closeStyle;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 10f);
            Size = new Size(30, 30);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (hover)
                using (GraphicsPath p = Theme.Round(new RectangleF(0, 0, Width, Height), 8))
                using (var b = new SolidBrush(closeStyle ? Color.FromArgb(232, 60, 72) : Theme.Button))
                    g.FillPath(b, p);
            TextRenderer.DrawText(g, glyph, Font, ClientRectangle,
                hover && closeStyle ? Color.White : hover ? Theme.Text : Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    }
}

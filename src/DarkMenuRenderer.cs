/*
 * Paints WinForms menus and tool strips in the Theme colours by overriding the
 * ToolStripProfessionalRenderer drawing steps; the base renderer is called only for item text,
 * after its colour has been forced to Theme.Text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Norneto {
    internal class DarkMenuRenderer : ToolStripProfessionalRenderer {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
            using (var b = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
            // DrawRectangle strokes one pixel past the given width and height, so both are reduced
            // by one to keep the border inside the strip.
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1);
        }
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { /* no flat left stripe */ }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
            // Unselected items paint nothing, so the background filled in
            // OnRenderToolStripBackground shows through; a selected item gets an inset block 3
            // pixels in from each side and 1 from top and bottom.
            if (!e.Item.Selected) return;
            Rectangle r = new Rectangle(3, 1, e.Item.Width - 6, e.Item.Height - 2);
            using (var b = new SolidBrush(Theme.Selected)) e.Graphics.FillRectangle(b, r);
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            e.TextColor = Theme.Text;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
            Rectangle r = e.ImageRectangle;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The ring starts two pixels left of and above the check area and is drawn before the
            // image, so the image sits on top of it.
            using (var pen = new Pen(Theme.Accent, 1.5f)) e.Graphics.DrawEllipse(pen, r.X - 2, r.Y - 2, r.Width + 3, r.Height + 3);
            if (e.Image != null) e.Graphics.DrawImage(e.Image, r);
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
            int y = e.Item.Height / 2;
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 8, y, e.Item.Width - 8, y);
        }
    }
}

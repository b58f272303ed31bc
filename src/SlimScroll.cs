/*
 * SlimScroll hosts an AutoScroll Content panel inside a Clip panel and makes Content 40 px wider
 * than Clip, so the native vertical scrollbar falls outside the visible area. A thin Panel acting
 * as a thumb sits over the right edge. Update recomputes its size and position from
 * Content.DisplayRectangle after scrolls, resizes, handle creation, wheel turns and added
 * controls. The wheel and control-added cases defer Update with BeginInvoke so it reads the
 * position after the change is applied.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    // Lightweight themed scrollbar: a clipped viewport hiding the native scrollbar of an
    // auto-scrolling Panel, a custom thin thumb, drag support.
    internal class SlimScroll
    {
        public readonly Panel Clip;
        public readonly Panel Content;
        private readonly Panel thumb;

        public SlimScroll(Control parent, Rectangle bounds)
        {
            Clip = new Panel { BackColor = Theme.Card, Bounds = bounds };
            Content = new Panel { BackColor = Theme.Card, Bounds = new Rectangle(0, 0, bounds.Width + 40, bounds.Height), AutoScroll = true };
            Clip.Controls.Add(Content);

            thumb = new Panel { BackColor = Theme.Accent, Bounds = new Rectangle(bounds.Width - 6, 0, 4, 40),
                Cursor = Cursors.Hand, Visible = false };
            Clip.Controls.Add(thumb);
            thumb.BringToFront();
            parent.Controls.Add(Clip);

            Content.Scroll += (s, e) => Update();
            // BeginInvoke needs a handle, so events before handle creation are skipped;
            // HandleCreated then runs Update.
            Content.MouseWheel += (s, e) => { if (Content.IsHandleCreated) Content.BeginInvoke(new Action(Update)); };
            Content.ControlAdded += (s, e) => { if (Content.IsHandleCreated) Content.BeginInvoke(new Action(Update)); };
            Clip.Resize += (s, e) => { EnsureSize(); Update(); };
            Content.Resize += (s, e) => EnsureSize();
            Content.HandleCreated += (s, e) => { EnsureSize(); Update(); };

            bool drag = false; int dY = 0, dScroll = 0;
            thumb.MouseDown += (s, e) => { drag = true; dY = Cursor.Position.Y; dScroll = -Content.DisplayRectangle.Y; };
            thumb.MouseUp += (s, e) => drag = false;
            thumb.MouseMove += (s, e) =>
            {
                if (!drag) return;
                int view = Clip.Height, total = Content.DisplayRectangle.Height;
                int max = total - view;
                if (max <= 0) return;
                int range = view - thumb.Height;
                // Screen-pixel movement maps proportionally onto scroll distance. With view 400,
                // thumb 100 and total 1000, range is 300 and max 600, so dragging 30 px scrolls
                // 60.
                int y = dScroll + (range <= 0 ? 0 : (Cursor.Position.Y - dY) * max / range);
                Content.AutoScrollPosition = new Point(0, Math.Max(0, Math.Min(max, y)));
                Update();
            };
        }

        private void EnsureSize()
        {
            int w = Clip.Width + 40, h = Clip.Height;
            if (Content.Left != 0 || Content.Top != 0 || Content.Width != w || Content.Height != h)
                Content.Bounds = new Rectangle(0, 0, w, h);
        }

        public void Update()
        {
            EnsureSize();
            int view = Clip.Height;
            int total = Content.DisplayRectangle.Height;
            // Content within 2 px of the view hides the thumb.
            if (total <= view + 2) { thumb.Visible = false; return; }

            int th = Math.Max(3, Clip.Width / 130);
            // Thumb height is view²/total with a 30 px minimum; 400²/1000 gives 160.
            int thumbH = Math.Max(30, view * view / total);
            int scroll = -Content.DisplayRectangle.Y;
            int max = total - view;
            int thumbY = max <= 0 ? 0 : (view - thumbH) * scroll / max;

            thumb.Bounds = new Rectangle(Clip.Width - th - 2, thumbY, th, thumbH);
            thumb.Visible = true;
            thumb.BringToFront();
        }
    }
}

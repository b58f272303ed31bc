using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Norneto.Tests
{
    /// <summary>Opens the main window as the program does and works its controls as a user would.</summary>
    internal static class AppHarness
    {
        /// <summary>Behind the licence: the test sets the licence (a role preview) and a profile itself.</summary>
        public static MainForm Open(string role = "light")
        {
            LicenseStore.Current = role == null ? null : License.MakePreview(role);
            if (ProfileStore.Current == null) ProfileStore.Current = new Profile { Username = "tester" };
            var f = new MainForm(false);
            f.Show();
            Application.DoEvents();
            return f;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            return All(root).OfType<T>().First(c => match == null || match(c));
        }

        /// <summary>The control whose (German) text is exactly this.</summary>
        public static T Text<T>(Control root, string text) where T : Control
        {
            return Find<T>(root, c => c.Text == text);
        }

        static void Call(Control c, string name, EventArgs e)
        {
            c.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }

        /// <summary>A left click at a point of the control (its centre by default), in the order Windows sends it.</summary>
        public static void Click(Control c, Point? at = null)
        {
            if (c is IButtonControl) { ((IButtonControl)c).PerformClick(); Application.DoEvents(); return; }
            Point p = at ?? new Point(c.Width / 2, c.Height / 2);
            var e = new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0);
            Call(c, "OnMouseDown", e);
            Call(c, "OnMouseUp", e);
            Call(c, "OnClick", e);
            Call(c, "OnMouseClick", e);
            Application.DoEvents();
        }

        /// <summary>Opens a page through its nav button in the sidebar.</summary>
        public static void Nav(MainForm f, string label)
        {
            Click(Find<NavButton>(f, n => n.Text == label));
        }

        /// <summary>Picks option i of a segmented switch by clicking it.</summary>
        public static void Pick(Segmented s, int i, int count)
        {
            Click(s, new Point((int)(3 + (s.Width - 6f) / count * (i + 0.5f)), s.Height / 2));
        }

        public static long LogMark()
        {
            string p = Environment.GetEnvironmentVariable("WIN32_STUB_LOG");
            return File.Exists(p) ? new FileInfo(p).Length : 0;
        }

        /// <summary>Stand-in log lines written since the mark.</summary>
        public static string[] LogSince(long mark)
        {
            string p = Environment.GetEnvironmentVariable("WIN32_STUB_LOG");
            if (!File.Exists(p)) return new string[0];
            using (var s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                s.Seek(mark, SeekOrigin.Begin);
                return new StreamReader(s).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}

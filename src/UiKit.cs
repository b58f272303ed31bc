/*
 * UiKit holds static helpers that build themed labels, cards, slider rows, check boxes and accent
 * buttons, plus formatters for slider values. Most of them add what they create to the given
 * parent and return it so the caller can keep a reference; Check and AccentButton only create and
 * return.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    internal static class UiKit
    {
        /// <summary>
        /// Returns the subtitle label rather than the title, so callers can change the subtitle
        /// text later.
        /// </summary>
        public static Label Header(Control parent, string title, string subtitle)
        {
            parent.Controls.Add(new Label {
                Text = title,
                Font = new Font("Segoe UI Semibold", 18F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Theme.Text, BackColor = Color.Transparent,
                AutoSize = true, Location = new Point(14, 12)
            });
            var sub = new Label {
                Text = subtitle, ForeColor = Theme.Muted,
                BackColor = Color.Transparent, Location = new Point(18, 54), Size = new Size(490, 20)
            };
            parent.Controls.Add(sub);
            return sub;
        }

        public static Card AddCard(Control parent, string title, Rectangle bounds, string hint = null)
        {
            var card = new Card { Bounds = bounds };
            card.Controls.Add(new Label {
                Text = title, Font = new Font("Segoe UI Semibold", 11F),
                ForeColor = Theme.Text, BackColor = Theme.Card,
                AutoSize = true, Location = new Point(14, 10), UseMnemonic = false
            });
            // The hint is right-aligned in a 286 px box ending 14 px from the card's right edge.
            if (hint != null)
                card.Controls.Add(new Label {
                    Text = hint, ForeColor = Theme.Muted, BackColor = Theme.Card,
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(bounds.Width - 300, 12), Size = new Size(286, 20)
                });
            parent.Controls.Add(card);
            return card;
        }

        public static SliderRow Row(Control parent, Rectangle bounds, string title,
            double min, double max, double def, Func<double, string> fmt, Action changed)
        {
            var row = new SliderRow(title, min, max, def, 1, fmt) { Bounds = bounds };
            // The value-change event's arguments are dropped; callers re-read the row themselves.
            row.ValueChanged += (s, e) => changed();
            parent.Controls.Add(row);
            return row;
        }

        public static CheckBox Check(string text, Point location, Color back)
        {
            return new CheckBox {
                Text = text, ForeColor = Theme.Text, BackColor = back,
                FlatStyle = FlatStyle.Flat, AutoSize = true, Location = location, Cursor = Cursors.Hand
            };
        }

        public static Button AccentButton(string text, Rectangle bounds)
        {
            var b = Theme.MakeButton(text, bounds);
            b.BackColor = Theme.Accent; b.ForeColor = Theme.OnAccent;
            b.FlatAppearance.BorderColor = Theme.Accent;
            b.FlatAppearance.MouseOverBackColor = Theme.AccentHover;
            return b;
        }

        /// <summary>
        /// Format "0" rounds to a whole number, so 12.6 becomes "13%".
        /// </summary>
        public static string Pct(double v) { return v.ToString("0") + "%"; }
        public static string Px(double v) { return v.ToString("0") + " px"; }
        public static Func<double, string> Signed(string unit)
        {
            // Only positive values get a plus sign: 5 gives "+5", while 0 and −3 print as "0" and
            // "-3", each followed by the unit.
            return v => (v > 0 ? "+" : "") + v.ToString("0") + unit;
        }
    }
}

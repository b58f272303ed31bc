/*
 * Shows play time for today, the week and the current fullscreen title, a seven-day chart and a
 * top list, all taken from PlayTime. It also offers tracker and break-reminder options saved in
 * Settings. Each card goes through the register callback so the owning page can show or hide the
 * section. The constructor loads option values under the loading flag, so handlers do not save
 * during setup. Refresh rewrites the labels and repaints the chart and list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Norneto
{
    internal class TimeSection
    {
        /// <summary>
        /// Set from outside and not read in this class.
        /// </summary>
        public bool Showing;
        private readonly IApp app;
        private readonly Label today;
        private readonly Label week;
        private readonly Label now;
        private readonly WeekChart chart;
        private readonly TopList top;
        private readonly CheckBox on;
        private readonly SliderRow remind;
        /// <summary>
        /// True only while the constructor copies stored values into the controls. It blocks the
        /// change handlers from saving those same values back.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Reads the host's settings on each access rather than keeping a copy.
        /// </summary>
        private Settings S { get { return app.Settings; } }

        public TimeSection(GlowPage page, IApp app, Action<Control> register)
        {
            this.app = app;
            Card hoursCard = UiKit.AddCard(page, "Heute gespielt", new Rectangle(16, 84, 572, 100));
            register(hoursCard);
            today = new Label
            {
                Font = new Font("Segoe UI Semibold", 22F),
                ForeColor = Theme.Accent,
                BackColor = Theme.Card,
                Bounds = new Rectangle(14, 34, 260, 52),
                TextAlign = ContentAlignment.MiddleLeft
            };
            hoursCard.Controls.Add(today);
            week = new Label
            {
                Font = new Font("Segoe UI Semibold", 9.5F),
                ForeColor = Theme.Text,
                BackColor = Theme.Card,
                Bounds = new Rectangle(280, 38, 278, 22),
                TextAlign = ContentAlignment.MiddleRight
            };
            hoursCard.Controls.Add(week);
            now = new Label
            {
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Theme.Muted,
                BackColor = Theme.Card,
                Bounds = new Rectangle(280, 62, 278, 20),
                TextAlign = ContentAlignment.MiddleRight
            };
            hoursCard.Controls.Add(now);

            Card chartCard = UiKit.AddCard(page, "Letzte 7 Tage", new Rectangle(16, 196, 572, 180));
            register(chartCard);
            chart = new WeekChart { Bounds = new Rectangle(14, 36, 544, 134) };
            chartCard.Controls.Add(chart);

            Card topCard = UiKit.AddCard(page, "Meistgespielt (7 Tage)", new Rectangle(16, 388, 572, 196));
            register(topCard);
            top = new TopList { Bounds = new Rectangle(14, 38, 544, 148) };
            topCard.Controls.Add(top);

            Card optionsCard = UiKit.AddCard(page, "Optionen", new Rectangle(16, 596, 572, 148));
            register(optionsCard);
            on = UiKit.Check("Zeit-Tracker an (zählt nur Vollbild-Fenster, liest kein Spiel)", new Point(16, 40), Theme.Card);
            on.CheckedChanged += (s, e) => { if (!loading) { S.TrackerOn = on.Checked; S.Save(); } };
            optionsCard.Controls.Add(on);
            // Slider positions 0 to 8 are 30-minute steps, and anything below 0.5 reads as off.
            // For example, position 3 is labeled as 5400 s, i.e. 90 minutes, and saves
            // BreakRemindMin = 90.
            remind = UiKit.Row(optionsCard, new Rectangle(6, 74, 560, 46), "Pausen-Erinnerung nach", 0, 8, 4,
                v => v < 0.5 ? "aus" : PlayTime.Format((int)Math.Round(v) * 1800),
                () =>
                {
                    if (loading) return;
                    S.BreakRemindMin = (int)Math.Round(remind.Value) * 30;
                    S.Save();
                });
            loading = true;
            on.Checked = S.TrackerOn;
            // Integer division drops partial steps and the value is clamped to the slider range:
            // 45 minutes shows position 1, and 300 minutes shows 8.
            remind.Value = Math.Max(0, Math.Min(8, S.BreakRemindMin / 30));
            loading = false;

            // Fills the labels on creation; later updates depend on callers invoking Refresh.
            Refresh();
        }

        public void Refresh()
        {
            today.Text = PlayTime.Format(PlayTime.DaySeconds(DateTime.Today));
            week.Text = "Diese Woche: " + PlayTime.Format(PlayTime.RangeSeconds(7));
            // An empty CurrentTitle means no fullscreen game is being counted right now.
            now.Text = PlayTime.CurrentTitle.Length > 0 ? "Gerade: " + PlayTime.CurrentTitle : "Gerade kein Spiel im Vollbild";
            chart.Invalidate();
            top.Invalidate();
        }
    }
}

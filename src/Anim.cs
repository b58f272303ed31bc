/*
 * A single shared WinForms timer with a 15 ms interval drives all number animations. Each job is a
 * step function that returns true once it is finished, at which point it is removed. The timer
 * stops when no jobs remain, and Run starts it again. Tween interpolates one float toward a target
 * along the eased curve and invalidates its owner control on every step, so the control repaints
 * using Value.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Norneto
{
    // ============================================================
    // Anim/Tween — ein Timer treibt alle Zahlen-Animationen
    // ============================================================
    internal static class Anim
    {
        static readonly Timer timer;
        static readonly List<Func<bool>> jobs;     // true = fertig
        static readonly Stopwatch clock;           // Wanduhr, nicht TimerTick-getaktet

        static Anim()
        {
            timer = new Timer { Interval = 15 };
            jobs = new List<Func<bool>>();
            clock = Stopwatch.StartNew();
            timer.Tick += delegate
            {
                // Walking backwards keeps RemoveAt from shifting entries that have not been
                // visited yet. Jobs appended during this tick lie past the starting index and run
                // from the next tick.
                for (int i = jobs.Count - 1; i >= 0; i--)
                {
                    // Immer weiterlaufen: ein fehlerhafter Job darf die ganze Schleife nicht toeten.
                    bool done;
                    try { done = jobs[i](); }
                    catch { done = true; }
                    if (done) jobs.RemoveAt(i);
                }
                // An empty list stops the timer so it does not tick idly; Run restarts it.
                if (jobs.Count == 0) timer.Stop();
            };
        }

        /// <summary>
        /// Progress comes from elapsed Stopwatch time rather than tick count, so slow ticks skip
        /// frames instead of stretching the duration.
        /// </summary>
        public static long Now { get { return clock.ElapsedMilliseconds; } }

        public static void Run(Func<bool> step) { jobs.Add(step); if (!timer.Enabled) timer.Start(); }

        // schnell los, sanft auslaufen (kubisch)
        public static double Ease(double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            // Cubic ease-out: t = 0.5 gives 1 - 0.5³ = 0.875, so most of the distance is covered
            // early.
            return 1 - Math.Pow(1 - t, 3);
        }
    }

    internal class Tween
    {
        readonly Control owner;
        float from, to, value;
        long start;
        int ms;
        bool running;

        public Tween(Control owner, float initial)
        {
            this.owner = owner;
            from = to = value = initial;
        }

        public float Value { get { return value; } }

        public void Snap(float v)
        {
            from = to = value = v;
            running = false;
            owner.Invalidate();
        }

        public void To(float target, int duration)
        {
            // Repeating the same target neither restarts the duration nor adds a job, whether the
            // tween is still moving there or already resting on it.
            if (target == to && (running || value == target)) return;
            // 0 heisst sofort; ohne sichtbares Fenster ebenso
            if (duration <= 0 || !owner.IsHandleCreated || !owner.Visible)
            {
                Snap(target);
                return;
            }
            // Starting from the current value means a retarget mid-flight continues without a
            // jump.
            from = value;
            to = target;
            ms = duration;
            start = Anim.Now;
            // Each tween registers only one Step job; a running job simply picks up the new from,
            // to and start.
            if (!running) { running = true; Anim.Run(Step); }
        }

        bool Step()
        {
            // Snap clears running, so a job still in the list ends quietly on its next tick.
            if (!running) return true;
            if (owner.IsDisposed) { running = false; return true; }
            // With ms = 200 and 50 ms elapsed, e = 0.25, Ease gives about 0.58, and value lands 58
            // % of the way from from to to.
            double e = (double)(Anim.Now - start) / ms;
            if (e >= 1) { value = to; running = false; owner.Invalidate(); return true; }
            value = from + (to - from) * (float)Anim.Ease(e);
            owner.Invalidate();
            return false;
        }
    }
}

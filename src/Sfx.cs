using System;
using System.IO;
using System.Media;
using System.Windows.Forms;

namespace Norneto
{
    // Kurze UI-Klänge, im Speicher erzeugt (WAV) und asynchron gespielt. Stumm, solange nicht
    // scharf geschaltet oder in den Einstellungen aus; ohne Tonausgabe bleibt es still.
    internal static class Sfx
    {
        public static readonly string[] PackNames = { "Sanft", "Klar", "Retro" };
        private const int Rate = 22050;
        private static bool on = true;
        private static int volume = 50, pack;
        // hält den Puffer des laufenden Klangs am Leben
        private static SoundPlayer player;

        /// <summary>Bis es gesetzt ist, spielt nichts (der Start bleibt stumm).</summary>
        public static bool Armed { get; set; }

        public static void Configure(bool on, int volume, int pack)
        {
            Sfx.on = on;
            Sfx.volume = Math.Max(0, Math.Min(100, volume));
            Sfx.pack = Math.Max(0, Math.Min(PackNames.Length - 1, pack));
        }

        // Je Klang: Folge aus (Startfrequenz, Endfrequenz, Millisekunden)
        public static void Click() { Play(1800, 1400, 18); }
        public static void Nav() { Play(900, 1300, 35); }
        public static void Switch() { Play(1200, 1200, 25, 1600, 1600, 30); }
        public static void Toggle(bool on)
        {
            if (on) Play(700, 1100, 40, 1100, 1500, 45);
            else Play(1500, 1100, 40, 1100, 700, 45);
        }
        public static void Success() { Play(880, 880, 70, 1320, 1320, 120); }
        public static void Error() { Play(330, 330, 90, 220, 220, 150); }

        private static void Play(params int[] seq)
        {
            if (!Armed || !on || volume == 0) return;
            try
            {
                SoundPlayer p = new SoundPlayer(new MemoryStream(Wave(seq)));
                player = p;
                p.Play();
            }
            catch { }
        }

        private static byte[] Wave(int[] seq)
        {
            int total = 0;
            for (int i = 0; i + 2 < seq.Length; i += 3) total += seq[i + 2] * Rate / 1000;
            double amp = 0.35 * volume / 100.0 * short.MaxValue;
            using (var ms = new MemoryStream())
            {
                var w = new BinaryWriter(ms);
                w.Write(new[] { 'R', 'I', 'F', 'F' }); w.Write(36 + total * 2);
                w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2);
                w.Write((short)2); w.Write((short)16);
                w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(total * 2);
                double phase = 0;
                for (int i = 0; i + 2 < seq.Length; i += 3)
                {
                    int n = seq[i + 2] * Rate / 1000;
                    for (int k = 0; k < n; k++)
                    {
                        double f = seq[i] + (seq[i + 1] - seq[i]) * (double)k / n;
                        phase += 2 * Math.PI * f / Rate;
                        // 3 ms Einschwingen, dann abklingen
                        double env = Math.Min(1.0, k / (0.003 * Rate)) * Math.Exp(-4.0 * k / n);
                        w.Write((short)(amp * env * Shape(phase)));
                    }
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        // eine Klangfarbe je Paket: Sinus, Sinus mit Oberton, Rechteck
        private static double Shape(double ph)
        {
            if (pack == 1) return (Math.Sin(ph) + 0.35 * Math.Sin(2 * ph)) / 1.35;
            if (pack == 2) return Math.Sin(ph) >= 0 ? 0.55 : -0.55;
            return Math.Sin(ph);
        }
    }

    // Spielt den Klick für anklickbare Steuerelemente, die keinen eigenen Klang haben.
    internal class ClickSoundFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != 0x0201) return false;   // WM_LBUTTONDOWN
            Control c = Control.FromHandle(m.HWnd);
            if (c == null || !c.Enabled || c.Cursor != Cursors.Hand) return false;
            // Diese spielen ihren eigenen Klang (oder bekommen ihn vom Aufrufer).
            if (c is FancyButton || c is NavButton || c is ProfileHeader || c is Segmented
                || c is LookPicker || c is Slider || c is Toggle) return false;
            Sfx.Click();
            return false;
        }
    }
}

using System;

namespace Norneto {
    // ====== Nachtmodus-Zeitplan ======
    // Von/Bis sind Minuten nach Mitternacht; das Fenster darf über Mitternacht gehen (21:00 – 07:00).
    internal static class NightMode {
        public static string Hm(int minutes) {
            int m = (minutes % 1440 + 1440) % 1440;
            return (m / 60).ToString("00") + ":" + (m % 60).ToString("00");
        }

        public static bool IsActive(Settings s, DateTime now) {
            if (s.NightOn) return true;   // von Hand an
            if (!s.NightAuto) return false;
            int t = now.Hour * 60 + now.Minute;
            int from = (s.NightFrom % 1440 + 1440) % 1440, to = (s.NightTo % 1440 + 1440) % 1440;
            return from <= to ? t >= from && t < to : t >= from || t < to;
        }

        /// <summary>0 = aus, sonst die eingestellte Stärke (10..100 %) als 0,1..1.</summary>
        public static double Strength(Settings s, DateTime now) {
            return IsActive(s, now) ? Math.Max(10, Math.Min(100, s.NightStrength)) / 100.0 : 0;
        }
    }
}

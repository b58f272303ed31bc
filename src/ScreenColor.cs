using System;
using System.Runtime.InteropServices;

namespace Norneto {
    // ====== Bildschirm-Farbfilter (Windows Magnification API) ======
    // Farbton, Sättigung, RGB, Helligkeit, Kontrast, Temperatur und Nachtmodus als eine
    // 5×5-Farbmatrix für den ganzen Bildschirm (Zeilenvektor-Form: Ausgabe = Eingabe · M).
    internal static class ScreenColor {
        [StructLayout(LayoutKind.Sequential)]
        struct MagColorEffect { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] public float[] M; }
        [DllImport("Magnification.dll")] static extern bool MagInitialize();
        [DllImport("Magnification.dll")] static extern bool MagUninitialize();
        [DllImport("Magnification.dll")] static extern bool MagSetFullscreenColorEffect(ref MagColorEffect effect);

        /// <summary>Stärke des Nachtfilters, 0 = aus, 1 = voll.</summary>
        public static double Night;
        static bool ready;
        static readonly object gate = new object();

        public static bool Init() {
            lock (gate) {
                if (ready) return true;
                // Fehlt die DLL (vor Windows 8) oder der Einstieg, bleibt der Filter aus.
                try { ready = MagInitialize(); } catch (DllNotFoundException) { ready = false; } catch (EntryPointNotFoundException) { ready = false; }
                return ready;
            }
        }

        public static void Apply(Settings s) {
            Set(Matrix(s.Hue, s.Saturation, s.Red, s.Green, s.Blue, s.Brightness, s.Contrast, s.Temperature, Night));
        }

        // Farben aus, aber der Nachtmodus läuft weiter.
        public static void ApplyNightOnly() { Set(Matrix(0, 100, 100, 100, 100, 0, 100, 0, Night)); }

        public static void Reset() { Set(Identity()); }

        public static void Shutdown() {
            lock (gate) {
                if (!ready) return;
                MagColorEffect e = Effect(Identity());
                MagSetFullscreenColorEffect(ref e);
                MagUninitialize();
                ready = false;
            }
        }

        static void Set(double[] m) {
            lock (gate) {
                if (!ready) return;
                MagColorEffect e = Effect(m);
                MagSetFullscreenColorEffect(ref e);
            }
        }

        static MagColorEffect Effect(double[] m) {
            var e = new MagColorEffect { M = new float[25] };
            for (int i = 0; i < 25; i++) e.M[i] = (float)m[i];
            return e;
        }

        static double[] Identity() {
            double[] m = new double[25];
            for (int i = 0; i < 5; i++) m[i * 5 + i] = 1;
            return m;
        }

        /// <summary>
        /// hue in Grad, sat/r/g/b/contrast in % (100 = neutral), bright und temp −50..50
        /// (temp + = wärmer), night 0..1. Reihenfolge: Farbton, Sättigung, RGB, Kontrast,
        /// Helligkeit, Temperatur, Nacht.
        /// </summary>
        internal static double[] Matrix(double hue, double sat, double r, double g, double b,
                                        double bright, double contrast, double temp, double night) {
            const double lr = 0.213, lg = 0.715, lb = 0.072;   // Luminanz-Gewichte
            double a = hue * Math.PI / 180, c = Math.Cos(a), sn = Math.Sin(a);
            // Farbton-Drehung um die Grauachse (Helligkeit bleibt gleich); Zeile = Eingangskanal.
            double[] m = Identity();
            Set3(m, lr + c * (1 - lr) - sn * lr,  lr - c * lr + sn * 0.143,  lr - c * lr - sn * (1 - lr),
                    lg - c * lg - sn * lg,        lg + c * (1 - lg) + sn * 0.140,  lg - c * lg + sn * lg,
                    lb - c * lb + sn * (1 - lb),  lb - c * lb - sn * 0.283,  lb + c * (1 - lb) + sn * lb);
            double s = sat / 100.0;
            double[] k = Identity();
            Set3(k, lr + (1 - lr) * s, lr - lr * s, lr - lr * s,
                    lg - lg * s, lg + (1 - lg) * s, lg - lg * s,
                    lb - lb * s, lb - lb * s, lb + (1 - lb) * s);
            m = Mul(m, k);
            double w = temp / 50.0, ct = contrast / 100.0;
            // Kanal-Verstärkung: RGB-Regler, Temperatur (warm = mehr Rot, weniger Blau) und Nacht
            // (nimmt Blau und etwas Grün weg).
            double[] gain = {
                r / 100.0 * (1 + 0.1 * w),
                g / 100.0 * (1 - 0.3 * night),
                b / 100.0 * (1 - 0.3 * w) * (1 - 0.8 * night)
            };
            double[] d = Identity();
            for (int i = 0; i < 3; i++) {
                d[i * 5 + i] = ct;
                d[20 + i] = 0.5 * (1 - ct) + bright / 200.0;   // Kontrast um die Mitte, dann Helligkeit
            }
            m = Mul(m, d);
            double[] t = Identity();
            for (int i = 0; i < 3; i++) t[i * 5 + i] = gain[i];
            return Mul(m, t);
        }

        static void Set3(double[] m, params double[] v) {
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i * 5 + j] = v[i * 3 + j];
        }

        static double[] Mul(double[] a, double[] b) {
            double[] o = new double[25];
            for (int i = 0; i < 5; i++)
                for (int j = 0; j < 5; j++) {
                    double sum = 0;
                    for (int k = 0; k < 5; k++) sum += a[i * 5 + k] * b[k * 5 + j];
                    o[i * 5 + j] = sum;
                }
            return o;
        }
    }

    // ====== Gamma-Kurve (gdi32 SetDeviceGammaRamp) ======
    // Gamma, Schatten aufhellen und Lichter dämpfen sind Kurven – die Farbmatrix kann das nicht.
    internal static class GammaRamp {
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
        [DllImport("gdi32.dll")] static extern bool SetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);

        /// <summary>false, wenn Windows oder der Treiber die letzte Kurve abgelehnt hat.</summary>
        public static bool LastOk = true;

        public static void Apply(Settings s) { LastOk = Set(Ramp(s.Gamma, s.ShadowLift, s.HighlightCut)); }

        public static void Reset() { Set(Ramp(100, 0, 0)); }

        static bool Set(ushort[] ramp) {
            IntPtr dc = GetDC(IntPtr.Zero);
            try { return SetDeviceGammaRamp(dc, ramp); }
            finally { ReleaseDC(IntPtr.Zero, dc); }
        }

        /// <summary>
        /// 3×256 Werte (R, G, B). gamma in % (100 = linear, 200 = Mitteltöne heller), lift und cut
        /// in %. Bei 100/0/0 ist die Kurve i·257.
        /// </summary>
        internal static ushort[] Ramp(double gamma, double lift, double cut) {
            ushort[] ramp = new ushort[768];
            double l = lift / 100.0, c = cut / 100.0, exp = 100.0 / Math.Max(1, gamma);
            for (int i = 0; i < 256; i++) {
                double x = i / 255.0;
                double y = Math.Pow(x, exp);
                y += l * 0.35 * Math.Sqrt(x) * (1 - x) * (1 - x);   // dunkle Töne anheben, Schwarz bleibt
                y *= 1 - c * 0.25 * x * x;                           // helle Töne dämpfen
                ushort v = (ushort)Math.Round(Math.Max(0, Math.Min(1, y)) * 65535);
                ramp[i] = ramp[256 + i] = ramp[512 + i] = v;
            }
            return ramp;
        }
    }
}

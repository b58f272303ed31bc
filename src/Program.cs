/*
 * Starts the application. Helper switches run one task and exit, and a named mutex keeps a single
 * instance. The process is then set up for DPI, timers, visual styles and error handling, and
 * saved settings, sounds, login and profile are loaded. Onboarding runs when the login or profile
 * is missing, before MainForm starts. Cleanup calls the shutdown and reset routines of several
 * services and runs from both global exception handlers.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;

namespace Norneto {
    static class Program {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        // Steadier timers = smoother frame pacing for the window animations.
        [DllImport("winmm.dll")]
        static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")]
        static extern uint timeEndPeriod(uint ms);

        [STAThread]
        static void Main(string[] args) {
            // Helper modes: do their job and exit without building a window.
            if (Array.IndexOf(args, "--purge-standby") >= 0) {
                // Failures in helper modes are swallowed so the process exits quietly.
                try { StandbyCleaner.DoPurge(); } catch { }
                return;
            }
            if (Array.IndexOf(args, "--proboost-apply") >= 0) {
                try { ProBoost.DoApply(); } catch { }
                return;
            }
            if (Array.IndexOf(args, "--proboost-revert") >= 0) {
                try { ProBoost.DoRevert(); } catch { }
                return;
            }
            if (Installer.Redirect(args)) return;
            bool created;
            bool justUpdated = Array.IndexOf(args, "--updated") >= 0;
            // With initiallyOwned true this thread owns the mutex at once if this call creates it;
            // created is false when the name already exists, that is, another instance holds it.
            using (Mutex single = new Mutex(true, "Norneto_SingleInstance", out created)) {
                if (!created && justUpdated) {
                    // After an update the old instance may still hold the
                    // mutex while it shuts down, so wait for it instead of
                    // failing at once.
                    bool mine = false;
                    try { mine = single.WaitOne(30000); }
                    catch (AbandonedMutexException) { mine = true; }
                    created = mine;
                }
                if (!created) {
                    MessageBox.Show(L.T("Norneto läuft bereits.") + "\n" + L.T("Du findest es unten rechts in der Taskleiste."),
                        "Norneto", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                SetProcessDPIAware();
                // Requests a 1 ms system timer resolution; Cleanup ends this period.
                try { timeBeginPeriod(1); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) {
                    Cleanup();
                    MessageBox.Show(e.Exception.Message, "Norneto Fehler");
                    Application.Exit();
                };
                AppDomain.CurrentDomain.UnhandledException += delegate { Cleanup(); };

                Settings boot = Settings.Load();
                Theme.LoadFrom(boot);
                // Any language other than "en" leaves L.En false.
                L.En = boot.Language == "en";
                Updater.CleanupOld();
                // Shortcut setup runs on a pool thread so it does not hold up startup.
                ThreadPool.QueueUserWorkItem(delegate { Installer.EnsureShortcuts(); });
                MainForm.JustUpdated = justUpdated;

                bool tray = Array.IndexOf(args, "--tray") >= 0;
                // The splash is skipped for tray starts and right after an update.
                if (!tray && !justUpdated) {
                    using (SplashForm splash = new SplashForm()) splash.ShowDialog();
                }
                // The user's sounds are armed before the first window plays
                // UI feedback, including first-run onboarding.
                try { Settings snd = Settings.Load(); Sfx.Configure(snd.SoundOn, snd.SoundVol, snd.SoundPack); Sfx.Armed = true; } catch { }
                // A remembered login is reused.
                LicenseStore.Current = LicenseStore.LoadValid();
                ProfileStore.Load();
                if (LicenseStore.Current == null || ProfileStore.Current == null) {
                    using (OnboardingForm wizard = new OnboardingForm(LicenseStore.Current == null)) {
                        // Cancelling onboarding ends the program before the main window is built.
                        if (wizard.ShowDialog() != DialogResult.OK) return;
                        if (wizard.Result != null) LicenseStore.Current = wizard.Result;
                    }
                }
                // If onboarding left no license in place, the program exits here.
                if (LicenseStore.Current == null) return;

                IconRefresh.Run();
                Application.Run(new MainForm(tray));
            }
        }

        static void Cleanup() {
            // Each step has its own try so a failure in one does not stop the rest.
            try { ScreenColor.Shutdown(); } catch { }
            try { GammaRamp.Reset(); } catch { }
            try { GameMode.Deactivate(); } catch { }
            try { TaskbarFx.Stop(); } catch { }
            try { LightPage.StopServices(); } catch { }
            try { NvVibrance.Set(50.0); } catch { }
            try { PlayTime.Save(); } catch { }
            try { timeEndPeriod(1); } catch { }
        }
    }
}

/*
 * Drives the main window through simulated clicks and private fields read by name. It checks that
 * a start without a licence ends at the onboarding wizard, and that each nav button shows exactly
 * one page. It also checks that the resolution, desktop and background pages change the display
 * mode, the taskbar look, the desktop files and the background effect, saving each choice at once.
 * Each test opens a window through the shared harness and finishes in a finally block with Quit,
 * which clears the static licence and profile so the next test starts empty. Several tests then
 * write defaults back into the settings file, because those values outlive the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Norneto.Tests.AppHarness;

namespace Norneto.Tests
{
    /// <summary>The main window behind the licence: navigation and the Auflösung, Desktop and Hintergrund pages.</summary>
    public class PagesTests
    {
        /// <summary>
        /// Reads a private instance field by its exact name. GetField returns null for a misspelt
        /// or renamed field, so the GetValue call then throws a NullReferenceException instead of
        /// naming the field.
        /// </summary>
        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>Quits through the tray's "Beenden", with the full restore, and disposes the window.</summary>
        static void Quit(MainForm f)
        {
            // The shared quit runs first and the window is disposed only after it. The two static
            // stores are then nulled so a later test does not see this window's licence or
            // profile.
            DisplayJobsTests.Kit.Quit(f);
            f.Dispose();
            LicenseStore.Current = null;
            ProfileStore.Current = null;
        }

        /// <summary>
        /// Returns the current display mode as {width, height, hz}, in that order, so whole arrays
        /// can be compared with Assert.Equal. The read itself must succeed.
        /// </summary>
        static int[] Mode()
        {
            int w, h, hz;
            Assert.True(RefreshRate.Current(out w, out h, out hz));
            return new[] { w, h, hz };
        }

        /// <summary>
        /// Program.Main as a plain start: splash, then (no stored licence) the wizard. A code the
        /// stand-in server refuses shows its refusal; cancelling ends the start without a main window.
        /// </summary>
        [Fact]
        public void StartWithoutLicenceShowsTheWizardAndARefusedCodeOpensNoWindow()
        {
            // data is a fresh folder for the server, removed in the finally block. The loop below
            // walks up from the test binary's folder until it finds the server script.
            string dir = AppDomain.CurrentDomain.BaseDirectory, data = Path.Combine(Path.GetTempPath(), "norneto-srv-" + Guid.NewGuid().ToString("N"));
            while (!File.Exists(Path.Combine(dir, "stubs/server/norneto_server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            // Binding port 0 lets the OS pick a free port. The listener is stopped right away so
            // the Python server can bind the same number.
            var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs/server/norneto_server.py") + "\" " + port + " \"" + data + "\"") { UseShellExecute = false });
            Environment.SetEnvironmentVariable("NORNETO_SERVER", "http://127.0.0.1:" + port);
            // Waits up to 200 × 50 ms, about 10 s, for the server to accept a connection. If it
            // never does, the loop simply ends and the test goes on.
            for (int i = 0; i < 200; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { System.Threading.Thread.Sleep(50); }
            }
            // Main reads the stored licence at start, so it is removed on disk and in memory to
            // force the wizard path.
            LicenseStore.Remove();
            LicenseStore.Current = null;
            // Main adds a crash handler that would outlive it in this test process.
            FieldInfo crash = typeof(Application).GetFields(BindingFlags.Static | BindingFlags.NonPublic).First(x => x.FieldType == typeof(System.Threading.ThreadExceptionEventHandler));
            // Kept so the finally block can put the handler field back as it was before Main ran.
            object crashBefore = crash.GetValue(null);
            string refusal = null;
            bool wizard = false, mainWindow = false;
            // Main windows already open from other tests are excluded, so mainWindow turns true
            // only for a window this start creates.
            var earlier = Application.OpenForms.OfType<MainForm>().ToList();
            // Main runs its own message loop and returns only when the start ends. The test
            // therefore steers the UI from a WinForms timer that ticks inside that loop every 50
            // ms.
            var driver = new Timer { Interval = 50 };
            driver.Tick += delegate
            {
                if (Application.OpenForms.OfType<MainForm>().Except(earlier).Any()) mainWindow = true;
                // Only a visible wizard counts; until one appears, each tick returns early.
                OnboardingForm w = Application.OpenForms.OfType<OnboardingForm>().FirstOrDefault(x => x.Visible);
                if (w == null) return;
                Label error = Field<Label>(w, "error");
                // On the first visible tick, name and code are filled in and next is pressed.
                // Later ticks wait for the error label to get text, record it once, then press the
                // window's chrome button to cancel, which lets Main return.
                if (!wizard)
                {
                    wizard = true;
                    Field<InputBox>(w, "nameBox").Value = "Tester";
                    Field<InputBox>(w, "codeBox").Value = "NRN-TEST-0000";
                    Click(Field<FancyButton>(w, "next"));
                }
                else if (refusal == null && error.Text.Length > 0)
                {
                    refusal = error.Text;
                    Click(Find<ChromeButton>(w));
                }
            };
            driver.Start();
            try
            {
                // Main is non-public, so it is called by reflection with an empty argument array,
                // a plain start without switches. The call blocks until the wizard is closed.
                typeof(MainForm).Assembly.GetType("Norneto.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Runs even if Main throws: it stops the driver, restores the handler, ends the
                // server, clears the server address and removes its folder. Failures while killing
                // or deleting are ignored.
                driver.Stop();
                crash.SetValue(null, crashBefore);
                try { server.Kill(); server.WaitForExit(); } catch { }
                Environment.SetEnvironmentVariable("NORNETO_SERVER", null);
                try { Directory.Delete(data, true); } catch { }
            }
            // A refused code must leave no new main window and no licence, neither in memory nor
            // on disk.
            Assert.True(wizard);
            Assert.Equal("Dieser Code ist ungültig.", refusal);
            Assert.False(mainWindow);
            Assert.Null(LicenseStore.Current);
            Assert.Null(LicenseStore.LoadValid());
        }

        [Fact]
        public void EveryPageOpensFromItsNavButton()
        {
            MainForm f = Open();
            try
            {
                Control[] pages = Field<Control[]>(f, "pages");
                NavButton[] navs = Field<NavButton[]>(f, "navs");
                // Walks from the last button to the first. After each click only pages[i] may be
                // visible, so navs and pages must be in the same order.
                for (int i = navs.Length - 1; i >= 0; i--)
                {
                    // The profile page's button is hidden: the header opens it.
                    if (navs[i].Visible) Click(navs[i]);
                    else Click(Field<ProfileHeader>(f, "profileHeader"));
                    for (int j = 0; j < pages.Length; j++) Assert.Equal(i == j, pages[j].Visible);
                }
                // Pins the page indexes used by the field names elsewhere: 3, 4 and 7.
                Assert.IsType<ResolutionPage>(pages[3]);
                Assert.IsType<DesktopPage>(pages[4]);
                Assert.IsType<BackgroundPage>(pages[7]);
            }
            finally { Quit(f); }
        }

        [Fact]
        public void ResolutionChangesKeepTheFirstModeAndGoBack()
        {
            // Read before the window opens, so this is the mode the test must end on.
            int[] start = Mode();
            MainForm f = Open();
            try
            {
                Settings s = f.Settings;
                // Zeroed so the window starts with no saved previous mode and no restore on exit;
                // the first Übernehmen then records start.
                s.ResPrevW = s.ResPrevH = s.ResPrevHz = 0;
                s.ResRestoreOnExit = false;
                Nav(f, "Auflösung");
                var page = Field<ResolutionPage>(f, "resolutionPage");
                ListBox sizes = Field<ListBox>(page, "sizes"), rates = Field<ListBox>(page, "rates");
                // Items are formatted as "W × H" and "N Hz"; for example 1920, 1080, 60 gives
                // "1920 × 1080" and "60 Hz".
                Assert.Equal(start[0] + " × " + start[1], sizes.SelectedItem);
                Assert.Equal(start[2] + " Hz", rates.SelectedItem);

                // Two changes in a row: the mode from before the first one is kept.
                for (int round = 0; round < 2; round++)
                {
                    // Takes the next size, wrapping to the first after the last, and the last
                    // entry of the rate list.
                    sizes.SelectedIndex = (sizes.SelectedIndex + 1) % sizes.Items.Count;
                    rates.SelectedIndex = rates.Items.Count - 1;
                    string chosen = sizes.SelectedItem + " @ " + rates.SelectedItem;
                    Click(Text<Button>(page, "Übernehmen"));
                    int[] now = Mode();
                    // The applied mode must match the chosen entries exactly, rebuilt in the same
                    // text form.
                    Assert.Equal(chosen, now[0] + " × " + now[1] + " @ " + now[2] + " Hz");
                    Settings saved = Settings.Load();
                    // Both rounds read the settings file back. The previous mode stays start in
                    // round two, not the mode set in round one.
                    Assert.Equal(start, new[] { saved.ResPrevW, saved.ResPrevH, saved.ResPrevHz });
                }

                // The back button's label begins with "Zurück auf". Pressing it restores start,
                // clears the saved previous mode to 0 and disables the button.
                Click(Find<Button>(page, b => b.Text.StartsWith("Zurück auf")));
                Assert.Equal(start, Mode());
                Assert.Equal(0, Settings.Load().ResPrevW);
                Assert.False(Find<Button>(page, b => b.Text.StartsWith("Zurück")).Enabled);

                // "Restore on exit": a changed mode goes back when Norneto quits.
                Click(Text<CheckBox>(page, "Beim Beenden von Norneto zurückstellen"));
                // With restore on exit checked, one more change leaves the mode away from start
                // and saves the flag.
                sizes.SelectedIndex = (sizes.SelectedIndex + 1) % sizes.Items.Count;
                Click(Text<Button>(page, "Übernehmen"));
                Assert.NotEqual(start, Mode());
                Assert.True(Settings.Load().ResRestoreOnExit);
            }
            finally { Quit(f); }
            // Quit has run, so the mode must be back at start with the previous mode cleared. The
            // flag is then switched off so it does not carry into later tests.
            Assert.Equal(start, Mode());
            Settings last = Settings.Load();
            Assert.Equal(0, last.ResPrevW);
            last.ResRestoreOnExit = false;
            last.Save();
        }

        [Fact]
        public void TaskbarLookAndWindowsTransparency()
        {
            MainForm f = Open();
            // LogMark and LogSince limit the checks to log lines written after this point, so
            // calls from earlier tests don't count.
            long mark = LogMark();
            try
            {
                Nav(f, "Desktop");
                var page = Field<DesktopPage>(f, "desktopPage");
                // Turns the taskbar effect on, picks option 2 of 4, sets opacity 70 and the accent
                // colour. The file read right after shows each change is saved at once.
                Click(Field<Toggle>(page, "tbToggle"));
                Pick(Field<Segmented>(page, "tbMode"), 2, 4);
                Field<SliderRow>(page, "tbOpacity").Value = 70;
                Click(Text<CheckBox>(page, "Akzentfarbe statt Schwarz"));
                Settings saved = Settings.Load();
                Assert.True(saved.TbOn && saved.TbAccent);
                Assert.Equal(new[] { 2, 70 }, new[] { saved.TbMode, saved.TbOpacity });
                // The taskbar look is applied through SetWindowCompositionAttribute, seen as a log
                // line.
                Assert.Contains(LogSince(mark), l => l.StartsWith("SetWindowCompositionAttribute"));

                Toggle win = Field<Toggle>(page, "winTransparency");
                // The Windows transparency toggle starts on. One click must write 0 to
                // EnableTransparency under the current user's Personalize key.
                Assert.True(win.On);
                Click(win);
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    Assert.Equal(0, (int)k.GetValue("EnableTransparency"));
                // RefreshState reads the state again, so the toggle shows off from the stored
                // value and not only from the click. The next click turns it back on.
                page.RefreshState();
                Assert.False(win.On);
                Click(win);
                Assert.True(win.On);
            }
            finally
            {
                Quit(f);
                // Puts the taskbar values back to off, mode 0, opacity 40 for later tests.
                Settings back = Settings.Load();
                back.TbOn = back.TbAccent = false; back.TbMode = 0; back.TbOpacity = 40;
                back.Save();
            }
        }

        [Fact]
        public void DesktopPreviewCleanUpAndUndo()
        {
            // Builds a temporary desktop with one folder, two pictures, a text file, a song and a
            // shortcut.
            string desk = Path.Combine(Path.GetTempPath(), "norneto-desk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(desk, "Fotos"));
            foreach (string name in new[] { "a.png", "b.jpg", "notes.txt", "song.mp3", "Game.lnk" })
                File.WriteAllText(Path.Combine(desk, name), name);
            // Removes any undo list from an earlier run so the undo button starts disabled.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto", "desktop-undo.txt"));
            // DesktopDir follows XDG_DESKTOP_DIR, as the first assertion checks, so the cleaner
            // works only on the temp folder.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
            MainForm f = Open();
            long mark = LogMark();
            try
            {
                Assert.Equal(desk, DesktopCleaner.DesktopDir);
                Nav(f, "Desktop");
                var page = Field<DesktopPage>(f, "desktopPage");
                // Switches the desktop page to section 1 of 3.
                Pick(Field<Segmented>(page, "section"), 1, 3);
                Label result = Field<Label>(page, "result");
                Button undo = Text<Button>(page, "Rückgängig");
                Assert.False(undo.Enabled);

                // Folders stay on the desktop unless the user says otherwise; saved at once.
                Click(Text<CheckBox>(page, "Ordner auf dem Desktop lassen"));
                // Unchecking saves false at once, so the Fotos folder is moved along with the
                // files.
                Assert.False(Settings.Load().DeskKeepFolders);

                Click(Text<Button>(page, "Vorschau"));
                // Preview counts 5 items: 2 pictures, 1 song, 1 document and 1 folder. Game.lnk is
                // not counted, and nothing moves yet.
                Assert.Equal("5 Dateien werden einsortiert.\n\nBilder: 2   ·   Musik: 1   ·   Dokumente: 1   ·   Ordner: 1", result.Text);
                Assert.True(File.Exists(Path.Combine(desk, "a.png")));

                Click(Text<Button>(page, "Aufräumen"));
                // Files go into per-kind folders under RootName on the desktop and the folder goes
                // into Ordner. The shortcut stays and undo becomes available.
                Assert.Equal("5 einsortiert. Rückgängig geht jederzeit.", result.Text);
                string root = Path.Combine(desk, DesktopCleaner.RootName);
                Assert.True(File.Exists(Path.Combine(root, "Bilder", "b.jpg")));
                Assert.True(Directory.Exists(Path.Combine(root, "Ordner", "Fotos")));
                Assert.True(File.Exists(Path.Combine(desk, "Game.lnk")));
                Assert.True(undo.Enabled);

                Click(Text<Button>(page, "Ordner öffnen"));
                // The open call reaches the log asynchronously, so the log is polled up to 100 ×
                // 20 ms.
                for (int i = 0; i < 100 && !LogSince(mark).Contains("explorer.exe " + root); i++) System.Threading.Thread.Sleep(20);
                Assert.Contains("explorer.exe " + root, LogSince(mark));

                Click(Text<Button>(page, "Vorschau"));
                // A second preview finds nothing to sort, since only the root folder and the
                // shortcut are left.
                Assert.Equal("Dein Desktop ist schon aufgeräumt. ✓", result.Text);

                // Undo moves all 5 back, removes the root folder and disables the button again.
                Click(undo);
                Assert.Equal("5 zurück auf den Desktop", result.Text);
                Assert.True(File.Exists(Path.Combine(desk, "song.mp3")));
                Assert.True(Directory.Exists(Path.Combine(desk, "Fotos")));
                Assert.False(Directory.Exists(root));
                Assert.False(undo.Enabled);
            }
            finally
            {
                Quit(f);
                // Clears the environment variable, saves the default of keeping folders, then
                // deletes the temp desktop.
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
                Settings back = Settings.Load();
                back.DeskKeepFolders = true;
                back.Save();
                Directory.Delete(desk, true);
            }
        }

        [Fact]
        public void BackgroundModeSpeedDimAndPicture()
        {
            // An 8×8 PNG in the temp folder serves as the picture.
            string pic = Path.Combine(Path.GetTempPath(), "norneto-bg-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(8, 8)) bmp.Save(pic, ImageFormat.Png);
            MainForm f = Open();
            try
            {
                Nav(f, "Hintergrund");
                var page = Field<BackgroundPage>(f, "backgroundPage");
                Control[] tiles = Field<Control[]>(page, "tiles");
                // There is one tile per effect name.
                Assert.Equal(BackgroundFX.Names.Length, tiles.Length);

                // Clicking tile 3 sets mode 3 in the running effect, and the sliders set speed 150
                // and dim 30. All three are saved at once.
                Click(tiles[3]);
                Assert.Equal(3, BackgroundFX.Mode);
                Field<SliderRow>(page, "speed").Value = 150;
                Field<SliderRow>(page, "dim").Value = 30;
                Assert.Equal(150, BackgroundFX.Speed);
                Assert.Equal(30, BackgroundFX.Dim);
                Settings saved = Settings.Load();
                Assert.Equal(new[] { 3, 150, 30 }, new[] { saved.BgMode, saved.BgSpeed, saved.BgDim });

                // The picture the file dialog hands over switches to "Bild".
                page.GetType().GetMethod("SetImage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, new object[] { pic });
                Assert.Equal(1, BackgroundFX.Mode);
                Assert.Equal(pic, BackgroundFX.ImagePath);
                saved = Settings.Load();
                Assert.Equal(1, saved.BgMode);
                Assert.Equal(pic, saved.BgImage);
            }
            finally
            {
                Quit(f);
                Settings back = Settings.Load();
                // Writes the defaults 0, 100, 55 and an empty picture to both the settings file
                // and the running effect. LoadImage runs after the path is reset and before the
                // picture file is deleted.
                back.BgMode = 0; back.BgSpeed = 100; back.BgDim = 55; back.BgImage = "";
                back.Save();
                BackgroundFX.Mode = 0; BackgroundFX.Speed = 100; BackgroundFX.Dim = 55; BackgroundFX.ImagePath = "";
                BackgroundFX.LoadImage();
                File.Delete(pic);
            }
        }
    }
}

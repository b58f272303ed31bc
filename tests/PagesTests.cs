using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Norneto.Tests
{
    /// <summary>The main window behind the licence: navigation and the Auflösung, Desktop and Hintergrund pages.</summary>
    public class PagesTests
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        static MainForm Open()
        {
            LicenseStore.Current = License.MakePreview("light");
            ProfileStore.Current = new Profile { DisplayName = "Tester", Username = "tester" };
            var f = new MainForm(false);
            f.Show();
            Application.DoEvents();
            return f;
        }

        /// <summary>Quits as the tray's "Beenden" does, with the full restore.</summary>
        static void Quit(MainForm f)
        {
            typeof(MainForm).GetField("exiting", Any).SetValue(f, true);
            f.Close();
            f.Dispose();
            LicenseStore.Current = null;
            ProfileStore.Current = null;
        }

        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }

        static void Call(object o, string method, params object[] args)
        {
            Type t = o.GetType();
            MethodInfo m = null;
            while (m == null && t != null) { m = t.GetMethod(method, Any | BindingFlags.DeclaredOnly); t = t.BaseType; }
            m.Invoke(o, args);
        }

        static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); Application.DoEvents(); }

        /// <summary>A left click in the middle of segment i, as the user picks it.</summary>
        static void Pick(Segmented s, int i, int count)
        {
            int x = (int)(3 + (i + 0.5) * (s.Width - 6f) / count);
            Call(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, s.Height / 2, 0));
            Call(s, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, s.Height / 2, 0));
        }

        static List<T> All<T>(Control root) where T : Control
        {
            var list = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) list.Add((T)c);
                list.AddRange(All<T>(c));
            }
            return list;
        }

        static T Find<T>(Control root, string textStart) where T : Control
        {
            foreach (T c in All<T>(root)) if (c.Text.StartsWith(textStart)) return c;
            throw new InvalidOperationException("no " + typeof(T).Name + " \"" + textStart + "\"");
        }

        [Fact]
        public void EveryPageOpensFromItsNavButton()
        {
            MainForm f = Open();
            try
            {
                Control[] pages = Field<Control[]>(f, "pages");
                NavButton[] navs = Field<NavButton[]>(f, "navs");
                Assert.Equal(9, navs.Length);
                for (int i = navs.Length - 1; i >= 0; i--)
                {
                    Click(navs[i]);
                    for (int j = 0; j < pages.Length; j++) Assert.Equal(i == j, pages[j].Visible);
                    Assert.True(navs[i].Selected);
                }
                Assert.IsType<ResolutionPage>(pages[3]);
                Assert.IsType<DesktopPage>(pages[4]);
                Assert.IsType<BackgroundPage>(pages[7]);
            }
            finally { Quit(f); }
        }

        static int[] Mode()
        {
            int w, h, hz;
            Assert.True(RefreshRate.Current(out w, out h, out hz));
            return new[] { w, h, hz };
        }

        [Fact]
        public void ResolutionChangesKeepTheFirstModeAndGoBack()
        {
            MainForm f = Open();
            int[] start = Mode();
            try
            {
                Settings s = f.Settings;
                s.ResPrevW = s.ResPrevH = s.ResPrevHz = 0;
                s.ResRestoreOnExit = false;
                Click(Field<NavButton[]>(f, "navs")[3]);
                var page = Field<ResolutionPage>(f, "resolutionPage");
                ListBox sizes = Field<ListBox>(page, "sizes"), rates = Field<ListBox>(page, "rates");
                Assert.Equal(start[0] + " × " + start[1], sizes.SelectedItem);

                // Two changes in a row: the mode from before the first one is kept.
                for (int round = 0; round < 2; round++)
                {
                    sizes.SelectedIndex = (sizes.SelectedIndex + 1) % sizes.Items.Count;
                    rates.SelectedIndex = rates.Items.Count - 1;
                    string size = (string)sizes.SelectedItem, hz = (string)rates.SelectedItem;
                    Click(Find<Button>(page, "Übernehmen"));
                    int[] now = Mode();
                    Assert.Equal(size + " @ " + hz, now[0] + " × " + now[1] + " @ " + now[2] + " Hz");
                    Settings saved = Settings.Load();
                    Assert.Equal(start, new[] { saved.ResPrevW, saved.ResPrevH, saved.ResPrevHz });
                }

                Button back = Find<Button>(page, "Zurück auf");
                Assert.True(back.Enabled);
                Click(back);
                Assert.Equal(start, Mode());
                Assert.Equal(0, Settings.Load().ResPrevW);
                Assert.False(Find<Button>(page, "Zurück").Enabled);

                // "Restore on exit": a changed mode goes back when Norneto quits.
                Find<CheckBox>(page, "Beim Beenden").Checked = true;
                sizes.SelectedIndex = (sizes.SelectedIndex + 1) % sizes.Items.Count;
                Click(Find<Button>(page, "Übernehmen"));
                Assert.NotEqual(start, Mode());
                Assert.True(Settings.Load().ResRestoreOnExit);
            }
            finally { Quit(f); }
            Assert.Equal(start, Mode());
            Settings last = Settings.Load();
            Assert.Equal(0, last.ResPrevW);
            last.ResRestoreOnExit = false;
            last.Save();
        }

        static void Switch(Toggle t) { Call(t, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)); }

        static string StubLogFrom(long mark)
        {
            string path = Environment.GetEnvironmentVariable("WIN32_STUB_LOG");
            string all = File.Exists(path) ? File.ReadAllText(path) : "";
            return all.Substring((int)Math.Min(mark, all.Length));
        }

        static long StubLogMark()
        {
            string path = Environment.GetEnvironmentVariable("WIN32_STUB_LOG");
            return File.Exists(path) ? File.ReadAllText(path).Length : 0;
        }

        [Fact]
        public void TaskbarLookAndWindowsTransparency()
        {
            MainForm f = Open();
            long mark = StubLogMark();
            try
            {
                Click(Field<NavButton[]>(f, "navs")[4]);
                var page = Field<DesktopPage>(f, "desktopPage");
                Switch(Field<Toggle>(page, "tbToggle"));
                Pick(Field<Segmented>(page, "tbMode"), 2, 4);
                Field<SliderRow>(page, "tbOpacity").Value = 70;
                Find<CheckBox>(page, "Akzentfarbe statt Schwarz").Checked = true;
                Settings saved = Settings.Load();
                Assert.True(saved.TbOn && saved.TbAccent);
                Assert.Equal(new[] { 2, 70 }, new[] { saved.TbMode, saved.TbOpacity });
                Assert.Contains("SetWindowCompositionAttribute", StubLogFrom(mark));

                Toggle win = Field<Toggle>(page, "winTransparency");
                Assert.True(win.On);
                Switch(win);
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    Assert.Equal(0, (int)k.GetValue("EnableTransparency"));
                page.RefreshState();
                Assert.False(win.On);
                Switch(win);
                Assert.True(win.On);
            }
            finally
            {
                Quit(f);
                Settings back = Settings.Load();
                back.TbOn = back.TbAccent = false; back.TbMode = 0; back.TbOpacity = 40;
                back.Save();
            }
        }

        [Fact]
        public void DesktopPreviewCleanUpAndUndo()
        {
            string desk = Path.Combine(Path.GetTempPath(), "norneto-desk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(desk, "Fotos"));
            foreach (string name in new[] { "a.png", "b.jpg", "notes.txt", "song.mp3", "Game.lnk" })
                File.WriteAllText(Path.Combine(desk, name), name);
            string undoFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto", "desktop-undo.txt");
            File.Delete(undoFile);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
            MainForm f = Open();
            try
            {
                Assert.Equal(desk, DesktopCleaner.DesktopDir);
                Settings s = f.Settings;
                s.DeskKeepLinks = s.DeskKeepFolders = s.DeskOneFolder = true;
                Click(Field<NavButton[]>(f, "navs")[4]);
                var page = Field<DesktopPage>(f, "desktopPage");
                page.RefreshState();
                Pick(Field<Segmented>(page, "section"), 1, 3);
                Label result = Field<Label>(page, "result");
                Button undo = Find<Button>(page, "Rückgängig");
                Assert.False(undo.Enabled);

                // Folders stay on the desktop unless the user says otherwise; saved at once.
                Find<CheckBox>(page, "Ordner auf dem Desktop").Checked = false;
                Assert.False(Settings.Load().DeskKeepFolders);

                Click(Find<Button>(page, "Vorschau"));
                Assert.Equal("5 Dateien werden einsortiert.\n\nBilder: 2   ·   Musik: 1   ·   Dokumente: 1   ·   Ordner: 1", result.Text);
                Assert.True(File.Exists(Path.Combine(desk, "a.png")));

                Click(Find<Button>(page, "Aufräumen"));
                Assert.Equal("5 einsortiert. Rückgängig geht jederzeit.", result.Text);
                string root = Path.Combine(desk, DesktopCleaner.RootName);
                Assert.True(File.Exists(Path.Combine(root, "Bilder", "b.jpg")));
                Assert.True(Directory.Exists(Path.Combine(root, "Ordner", "Fotos")));
                Assert.True(File.Exists(Path.Combine(desk, "Game.lnk")));
                Assert.True(undo.Enabled);

                Click(Find<Button>(page, "Vorschau"));
                Assert.Equal("Dein Desktop ist schon aufgeräumt. ✓", result.Text);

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
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
                Settings back = Settings.Load();
                back.DeskKeepFolders = true;
                back.Save();
                if (Directory.Exists(desk)) Directory.Delete(desk, true);
            }
        }

        [Fact]
        public void BackgroundModeSpeedDimAndPicture()
        {
            string pic = Path.Combine(Path.GetTempPath(), "norneto-bg-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(8, 8)) bmp.Save(pic, ImageFormat.Png);
            MainForm f = Open();
            try
            {
                Click(Field<NavButton[]>(f, "navs")[7]);
                var page = Field<BackgroundPage>(f, "backgroundPage");
                Control[] tiles = Field<Control[]>(page, "tiles");
                Assert.Equal(BackgroundFX.Names.Length, tiles.Length);

                Click(tiles[2]);
                Assert.Equal(2, BackgroundFX.Mode);
                Field<SliderRow>(page, "speed").Value = 150;
                Field<SliderRow>(page, "dim").Value = 30;
                Assert.Equal(150, BackgroundFX.Speed);
                Assert.Equal(30, BackgroundFX.Dim);
                Settings saved = Settings.Load();
                Assert.Equal(new[] { 2, 150, 30 }, new[] { saved.BgMode, saved.BgSpeed, saved.BgDim });

                // The picture (what the file dialog hands over) switches to "Bild".
                Call(page, "SetImage", pic);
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
                back.BgMode = 0; back.BgSpeed = 100; back.BgDim = 55; back.BgImage = "";
                back.Save();
                BackgroundFX.Mode = 0; BackgroundFX.Speed = 100; BackgroundFX.Dim = 55; BackgroundFX.ImagePath = "";
                BackgroundFX.LoadImage();
                File.Delete(pic);
            }
        }
    }
}

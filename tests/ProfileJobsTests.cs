/*
 * Opens the main window through PageRun with a fixed profile and checks the profile page: its card
 * and play-time tiles, copying the username, renaming through the editor against the local Python
 * name server, and saving the card as a PNG. The constructor swaps in a new profile before every
 * test. Dispose deletes the profile, avatar and licence files and puts the earlier profile back,
 * so tests do not see each other's state. Show is the common entry and opens the page the way a
 * user does, through the sidebar header.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Norneto.Tests.AppHarness;
using static Norneto.Tests.PageRun;

namespace Norneto.Tests
{
    public class ProfileJobsTests : IDisposable
    {
        /// <summary>
        /// Captured by the field initializer, which runs before the constructor body replaces the
        /// profile.
        /// </summary>
        readonly Profile was = ProfileStore.Current;

        public ProfileJobsTests() { ProfileStore.Current = new Profile { DisplayName = "tester", Username = "tester" }; }

        /// <summary>
        /// Deletes the saved profile and avatar, drops the cached avatar and the licence, then
        /// restores the profile captured at construction.
        /// </summary>
        public void Dispose()
        {
            File.Delete(Path.Combine(Dir, "profile.dat"));
            File.Delete(ProfileStore.AvatarPath);
            ProfileStore.Avatar = null;
            LicenseStore.Remove();
            ProfileStore.Current = was;
        }

        /// <summary>The profile page, opened by a click on the profile header in the sidebar.</summary>
        static ProfilePage Show(PageRun r)
        {
            ProfileHeader header = Find<ProfileHeader>(r.F);
            Click(header);
            var page = Find<ProfilePage>(r.F);
            // The page must be visible and the header marked as selected.
            Assert.True(page.Visible && header.Selected);
            return page;
        }

        [Fact]
        public void ProfilePageShowsTheCardAndThePlayTimeStatistics()
        {
            // 90 minutes in a full-screen game today, as the window's play-time tick counts them, on no earlier record.
            File.Delete(Path.Combine(Dir, "playtime.dat"));
            // Starts from an empty record. With the foreground named Testspiel, one tick of 5400
            // counts 90 minutes for that game.
            PlayTime.Load();
            Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Testspiel");
            PlayTime.Tick(5400);
            Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
            // A profile saved with a picture, read back as the program's start reads it.
            using (var pic = new Bitmap(192, 192)) ProfileStore.Save(ProfileStore.Current, pic, false);
            // The profile was saved with a 192×192 picture; Load reads it back so the page gets an
            // avatar.
            ProfileStore.Load();
            try
            {
                using (var r = new PageRun(null))
                {
                    var page = Show(r);
                    Assert.Same(ProfileStore.Current, Get<ProfileHero>(page, "hero").Profile);
                    Assert.NotNull(Get<ProfileHero>(page, "hero").Avatar);
                    Assert.Equal("LIGHT", ProfileHero.BadgeText());
                    var tiles = Get<StatTile[]>(page, "stats");
                    // All three ranges show 1 h 30 min because the only record is today's; the
                    // fourth tile names the game.
                    Assert.Equal(new[] { "1 h 30 min", "1 h 30 min", "1 h 30 min", "Testspiel" }, tiles.Select(t => Get<string>(t, "value")));
                    Assert.Equal(new[] { "Heute", "Letzte 7 Tage", "Letzte 30 Tage", "Top-Spiel (30 T.)" }, tiles.Select(t => Get<string>(t, "label")));
                }
            }
            finally
            {
                // A short tick without the foreground override comes first; then the record is
                // deleted and loaded again as empty.
                PlayTime.Tick(5);
                File.Delete(Path.Combine(Dir, "playtime.dat"));
                PlayTime.Load();
            }
        }

        [Fact]
        public void CopyUsernamePutsItOnTheClipboardUntilThePageIsShownAgain()
        {
            using (var r = new PageRun(null))
            {
                // After copying, the button reads "Kopiert ✓". It reverts only when the page is
                // shown again, here after a visit to Design.
                FancyButton copy = Find<FancyButton>(Show(r), b => b.Text == "Namen kopieren");
                Click(copy);
                Assert.Equal("tester", Clipboard.GetText());
                Assert.Equal("Kopiert ✓", copy.Text);
                Nav(r.F, "Design");
                Show(r);
                Assert.Equal("Namen kopieren", copy.Text);
            }
        }

        [Fact]
        public void UsernameIsChangedInTheEditorAndATakenNameIsRefused()
        {
            // The stand-in name server on a free port, as in LicenceTests.
            string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norneto-srv-" + Guid.NewGuid().ToString("N"))).FullName, names = Path.Combine(data, "names.json");
            // names.json starts with "vergeben" held by another code, so a check of that name is
            // expected to answer Taken.
            File.WriteAllText(names, "{\"vergeben\": \"CODE-X\"}");
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/server/norneto_server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Process srv = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs/server/norneto_server.py") + "\" " + port + " \"" + data + "\"") { UseShellExecute = false });
            Environment.SetEnvironmentVariable("NORNETO_SERVER", "http://127.0.0.1:" + port);
            // A licence stored under the old name, so the window confirms "tester" with the server
            // after its start.
            LicenseStore.Save("CODE-J2", "tester", "unsigned");
            try
            {
                // Waits up to 15 s for the server to accept connections.
                Assert.True(Pump(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 15000));
                using (var r = new PageRun(null))
                {
                    // The window confirms the stored name with the server 4 s after its start.
                    Assert.True(Pump(() => File.ReadAllText(names).Contains("\"tester\": \"CODE-J2\""), 10000));
                    var page = Show(r);
                    ProfileEditForm edit = null;
                    NameServer.Result shortened = NameServer.Result.Ok;
                    int wait = 0;
                    // type sets the raw text box. save presses the save button only once the
                    // checker has nothing pending and its last answer equals res; otherwise the
                    // step returns false and runs again.
                    Func<string, bool> type = name => { Get<InputBox>(edit, "userBox").Box.Text = name; return true; };
                    Func<NameServer.Result, bool> save = res =>
                    {
                        var checker = Get<UsernameChecker>(edit, "checker");
                        if (checker.Pending || checker.Last != res) return false;
                        Click(Get<FancyButton>(edit, "save"));
                        return true;
                    };
                    // Each step acts on the editor once it is found among the open forms. The
                    // click on "Benutzernamen ändern" below opens it.
                    Steps(() => (edit = Application.OpenForms.OfType<ProfileEditForm>().FirstOrDefault()) != null && type("Vergeben"),
                        // The check of "vergeben" is sent, then the name is shortened before its answer is in.
                        () => { typeof(UsernameChecker).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Get<UsernameChecker>(edit, "checker"), null); return type("ve"); },
                        () => { if (++wait < 20) return false; shortened = Get<UsernameChecker>(edit, "checker").Last; return type("Vergeben"); },
                        () => save(NameServer.Result.Taken),
                        () => Get<Label>(edit, "error").Text == "Dieser Benutzername ist schon vergeben." && type("Neu.Name"),
                        () => save(NameServer.Result.Available));
                    Click(Find<FancyButton>(page, b => b.Text == "Benutzernamen ändern"));

                    // The answer for "ve", read after 20 passes, must be Invalid and not a late
                    // Taken for "vergeben". Saving lowercases the new name into username and
                    // display name, the profile file, the licence and the server's names file, and
                    // removes the old name there.
                    Assert.Equal(NameServer.Result.Invalid, shortened);
                    Assert.Equal(DialogResult.OK, edit.DialogResult);
                    Assert.Equal(new[] { "neu.name", "neu.name" }, new[] { ProfileStore.Current.Username, ProfileStore.Current.DisplayName });
                    Assert.Contains("Username=neu.name", File.ReadAllLines(Path.Combine(Dir, "profile.dat")));
                    Assert.Equal("neu.name", LicenseStore.StoredName());
                    Assert.Contains("\"neu.name\": \"CODE-J2\"", File.ReadAllText(names));
                    Assert.DoesNotContain("tester", File.ReadAllText(names));
                    Assert.Same(ProfileStore.Current, Get<ProfileHero>(page, "hero").Profile);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("NORNETO_SERVER", null);
                try { srv.Kill(); srv.WaitForExit(); } catch { }
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void ProfileCardIsExportedAsAnImage()
        {
            // The save dialog starts in the working folder; the name is typed there.
            string file = "norneto-karte-" + Guid.NewGuid().ToString("N") + ".png";
            // file is a relative name, so it resolves against the working folder the dialog starts
            // in; finally deletes it.
            try
            {
                using (var r = new PageRun(null))
                {
                    var page = Show(r);
                    // The dialog's file-name box shows "Profilkarte.png" and is overwritten with
                    // the test name.
                    Answer("Save", d => All(d).OfType<ComboBox>().First(c => c.Text == "Profilkarte.png").Text = file);
                    Click(Find<FancyButton>(page, b => b.Text == "Profilkarte als Bild speichern …"));
                    Assert.True(Pump(() => File.Exists(file)));
                    using (var png = new Bitmap(file))
                    {
                        // The card is 1240×380, and its centre pixel at 620,190 is fully opaque.
                        Assert.Equal(new Size(1240, 380), png.Size);
                        Assert.Equal(0, png.GetPixel(0, 0).A);   // rounded corners stay see-through
                        Assert.Equal(255, png.GetPixel(620, 190).A);
                    }
                }
            }
            finally { File.Delete(file); }
        }
    }
}

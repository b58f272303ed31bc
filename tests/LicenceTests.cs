/*
 * Tests the licence, username, profile, cloud, heartbeat, update and signature code against a
 * Python server script that each StandIn starts on a free loopback port. Each StandIn gives the
 * server its own data folder and points NORNETO_SERVER at it. Dispose stops the server, clears the
 * variable and removes the stored licence, so tests cannot see each other's state. Pump keeps the
 * WinForms message loop running while background requests finish, Find walks control trees, and
 * Click fires a control's protected OnClick through reflection, so the dialogs run without a user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Norneto.Tests
{
    /// <summary>Licence, names, heartbeat, cloud and updates against stubs/server on a free local port.</summary>
    public class LicenceTests
    {
        /// <summary>The stand-in server with its own data folder; NORNETO_SERVER points at it while it lives.</summary>
        sealed class StandIn : IDisposable
        {
            /// <summary>
            /// A GUID without dashes makes the folder name unique per instance, so repeated runs
            /// never share server data.
            /// </summary>
            public readonly string Data = Path.Combine(Path.GetTempPath(), "norneto-srv-" + Guid.NewGuid().ToString("N"));
            Process proc;

            public StandIn()
            {
                // Climbs parent directories from the test output folder until it finds the server
                // script.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs/server/norneto_server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                // Port 0 makes the OS choose a free port. The listener is stopped straight away so
                // the Python server can bind that port.
                TcpListener l = new TcpListener(System.Net.IPAddress.Loopback, 0);
                l.Start();
                int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                proc = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs/server/norneto_server.py") + "\" " + port + " \"" + Data + "\"") { UseShellExecute = false });
                Environment.SetEnvironmentVariable("NORNETO_SERVER", "http://127.0.0.1:" + port);
                // Tries to connect up to 100 times, 50 ms apart (about 5 s). The first successful
                // connection returns from the constructor. If none succeeds, the constructor
                // throws.
                for (int i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) return; }
                    catch (SocketException) { Thread.Sleep(50); }
                }
                throw new Exception("stand-in server did not start");
            }

            /// <summary>
            /// Overwrites codes.json with a single code entry holding its state and message. The
            /// values are inserted as they are, so they must not contain quotes or backslashes.
            /// </summary>
            public void Mark(string code, string state, string message)
            {
                File.WriteAllText(Path.Combine(Data, "codes.json"), "{\"" + code + "\": {\"state\": \"" + state + "\", \"message\": \"" + message + "\"}}");
            }

            public void Stop()
            {
                if (proc == null) return;
                // Errors from Kill are swallowed in case the process has already exited. Setting
                // proc to null makes a later Stop, including the one inside Dispose, do nothing.
                try { proc.Kill(); proc.WaitForExit(); } catch { }
                proc = null;
            }

            public void Dispose()
            {
                Stop();
                Environment.SetEnvironmentVariable("NORNETO_SERVER", null);
                // Removes the stored licence and clears the cached current licence, so the next
                // test starts unlicensed.
                LicenseStore.Remove();
                LicenseStore.Current = null;
                try { Directory.Delete(Data, true); } catch { }
            }
        }

        /// <summary>
        /// Unlike WaitFor, this calls Application.DoEvents on each pass, so work posted back to the
        /// UI thread can run while the test waits. The default wait is 5 s.
        /// </summary>
        static bool Pump(Func<bool> done, int ms = 5000)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!done() && w.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        /// <summary>
        /// Searches depth first and adds each control before its children, so the list follows the
        /// order of the control tree. The tests rely on this order: boxes[0] is the name field and
        /// boxes[1] the code field.
        /// </summary>
        static List<T> Find<T>(Control root) where T : Control
        {
            List<T> all = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) all.Add((T)c);
                all.AddRange(Find<T>(c));
            }
            return all;
        }

        static void Click(Control c)
        {
            // OnClick is protected, so calling it through reflection fires the Click handlers with
            // no visible window or mouse.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void OnboardingLoginShowsMissingFieldsAndTheServersRefusal()
        {
            using (StandIn srv = new StandIn())
            using (OnboardingForm f = new OnboardingForm(true))
            {
                f.Show();
                List<InputBox> boxes = Find<InputBox>(f);
                FancyButton unlock = Find<FancyButton>(f).Single(b => b.Text == "Freischalten");
                Func<string, bool> shows = t => Find<Label>(f).Any(l => l.Text == t);

                // Validation checks the name before the code: an empty form reports the missing
                // name first, and the code message appears only after a name is set.
                Click(unlock);
                Assert.True(shows("Bitte gib deinen Namen ein."));
                boxes[0].Value = "Max";
                Click(unlock);
                Assert.True(shows("Bitte gib deinen Code ein."));
                boxes[1].Value = "NORN-7F3K-Q2LM";
                Click(unlock);
                // The code is refused by the server, whose answer arrives asynchronously, so Pump
                // waits for the message.
                Assert.True(Pump(() => shows("Dieser Code ist ungültig.")));
                // A refused code leaves no result and stores nothing, and the dialog is not closed
                // with OK.
                Assert.Null(f.Result);
                Assert.Null(LicenseStore.RawCode());
                Assert.NotEqual(DialogResult.OK, f.DialogResult);
            }
        }

        [Fact]
        public void UsernameIsClaimedPerCodeAndOfflineWithoutServer()
        {
            using (StandIn srv = new StandIn())
            {
                // Check only asks about a name, while Claim binds the name to a code. Once CODE-A
                // has claimed max_1, both Check and a Claim from CODE-B report Taken. "Max 1" and
                // "m!x" are rejected as Invalid.
                Assert.Equal(NameServer.Result.Available, NameServer.Check("max_1"));
                Assert.Equal(NameServer.Result.Ok, NameServer.Claim("CODE-A", "max_1"));
                Assert.Equal(NameServer.Result.Taken, NameServer.Check("max_1"));
                Assert.Equal(NameServer.Result.Taken, NameServer.Claim("CODE-B", "max_1"));
                Assert.Equal(NameServer.Result.Invalid, NameServer.Check("Max 1"));
                Assert.Equal(NameServer.Result.Invalid, NameServer.Claim("CODE-B", "m!x"));
                // With the server stopped, Check returns Offline instead of throwing.
                srv.Stop();
                Assert.Equal(NameServer.Result.Offline, NameServer.Check("max_2"));
            }
        }

        [Fact]
        public void ProfileEditorSavesNewUsernameAndReleasesTheOldOne()
        {
            // The profile file under ApplicationData\Norneto is deleted in finally, so the next
            // test starts without a profile.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto", "profile.dat");
            using (StandIn srv = new StandIn())
            {
                try
                {
                    LicenseStore.Save("CODE-P", "old_max", "unsigned");
                    ProfileStore.Save(new Profile { DisplayName = "old_max", Username = "old_max" }, null, false);
                    // The old name is claimed first so that saving a new one has a claim to
                    // release.
                    Assert.Equal(NameServer.Result.Ok, NameServer.Claim("CODE-P", "old_max"));
                    using (ProfileEditForm f = new ProfileEditForm())
                    {
                        f.Show();
                        Find<InputBox>(f)[0].Value = "new_max";
                        Click(Find<FancyButton>(f).Single(b => b.Text == "Speichern"));
                        // The dialog only closes with OK once the save has finished, so Pump waits
                        // for it.
                        Assert.True(Pump(() => f.DialogResult == DialogResult.OK));
                    }
                    Assert.Equal("new_max", ProfileStore.Current.Username);
                    // After the save the new name is taken on the server and the old one is free
                    // again.
                    Assert.Equal(NameServer.Result.Taken, NameServer.Check("new_max"));
                    Assert.Equal(NameServer.Result.Available, NameServer.Check("old_max"));
                }
                finally { ProfileStore.Current = null; File.Delete(profile); }
            }
        }

        [Fact]
        public void CloudUploadThenDownloadGivesBackTheSameSettings()
        {
            using (StandIn srv = new StandIn())
            {
                LicenseStore.Save("CODE-C", "Max", "unsigned");
                string err;
                // A code with nothing uploaded gets null back, with the reason in err.
                Assert.Null(CloudSync.Download(out err));
                Assert.Equal("In der Cloud ist noch nichts gespeichert.", err);

                Settings s = new Settings { Hue = 12.5, Vibrance = 80, SoundOn = false, BreakRemindMin = 45 };
                // Upload returns null on success.
                Assert.Null(CloudSync.Upload(s));
                // Download returns the path of a settings file it wrote. The test deletes that
                // file afterwards.
                string path = CloudSync.Download(out err);
                // Comparing the saved text of both objects checks every setting, not only the four
                // that were changed.
                try { Assert.Equal(Text(s), Text(Settings.Load(path))); }
                finally { File.Delete(path); }
            }
        }

        /// <summary>
        /// Writes the settings to a temporary file with Save(path, false), reads the text back, and
        /// always deletes the file.
        /// </summary>
        static string Text(Settings s)
        {
            string tmp = Path.GetTempFileName();
            try { s.Save(tmp, false); return File.ReadAllText(tmp); }
            finally { File.Delete(tmp); }
        }

        [Fact]
        public void HeartbeatLogoutAndBanReachTheirCallbacks()
        {
            // A WindowsFormsSynchronizationContext is installed so that callbacks sent through the
            // current context can run during Pump's DoEvents. The previous context is restored in
            // finally.
            SynchronizationContext prev = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (StandIn srv = new StandIn())
            {
                try
                {
                    LicenseStore.Save("CODE-H", "Max", "unsigned");
                    string got = null;
                    // The code is marked before Start, so the first answer the heartbeat sees
                    // already says logout.
                    srv.Mark("CODE-H", "logout", "Bis bald");
                    Heartbeat.Start(m => got = "logout:" + m, m => got = "ban:" + m);
                    Assert.True(Pump(() => got != null));
                    Assert.Equal("logout:Bis bald", got);
                    // A logout only reaches its callback; the stored code stays in place.
                    Assert.Equal("CODE-H", LicenseStore.RawCode());

                    // As MainForm.RemoteExit does: a ban also removes the stored code.
                    got = null;
                    srv.Mark("CODE-H", "ban", "");
                    // The ban callback removes the stored code itself; the assertion below then
                    // finds it gone.
                    Heartbeat.Start(m => got = "logout:" + m, m => { got = "ban:" + m; LicenseStore.Remove(); });
                    Assert.True(Pump(() => got != null));
                    Assert.Equal("ban:", got);
                    Assert.Null(LicenseStore.RawCode());
                }
                finally { SynchronizationContext.SetSynchronizationContext(prev); }
            }
        }

        [Fact]
        public void UpdateCheckDownloadsANewerReleaseAndOtherwiseReportsNothing()
        {
            using (StandIn srv = new StandIn())
            using (Control owner = new Control())
            {
                // Reading Handle creates the window handle, which a WinForms control needs before
                // calls can be marshalled onto its thread.
                IntPtr h = owner.Handle;
                string file = null, status = null;
                Directory.CreateDirectory(Path.Combine(srv.Data, "releases"));
                // With only Norneto-5.29.0.exe in the releases folder, neither callback fires
                // within 1 s.
                File.WriteAllText(Path.Combine(srv.Data, "releases", "Norneto-5.29.0.exe"), "same version");
                Updater.CheckAsync(owner, (m, f) => file = f, s => status = s);
                // The result of Pump is ignored here on purpose: running out the full second is
                // the expected outcome.
                Pump(() => file != null || status != null, 1000);
                Assert.Null(file);
                Assert.Null(status);

                // Once Norneto-5.30.0.exe is added, the file callback receives a downloaded file
                // with that exact content, and the status callback is never called.
                File.WriteAllText(Path.Combine(srv.Data, "releases", "Norneto-5.30.0.exe"), "new build");
                Updater.CheckAsync(owner, (m, f) => file = f, s => status = s);
                Assert.True(Pump(() => file != null || status != null));
                try { Assert.Null(status); Assert.Equal("new build", File.ReadAllText(file)); }
                finally { File.Delete(file); }
            }
        }

        [Fact]
        public void LoadValidRefusesAStoredCodeWhoseSignatureDoesNotVerify()
        {
            // The stored value is a base64 payload of key=value lines, a dot, and a base64
            // signature part that does not verify for this payload.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("Code=CODE-F\nType=owner\nExpires=\n"));
            LicenseStore.Save("CODE-F", "Max", payload + "." + Convert.ToBase64String(new byte[64]));
            try
            {
                // LoadValid rejects the licence but does not delete it: RawCode still returns the
                // stored code.
                Assert.Null(LicenseStore.LoadValid());
                Assert.Equal("CODE-F", LicenseStore.RawCode());
            }
            finally { LicenseStore.Remove(); }
        }
    }
}

/*
 * Connects the profile editor to the name server. UsernameChecker watches an InputBox, cleans up
 * what is typed and waits for 450 ms without typing. It then asks NameServer on a thread-pool
 * thread and posts the answer back to the UI thread, and a sequence counter drops answers for text
 * that has since changed. ProfileLogic.SaveAsync checks a profile, claims its username on a worker
 * thread and saves locally only when the claim returns Ok. RefreshClaimAsync claims the stored
 * name again and reports when the server refuses it.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>Der live prüfende Name.</summary>
    internal class UsernameChecker
    {
        readonly InputBox box;
        readonly string own;
        readonly System.Windows.Forms.Timer debounce = new System.Windows.Forms.Timer { Interval = 450 };
        /// <summary>
        /// Goes up with every new text and every request. A reply is shown only if the counter
        /// still equals the value taken when the request was sent.
        /// </summary>
        int seq;
        /// <summary>
        /// Last holds the most recent verdict, and Pending is true while a check is waiting or
        /// running.
        /// </summary>
        public NameServer.Result Last = NameServer.Result.Available;
        public bool Pending;

        public UsernameChecker(InputBox box, string ownName)
        {
            this.box = box;
            own = ownName ?? "";
            box.Box.TextChanged += delegate
            {
                string c = Profile.MakeUser(box.Box.Text);
                // Writing the cleaned text raises TextChanged again. That nested call sees text
                // that MakeUser leaves unchanged and calls Start, so Start runs once per edit. The
                // caret keeps its place, limited to the new length.
                if (c != box.Box.Text)
                {
                    int sel = box.Box.SelectionStart;
                    box.Box.Text = c;
                    box.Box.SelectionStart = Math.Min(c.Length, sel);
                }
                else Start();
            };
            // Fires once per pause in typing, because the timer stops itself before starting the
            // request.
            debounce.Tick += delegate { debounce.Stop(); Run(); };
        }

        public void Start()
        {
            // A new text outdates any answer still on its way.
            debounce.Stop(); seq++;
            string name = box.Box.Text;
            if (name.Length < 3)
            {
                Last = NameServer.Result.Invalid; Pending = false;
                box.SetStatus(name.Length == 0 ? "" : "mind. 3 Zeichen", Theme.Muted);
                return;
            }
            if (name == own)
            {
                Last = NameServer.Result.Available; Pending = false;
                box.SetStatus("\u2713 dein Name", Profile.StatusColors[0]);
                return;
            }
            // Without a configured name server, every name of three or more characters counts as
            // available and no status text is shown.
            if (!NameServer.Configured) { Last = NameServer.Result.Available; Pending = false; box.SetStatus("", Theme.Muted); return; }
            Pending = true;
            box.SetStatus("pr\u00fcfe \u2026", Theme.Muted);
            debounce.Start();
        }

        void Run()
        {
            string u = box.Box.Text;
            // Taking a fresh number here also makes any reply from an earlier Run outdated.
            int my = ++seq;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                NameServer.Result r = NameServer.Check(u);
                try
                {
                    // The check runs off the UI thread. The box is tested before BeginInvoke, and
                    // the catch covers a box that gets disposed in between.
                    if (box.IsDisposed || !box.IsHandleCreated) return;
                    box.BeginInvoke((Action)delegate
                    {
                        if (my != seq) return;
                        Pending = false; Last = r;
                        bool av = r == NameServer.Result.Available;
                        box.SetStatus((av ? "\u2713 " : r == NameServer.Result.Offline ? "" : "\u2717 ") + L.T(NameServer.Describe(r)),
                                      av ? Profile.StatusColors[0]
                                         : r == NameServer.Result.Offline ? Theme.Muted : Profile.StatusColors[1]);
                        // An error sound plays when a name is refused, but not when the server is
                        // offline.
                        if (!av && r != NameServer.Result.Offline) Sfx.Error();
                    });
                }
                catch { }
            });
        }
    }

    /// <summary>Speichern + der Name-Server (prüfen, reservieren, wechseln).</summary>
    internal static class ProfileLogic
    {
        public static void SaveAsync(Control ui, Profile p, Image newAvatar, bool removeAvatar, Action<string> done)
        { SaveAsync(ui, p, newAvatar, removeAvatar, null, done); }

        /// <summary>
        /// The checks run right away and report through done with a message. After trimming, the
        /// display name needs 2 or more characters, and after MakeUser the username needs 3 or
        /// more. The license code and the old name are read here, on the calling thread, before the
        /// work moves to the thread pool. done(null) signals success and is called on ui's thread.
        /// </summary>
        public static void SaveAsync(Control ui, Profile p, Image newAvatar, bool removeAvatar, string releaseFirst, Action<string> done)
        {
            p.DisplayName = (p.DisplayName ?? "").Trim();
            p.Username = Profile.MakeUser(p.Username);
            if (p.DisplayName.Length < 2) { done(L.T("Anzeigename: mindestens 2 Zeichen.")); return; }
            if (p.Username.Length < 3) { done(L.T("Benutzername: mindestens 3 Zeichen (a-z, 0-9, _ und .).")); return; }
            string code = LicenseStore.RawCode();
            string oldUser = ProfileStore.Current != null ? ProfileStore.Current.Username : null;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                // The old name is released before the new one is claimed. When the claim fails, the
                // old name is claimed back, so the user keeps it.
                if (releaseFirst != null) NameServer.Release(releaseFirst);
                NameServer.Result r = NameServer.Claim(code, p.Username);
                if (r != NameServer.Result.Ok && releaseFirst != null && oldUser != null) NameServer.Claim(releaseFirst, oldUser);
                try
                {
                    ui.BeginInvoke((Action)delegate
                    {
                        if (r != NameServer.Result.Ok)
                        {
                            done(r == NameServer.Result.Taken ? L.T("Der Benutzername @") + p.Username + L.T(" ist schon vergeben.")
                                : r == NameServer.Result.Offline ? L.T("Keine Verbindung zum Server \u2013 pr\u00fcfe dein Internet.")
                                : L.T(NameServer.Describe(r)));
                            return;
                        }
                        // The profile is saved locally only after the server accepts the name. The
                        // display name goes to LicenseStore only after that save succeeds, and an
                        // exception's message is passed to done.
                        try { ProfileStore.Save(p, newAvatar, removeAvatar); LicenseStore.SetName(p.DisplayName); done(null); }
                        catch (Exception ex) { done(L.T("Speichern fehlgeschlagen:") + " " + ex.Message); }
                    });
                }
                catch { }
            });
        }

        public static void RefreshClaimAsync(Control ui, Action onTaken)
        {
            if (!NameServer.Configured || ProfileStore.Current == null) return;
            string code = LicenseStore.RawCode(), user = ProfileStore.Current.Username;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                NameServer.Result r = NameServer.Claim(code, user);
                // Only Taken, Invalid and Reserved call onTaken. Ok, Offline and every other
                // result do nothing.
                if (r != NameServer.Result.Taken && r != NameServer.Result.Invalid && r != NameServer.Result.Reserved) return;
                try { ui.BeginInvoke((Action)onTaken); } catch { }
            });
        }
    }
}

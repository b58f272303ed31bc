/*
 * Lets the user rename their profile in a small dialog: the name is edited on a clone of
 * ProfileStore.Current, a UsernameChecker watches the input box, and TrySave hands the clone to
 * ProfileLogic.SaveAsync, closing with DialogResult.OK only when the callback reports no error.
 * Enter in the box and the save button both go through TrySave, while Escape or cancel closes
 * without saving.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Norneto {
    // Change the username after onboarding.
    internal class ProfileEditForm : SleekForm {
        /// <summary>
        /// A copy of the current profile, so nothing changes in the store until a save succeeds.
        /// </summary>
        readonly Profile draft;
        readonly InputBox userBox;
        readonly Label error;
        readonly FancyButton save;
        readonly UsernameChecker checker;

        public static void Open(IWin32Window owner) {
            // The constructor reads ProfileStore.Current directly, so opening is skipped when no
            // profile is loaded.
            if (ProfileStore.Current == null) return;
            using (var f = new ProfileEditForm()) f.ShowDialog(owner);
        }

        public ProfileEditForm() {
            draft = ProfileStore.Current.Clone();
            Text = "Norneto";
            ClientSize = new Size(420, 250);

            Label title = new Label {
                Text = "Benutzernamen ändern", Font = new Font("Segoe UI Semibold", 15),
                ForeColor = Theme.Text, AutoSize = true, Location = new Point(22, 18)
            };
            Controls.Add(title);
            MakeDraggable(title); MakeDraggable(this);
            ChromeButton close = new ChromeButton("✕", true) { Location = new Point(378, 12) };
            close.Click += delegate { Close(); };
            Controls.Add(close);
            Controls.Add(new Label {
                Text = "Jeder Name gibt es nur einmal.",
                ForeColor = Theme.Muted, AutoSize = true, Location = new Point(25, 54)
            });

            userBox = new InputBox("BENUTZERNAME", "dein name", false) { Bounds = new Rectangle(24, 86, 372, 62) };
            userBox.Box.MaxLength = 20;
            userBox.Value = draft.Username;
            Controls.Add(userBox);
            // Checks the typed name against the names already taken.
            checker = new UsernameChecker(userBox, ProfileStore.Current.Username);

            userBox.Box.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; TrySave(); }
            };
            error = new Label { ForeColor = Color.FromArgb(255, 110, 110), Bounds = new Rectangle(24, 154, 372, 20) };
            Controls.Add(error);

            FancyButton cancel = new FancyButton("Abbrechen", false) { Bounds = new Rectangle(24, 182, 140, 46) };
            cancel.Click += delegate { Close(); };
            save = new FancyButton("Speichern", true) { Bounds = new Rectangle(172, 182, 224, 46) };
            save.Click += delegate { TrySave(); };
            Controls.Add(cancel); Controls.Add(save);
            KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) Close();
            };
            L.Apply(this);
        }

        void TrySave() {
            // While a save is running, Enter and the button are both ignored, which keeps a second
            // SaveAsync from starting.
            if (save.Loading) return;
            draft.Username = userBox.Value;
            // The display name is always set to match the username.
            draft.DisplayName = draft.Username;
            // Only a name already known to be taken is refused here; the
            // rest is left to the save.
            if (checker.Last == NameServer.Result.Taken) { Fail("Dieser Benutzername ist schon vergeben."); return; }
            save.Loading = true; error.Text = "";
            ProfileLogic.SaveAsync(this, draft, null, false, delegate(string err) {
                // Loading is cleared before the error check so the button can be used again after
                // a failed save.
                save.Loading = false;
                if (err != null) { Fail(err); return; }
                Sfx.Success();
                DialogResult = DialogResult.OK;
                Close();
            });
        }

        /// <summary>
        /// Both the fixed message and the error text from the save pass through L.T before they are
        /// shown.
        /// </summary>
        void Fail(string msg) { error.Text = L.T(msg); userBox.Shake(); Sfx.Error(); }
    }
}

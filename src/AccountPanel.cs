/*
 * Provides a Windows Forms dialog for signing in to a cloud account and moving game progress
 * between this device and a cloud save. When the form is shown, it loads CloudConfig and builds a
 * CloudAccount over a Supabase transport whose refresh tokens are written through CloudSecrets. If
 * a token was already stored, it restores that session. Every account button goes through Run,
 * which marks the form busy, makes the call on a thread-pool thread and posts the result or error
 * text back to the UI thread. Upload and Download first fetch the latest cloud save, then ask for
 * confirmation before the second step.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZalveRia {
    internal sealed class AccountPanel : Form {
        private readonly PairContext pair;
        private readonly TextBox email, password, code;
        private readonly Label status, remote, local;
        private readonly FlowLayoutPanel actions;
        private CloudConfig config;
        private CloudAccount account;
        /// <summary>
        /// Set only by SetBusy. Button click handlers drop clicks while this is true, so only one
        /// account call runs at a time.
        /// </summary>
        private bool busy;

        internal AccountPanel(PairContext context) {
            pair = context;
            Text = "Account + cloud saves";
            Font = new Font("Tahoma", 10);
            ClientSize = new Size(640, 720);
            MinimumSize = new Size(410, 420);
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon=false;TopMost=true;
            AutoScroll=true;
            Padding=new Padding(18);
            var root=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,RowCount=0};
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            Controls.Add(root);
            // Appends a control in a new auto-sized row. RowCount is read and then incremented, so
            // the first control goes in row 0, the next in row 1, and so on.
            Action<Control> add=c=>{
                int row=root.RowCount++;
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                c.Dock=DockStyle.Fill;
                c.Margin=new Padding(0,0,0,9);
                root.Controls.Add(c,0,row);
            };
            add(new Label{Text="Your little life, on either device.",AutoSize=true,Font=new Font("Tahoma",17,FontStyle.Bold)});
            add(new Label{Text="Sign in to the same account on Android and PC. Upload and download progress when you choose. Local play and .frsave backups stay available.",AutoSize=true,MaximumSize=new Size(590,0)});
            status = new Label { Text = "Opening account settings...", AutoSize = true, MaximumSize = new Size(590,0) };
            add(status);
            add(new Label{Text="Email",AutoSize=true});
            email = new TextBox();email.MaxLength=254;add(email);
            add(new Label{Text="Password · at least 8 characters for a new password",AutoSize=true});
            password = new TextBox { UseSystemPasswordChar = true, MaxLength = 128 };add(password);
            add(new Label{Text="Email confirmation / password recovery code",AutoSize=true});
            code = new TextBox { MaxLength = 12 };add(code);
            actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Top };add(actions);
            // The Auth kinds are 0 sign in, 1 create, 2 confirm code, 3 send recovery and 4 set
            // new password.
            Button("Sign in", () => Auth(0));
            Button("Create account", () => Auth(1));
            Button("Confirm email code", () => Auth(2));
            Button("Send recovery code", () => Auth(3));
            Button("Set new password", () => Auth(4));
            Button("Sign out of this device", () => Run(() => {
                account.SignOut();return null;
            },a=>{
                status.Text = "Signed out on this device. Local progress is still here.";
                remote.Text = "";
            }));
            // Button adds to the actions flow panel, which was placed earlier. As a result, the
            // cloud buttons created below appear beside the sign-in buttons, above these labels.
            local = new Label { AutoSize = true, MaximumSize = new Size(590,0) };add(local);
            remote = new Label { Text = "Cloud save: sign in to check.", AutoSize = true, MaximumSize = new Size(590,0) };add(remote);
            Button("Check cloud save", CheckCloud);
            Button("Upload this device's progress", Upload);
            Button("Download cloud progress", Download);
            Button("Delete account + cloud save...", Delete);
            add(new Label { Text = "Cloud saves contain progress, equipped styles and reward settings. Passwords, owner PINs, permissions, city, room colors and audio/chatter preferences stay on each device. Your save is private to your account; the hosting service's administrator can manage stored data.", AutoSize = true, MaximumSize = new Size(590,0) });
            // Closing relocks the owner and clears the secret boxes, even if a background call is
            // still running.
            FormClosed+=(a,b)=>{pair.Economy.Owner.Lock();password.Text=code.Text="";};
            Shown += (a, b) => {
                Native.StyleWindow(Handle);
                SoftTheme.Apply(this);
                // The local summary is filled before any cloud setup, so it shows even when the
                // service is unavailable.
                local.Text = "On this device:\r\n" + PortableSave.Summary(pair.Economy.Snapshot());
                try {
                    config = CloudConfig.Load();
                    // SetBusy(false) leaves the inputs and buttons disabled here, because SetBusy
                    // also requires a built account.
                    if (!config.Ready) {
                        status.Text="Account saves are not available yet: the account service has not been connected. Your local progress and manual transfers are ready to use.";
                        SetBusy(false); return;
                    }
                    // The callback stores each new refresh token under the service URL, which is
                    // the same key read on the next line.
                    account = new CloudAccount(new SupabaseTransport(config), token => CloudSecrets.Write(config.Url,token));
                    string storedRefresh=CloudSecrets.Read(config.Url);
                    status.Text = "Ready. Create an account or sign in.";
                    SetBusy(false);
                    // Restore and the first Latest call share one background step. If either
                    // throws, the status shows its message and the form becomes usable again.
                    if (storedRefresh.Length > 0) Run(() => {
                        account.Restore(storedRefresh);
                        return account.Latest();
                    }, value => {
                        email.Text = account.Email;
                        status.Text = "Signed in as " + account.Email;
                        ShowCloud(value as CloudSave);
                    });
                } catch (Exception e) { status.Text = e.Message; SetBusy(false); }
            };
        }
        private void Button(string title, Action action) {
            var b = new OverviewButton { Text = title, Width = 275, Height = 43, Margin = new Padding(3) };
            // Clicks are also ignored until account exists, so the buttons do nothing when setup
            // failed.
            b.Click += (a, e) => { if (!busy && account!=null) action(); };
            actions.Controls.Add(b);
        }
        private void SetBusy(bool value) {
            // Inputs are enabled only when a ready config and an account both exist and no call is
            // running.
            busy = value; bool ready = config != null && config.Ready && account!=null;
            actions.Enabled = !value && ready; email.Enabled = password.Enabled = code.Enabled = !value && ready;
        }
        private void Run(Func<object> task, Action<object> done) {
            SetBusy(true); status.Text = "Working...";
            // The task runs off the UI thread, and any exception it throws becomes status text
            // instead of escaping.
            ThreadPool.QueueUserWorkItem(o => {
                object result = null; string error = "";
                try { result = task(); } catch (Exception e) { error = e.Message; }
                // If the form was closed meanwhile, the result is dropped. BeginInvoke can still
                // throw if the handle goes away after this check, which the catch below absorbs.
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((Action)(() => {
                    if (IsDisposed) return;
                    SetBusy(false);
                    // done runs only on success, so callbacks never see a failed result.
                    if (error.Length > 0) status.Text = error; else done(result);
                })); } catch (InvalidOperationException) { }
            });
        }
        private void Auth(int kind) {
            string address = email.Text.Trim(), secret = password.Text, otp = code.Text.Trim();
            // An index below 1 rejects both a missing '@' and a leading one, for example "@x".
            if (address.IndexOf('@') < 1) { status.Text = "Enter your email address."; return; }
            // && binds tighter than ||. Sign in needs any non-empty password, create (1) and reset
            // (4) need at least 8 characters, and confirm and recovery need none.
            if (kind == 0 && secret.Length == 0 || (kind == 1 || kind == 4) && secret.Length < 8) { status.Text = "Enter a password; new passwords need at least 8 characters."; return; }
            // The password box is cleared before the request, so the secret stays only in this
            // method's locals.
            password.Text = "";
            remote.Text = "Cloud save: check after signing in.";
            // Only SignUp returns a value. Every other kind falls through to return null.
            Run(() => {
                if (kind == 0) account.SignIn(address, secret);
                else if (kind == 1) return account.SignUp(address, secret);
                else if (kind == 2) account.Verify(address, otp);
                else if (kind == 3) account.Recover(address);
                else account.Reset(address, otp, secret);
                return null;
            }, value => {
                code.Text = "";
                // For kind 1, a result that is not true (null or false) asks the user to check
                // email, while true falls through to the signed-in text. Kind 3 never claims the
                // address exists.
                status.Text = kind == 1 && (!(value is bool) || !(bool)value) ? "Check your email, then confirm it or enter its confirmation code." : kind == 3 ? "If the address has an account, recovery instructions will arrive by email." : "Signed in as " + account.Email;
            });
        }
        private void ShowCloud(CloudSave s) {
            // Null means no cloud save exists yet. Otherwise revision, platform, time and the
            // state summary are shown.
            remote.Text = s == null ? "Cloud save: none yet. Upload to make your first backup." : "Cloud save · revision " + s.Revision + " · " + s.Platform + " · " + s.SavedAt + "\r\n" + PortableSave.Summary(s.State);
        }
        private void CheckCloud() { Run(() => account.Latest(), value => { ShowCloud(value as CloudSave); status.Text = "Cloud save checked."; }); }
        private void Upload() {
            // The snapshot and payload are taken at click time, so the dialog summary matches
            // exactly what gets uploaded.
            var snapshot = pair.Economy.Snapshot(); string payload = PortableSave.Encode(snapshot, "Windows");
            Run(() => account.Latest(), value => {
                var before = value as CloudSave;
                string detail = before == null ? "\r\n\r\nThis creates your first cloud save." : "\r\n\r\nIt will replace cloud revision " + before.Revision + ". Download it first if that is the progress you want to keep.";
                ShowCloud(before);
                if (MessageBox.Show(this, "Upload this device's progress to " + account.Email + "?\r\n\r\n" + PortableSave.Summary(snapshot) + detail, "Upload progress", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { status.Text = "Upload cancelled."; return; }
                // This nested Run starts from inside the first callback on the UI thread. It
                // passes the revision just seen, or 0 when there was no cloud save.
                Run(() => account.Upload(payload, "Windows", before == null ? 0 : before.Revision), saved => {
                ShowCloud((CloudSave)saved); status.Text = "Progress uploaded. Sign in on your other device to download it.";
                });
            });
        }
        private void Download() {
            Run(() => account.Latest(), value => {
                var save = value as CloudSave; ShowCloud(save);
                if (save == null) { status.Text = "There is no cloud save to download yet."; return; }
                if (MessageBox.Show(this, "Replace this device's progress with:\r\n\r\n" + PortableSave.Summary(save.State) + "\r\n\r\nA local backup is made first. The owner PIN stays on this device.", "Download progress", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { status.Text = "Download cancelled."; return; }
                string pin = null;
                // The PIN is asked for only when an owner is configured, and a cancelled prompt
                // returns null. The finally relocks the owner whether the import succeeds, fails
                // or is cancelled.
                try {
                    if (pair.Economy.Owner.Configured) {
                        pin = OwnerPinPrompt.Ask(this, pair.Economy.Owner, null);
                        if (pin == null) { status.Text = "Download cancelled."; return; }
                    }
                    pair.Economy.ImportSave(save.State, pin);
                    // The import replaces the economy state, so the pair reloads it and the local
                    // summary is recomputed from a fresh snapshot.
                    pair.ReloadImportedSave();
                    local.Text = "On this device:\r\n" + PortableSave.Summary(pair.Economy.Snapshot());
                    status.Text = "Cloud progress downloaded. The previous local progress was backed up.";
                } catch (Exception e) { status.Text = e.Message; }
                finally { pair.Economy.Owner.Lock(); }
            });
        }
        private void Delete() {
            string address = email.Text.Trim(), secret = password.Text;
            // Deletion requires the password again. The next step signs in with the typed address
            // before asking for confirmation.
            if (secret.Length == 0) { status.Text = "Re-enter your account password before deleting the account."; return; }
            password.Text = "";
            Run(() => { account.SignIn(address, secret); return null; }, a => {
                if (MessageBox.Show(this, "Permanently delete " + account.Email + " and its cloud save? Local progress remains on your devices.", "Delete account", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // The deletion runs only after the user confirms. Declining leaves the fresh
                // sign-in in place.
                Run(() => { account.DeleteAccount(); return null; }, b => { status.Text = "Account and cloud save deleted. Local progress remains."; remote.Text = ""; });
            });
        }
    }
}

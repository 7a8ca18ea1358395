/*
 * Shows a borderless, always-on-top login window that signs a user in, checks that the account's
 * licence is valid for this machine, and ends with DialogResult.OK only when both steps pass. The
 * constructor builds the title bar and body. The Shown event then shows any session message and
 * refills the fields from a per-user saved-login JSON file whose password is protected with
 * Windows DPAPI. Clicking login, or pressing Enter in either field, runs OnLoginClick, which
 * awaits FirebaseService sign-in, handles the disabled-account and two-factor cases, then
 * validates the licence and either caches an active status or opens a modal explaining the
 * refusal. Saved credentials are written or deleted only on the success paths.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

internal class AppLoginForm : Form
{
    /// <summary>
    /// Optional message from the caller. It may be null, and it is shown in amber only once the
    /// form has been shown.
    /// </summary>
    readonly string _sessionMessage;

    /// <summary>
    /// Per-user roaming AppData path for the JSON holding the email, the protected password and a
    /// remember_me flag. Its folder is created by SaveCredentials, not here.
    /// </summary>
    public static readonly string SavedLoginFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CybeNo", "saved_login.json");

    /// <summary>
    /// Static so that the static MakeInput helper and the hardware dialog can share the same
    /// palette as the form.
    /// </summary>
    static readonly Color BgForm    = Color.FromArgb(8, 10, 15);
    static readonly Color BgBox     = Color.FromArgb(13, 16, 23);
    static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    static readonly Color Green     = Color.FromArgb(0, 255, 136);
    static readonly Color Dim       = Color.FromArgb(74, 90, 112);
    static readonly Color Blue      = Color.FromArgb(0, 170, 255);
    static readonly Color Amber     = Color.FromArgb(255, 179, 0);
    static readonly Color Red       = Color.FromArgb(255, 51, 85);
    static readonly Color TitleWhite = Color.FromArgb(232, 244, 255);

    /// <summary>
    /// Declared with null! because BuildBody, called from the constructor, assigns every one of
    /// these before any event can use them.
    /// </summary>
    TextBox  _txtEmail    = null!;
    TextBox  _txtPassword = null!;
    CheckBox _chkRemember = null!;
    Button   _btnLogin    = null!;
    Label    _lblStatus   = null!;
    Panel    _divFooter   = null!;
    Label    _lblForgot   = null!;
    Label    _lblBuy      = null!;

    /// <summary>
    /// Only ever set to 0 by this form, on each path that sets DialogResult.OK.
    /// </summary>
    public int TrialDaysLeft { get; private set; } = 0;

    public AppLoginForm(string? sessionMessage = null)
    {
        _sessionMessage = sessionMessage;

        // Layout is suspended while the title bar and body add their controls, then resumed and
        // run once at the end.
        SuspendLayout();
        FormBorderStyle = FormBorderStyle.None;
        ClientSize      = new Size(420, 450);
        StartPosition   = FormStartPosition.CenterScreen;
        TopMost         = true;
        BackColor       = BgForm;
        // KeyPreview lets this form-level handler see Escape even while a text box has focus.
        // Escape exits the whole application, not just this form.
        KeyPreview      = true;
        KeyDown        += (_, e) => { if (e.KeyCode == Keys.Escape) Application.Exit(); };
        // With FormBorderStyle.None there is no system frame, so a 1-pixel border is drawn here.
        // Width - 1 and Height - 1 keep the right and bottom edges inside the form, because
        // DrawRectangle covers one extra pixel.
        Paint          += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        BuildTitleBar();
        BuildBody();

        ResumeLayout(false);
        PerformLayout();
    }

    void BuildTitleBar()
    {
        var titleBar = new Panel
        {
            BackColor = BgForm,
            Location  = new Point(0, 0),
            Size      = new Size(420, 32),
        };

        var lblIcon = new Label
        {
            Text      = "■",
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
        };

        var lblTitle = new Label
        {
            Text      = "CYBENO",
            ForeColor = Color.FromArgb(42, 53, 69),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
        };

        var btnClose = new Button
        {
            Text      = "✕",
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(44, 32),
            Location  = new Point(376, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 14, FontStyle.Regular, GraphicsUnit.Point),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnClose.FlatAppearance.BorderSize        = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Red;
        btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 30, 60);
        btnClose.Click += (_, __) => Application.Exit();

        // Centres the icon and title vertically in the 32-pixel bar. A 20-pixel-high label gets y
        // = (32 - 20) / 2 = 6, and the title starts 4 pixels right of the icon.
        titleBar.Layout += (_, __) =>
        {
            lblIcon.Location  = new Point(12, (titleBar.Height - lblIcon.Height) / 2);
            lblTitle.Location = new Point(lblIcon.Right + 4, (titleBar.Height - lblTitle.Height) / 2);
        };

        // Drag title bar
        Point drag = Point.Empty;
        bool dragging = false;
        // The press point is stored in screen coordinates. Because the form moves under the
        // cursor, control-relative coordinates would shift with every move and make the drag
        // jitter.
        MouseEventHandler downH = (s, e) => { if (e.Button == MouseButtons.Left) { dragging = true; drag = ((Control)s!).PointToScreen(e.Location); } };
        MouseEventHandler moveH = (s, e) =>
        {
            if (!dragging || e.Button != MouseButtons.Left) return;
            var cur = ((Control)s!).PointToScreen(e.Location);
            // Moves the form by the cursor's screen delta since the last event. With drag at
            // (500,300) and the cursor now at (510,305), Left grows by 10 and Top by 5. The
            // current point then becomes the new reference.
            Location = new Point(Left + cur.X - drag.X, Top + cur.Y - drag.Y);
            drag = cur;
        };
        MouseEventHandler upH = (_, __) => dragging = false;
        // The labels get the same handlers so that pressing on the icon or title text also drags.
        // The close button is left out so its click is not taken as a drag.
        foreach (var ctrl in new Control[] { titleBar, lblIcon, lblTitle })
        {
            ctrl.MouseDown += downH;
            ctrl.MouseMove += moveH;
            ctrl.MouseUp   += upH;
        }

        titleBar.Controls.AddRange(new Control[] { lblIcon, lblTitle, btnClose });
        Controls.Add(titleBar);
    }

    void BuildBody()
    {
        // ── Brand title ───────────────────────────────────────────────────
        var titleFont = new Font("Arial", 28, FontStyle.Bold, GraphicsUnit.Point);

        var brandName = new BrandTitle(titleFont, TitleWhite, Green);

        var lblSub = new Label
        {
            Text      = Loc.T("login.tagline"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
        };

        // One-pixel divider under the brand block, which the Layout handler places at y 46 and 82.
        var divTop = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(0, 108),
            Size      = new Size(420, 1),
        };

        var lblEmail = new Label
        {
            Text      = Loc.T("login.email"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Location  = new Point(20, 118),
        };
        // MakeInput returns the bordered wrapper to add to the form and the inner TextBox, which
        // is kept for reading and focusing.
        var (pnlEmail, txtEmail) = MakeInput(20, 132, 380, false, "email@example.com");
        _txtEmail = txtEmail;

        var lblPassword = new Label
        {
            Text      = Loc.T("login.password"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Location  = new Point(20, 180),
        };
        var (pnlPass, txtPass) = MakeInput(20, 194, 380, true, "");
        _txtPassword = txtPass;

        _chkRemember = new CheckBox
        {
            Text      = Loc.T("login.remember_me"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Location  = new Point(20, 242),
            Cursor    = Cursors.Hand,
        };

        _btnLogin = new Button
        {
            Text      = Loc.T("login.btn_login"),
            FlatStyle = FlatStyle.Flat,
            Location  = new Point(20, 268),
            Size      = new Size(380, 48),
            BackColor = Color.FromArgb(0, 204, 106),
            ForeColor = BgForm,
            Font      = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Point),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        _btnLogin.FlatAppearance.BorderSize         = 0;
        _btnLogin.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 184, 95);
        _btnLogin.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 160, 82);
        // The button, Enter in the email box and Enter in the password box all go through
        // OnLoginClick, which uses the button's Enabled state as its busy guard.
        _btnLogin.Click                             += (_, __) => OnLoginClick();

        // SuppressKeyPress stops the Enter key from also being passed on to the text box after the
        // login starts.
        _txtEmail.KeyDown    += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnLoginClick(); } };
        _txtPassword.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnLoginClick(); } };

        // AutoSize is off with a fixed 380x52 box, so longer messages wrap inside it and the
        // layout below does not move. It starts hidden until ShowStatus runs.
        _lblStatus = new Label
        {
            Text      = "",
            ForeColor = Red,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = false,
            Size      = new Size(380, 52),
            Location  = new Point(20, 322),
            TextAlign = ContentAlignment.MiddleLeft,
            Visible   = false,
        };

        _divFooter = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(0, 378),
            Size      = new Size(420, 1),
        };

        _lblForgot = new Label
        {
            Text      = Loc.T("login.forgot_password"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Cursor    = Cursors.Hand,
        };
        _lblForgot.Click      += (_, __) => OnForgotPasswordClick();
        _lblForgot.MouseEnter += (_, __) => _lblForgot.ForeColor = Blue;
        _lblForgot.MouseLeave += (_, __) => _lblForgot.ForeColor = Dim;

        _lblBuy = new Label
        {
            Text      = Loc.T("login.buy_license"),
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Cursor    = Cursors.Hand,
        };
        // Opens the plan page through the shell in the default handler. Any failure to start it is
        // ignored.
        _lblBuy.Click += (_, __) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/choose-plan.html") { UseShellExecute = true }); }
            catch { }
        };

        // A 3-pixel green strip down the full 450-pixel height of the left edge.
        var leftAccent = new Panel
        {
            BackColor = Green,
            Location  = new Point(0, 0),
            Size      = new Size(3, 450),
        };

        Controls.AddRange(new Control[] {
            brandName, lblSub, divTop,
            lblEmail, pnlEmail,
            lblPassword, pnlPass,
            _chkRemember, _btnLogin, _lblStatus,
            _divFooter, _lblForgot, _lblBuy, leftAccent,
        });

        // ── Center the brand title + subtitle horizontally ──────────────
        Layout += (_, __) =>
        {
            // Centres horizontally from the current client width. A 200-pixel-wide title in the
            // 420-pixel client gets x = 110.
            brandName.Location = new Point((ClientSize.Width - brandName.Width) / 2, 46);

            lblSub.Location = new Point(
                (ClientSize.Width - lblSub.Width) / 2,
                82);

            // The links are chained downward: the footer divider sits at y 378 with height 1, so
            // Bottom is 379 and the forgot link goes at 389. The buy link then goes 4 pixels under
            // the forgot link.
            _lblForgot.Location = new Point(
                (ClientSize.Width - _lblForgot.Width) / 2,
                _divFooter.Bottom + 10);
            _lblBuy.Location = new Point(
                (ClientSize.Width - _lblBuy.Width) / 2,
                _lblForgot.Bottom + 4);
        };

        Shown += (_, __) =>
        {
            // Layout runs again once the form is visible, so the centred labels use their measured
            // sizes before focus is set.
            PerformLayout();
            if (!string.IsNullOrEmpty(_sessionMessage))
                ShowStatus(_sessionMessage!, Amber);
            // Runs after the session message is shown. Loading never touches the status label, so
            // the message stays visible.
            LoadSavedCredentials();
            // If credentials were loaded, focus the login button; otherwise focus email
            if (!string.IsNullOrEmpty(_txtEmail.Text) && !string.IsNullOrEmpty(_txtPassword.Text))
                _btnLogin.Focus();
            else
                _txtEmail.Focus();
        };
    }

    void LoadSavedCredentials()
    {
        try
        {
            // A missing file is the normal first-run case. Any read or parse error is swallowed by
            // the catch and leaves the fields empty.
            if (!File.Exists(SavedLoginFile)) return;
            var json = File.ReadAllText(SavedLoginFile);
            dynamic? saved = JsonConvert.DeserializeObject(json);
            // Nothing is filled unless remember_me is present and true. A missing flag counts as
            // false.
            if (saved == null || !(bool)(saved.remember_me ?? false)) return;

            string email    = (string)(saved.email ?? "");
            string encPass  = (string)(saved.password_encrypted ?? "");
            // An empty encrypted value is possible, because EncryptPassword returns an empty
            // string when protection fails. In that case nothing is loaded.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(encPass)) return;

            // DecryptPassword returns an empty string on failure. The Shown handler then sees an
            // empty password and focuses the email box instead of the button.
            string password = DecryptPassword(encPass);

            _txtEmail.Text    = email;
            _txtPassword.Text = password;
            _chkRemember.Checked = true;
        }
        catch { }
    }

    void SaveCredentials(string email, string password)
    {
        try
        {
            var dir = Path.GetDirectoryName(SavedLoginFile);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir!);
            var encrypted = EncryptPassword(password);
            var data = new
            {
                email              = email,
                password_encrypted = encrypted,
                remember_me        = true,
            };
            // Replaces the whole file each time, so only one saved login is kept.
            File.WriteAllText(SavedLoginFile, JsonConvert.SerializeObject(data));
        }
        catch { }
    }

    /// <summary>Deletes the saved credentials file, if any; failures are swallowed like a save's.</summary>
    static void ForgetCredentials()
    {
        try { File.Delete(SavedLoginFile); }
        catch { }
    }

    static string EncryptPassword(string password)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(password);
            // CurrentUser scope means only the same Windows user account can unprotect these
            // bytes. No extra entropy is passed.
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            // Base64 lets the protected bytes be stored as a JSON string.
            return Convert.ToBase64String(encrypted);
        }
        catch { return string.Empty; }
    }

    static string DecryptPassword(string base64)
    {
        try
        {
            // Malformed Base64 or bytes that cannot be unprotected throw here and end up as an
            // empty string.
            var bytes     = Convert.FromBase64String(base64);
            var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch { return ""; }
    }

    /// <summary>
    /// async void is used because this runs straight from UI events; every await resumes on the UI
    /// thread, so controls are touched there. The login button stays disabled while busy, which
    /// blocks a second click; Enter in either field calls this directly, so it returns while busy.
    /// </summary>
    async void OnLoginClick()
    {
        if (!_btnLogin.Enabled) return;

        // The email is trimmed but the password is not, so leading or trailing spaces stay part of
        // the password.
        string email    = _txtEmail.Text.Trim();
        string password = _txtPassword.Text;

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowStatus(Loc.T("login.err_empty"), Amber);
            return;
        }

        // Disables the login button and shows progress text on it. Any concurrent call returns
        // early at the Enabled check above.
        SetBusy(true, Loc.T("login.authenticating"));

        (bool ok, string err) = await FirebaseService.SignInWithEmail(email, password);
        if (!ok)
        {
            // SetBusy(false) hides the status label, so it must come before any ShowStatus call in
            // these branches or the new message would be hidden straight away.
            SetBusy(false);
            // A disabled account gets a blocking modal. The login form stays open afterwards, with
            // no status set.
            if (err == "USER_DISABLED")
            {
                using var frozen = new FrozenForm(
                    Loc.T("login.frozen_disabled_title"),
                    Loc.T("login.frozen_disabled_desc"),
                    "mailto:support@vendor.example",
                    Loc.T("login.frozen_contact_support"));
                frozen.ShowDialog(this);
                return;
            }
            else if (err == "MFA_REQUIRED")
            {
                // Account has 2FA — open the dedicated code form with the
                // pending credential state.
                var pending = FirebaseService.LastMfaPending;
                // Two-factor needs the pending credential that sign-in left behind. Without it
                // there is nothing to pass to the code form, so an error is shown instead.
                if (pending == null || string.IsNullOrEmpty(pending.PendingCredential))
                {
                    ShowStatus(Loc.T("login.err_mfa_no_cred"), Red);
                    return;
                }

                using var mfaForm = new MfaCodeForm(
                    pending.PendingCredential,
                    pending.EnrollmentId,
                    pending.LocalId,
                    pending.Email);
                // Anything other than OK ends the attempt. Only an expired credential leaves a
                // message.
                if (mfaForm.ShowDialog(this) != DialogResult.OK)
                {
                    if (mfaForm.CredentialExpired)
                        ShowStatus(Loc.T("login.err_session_expired"), Amber);
                    // CANCEL or TIMEOUT: no status; user is back on the
                    // login screen to retry.
                    return;
                }
                // MFA succeeded — fall through to license validation.
            }
            else
            {
                // Any other sign-in error string is shown exactly as it was returned.
                ShowStatus(err, Red);
                return;
            }
        }

        // Reached after a plain successful sign-in or after a completed two-factor step. The
        // latter had already cleared the busy state, so it is set again here.
        SetBusy(true, Loc.T("login.checking_sub"));

        FirebaseService.ValidationResult result;
        try
        {
            // The hardware ID and machine name are sent together. Any exception is reported as the
            // no-server message and the form stays open.
            result = await FirebaseService.ValidateLicense(
                LicenseForm.GetHardwareId(),
                Environment.MachineName);
        }
        catch
        {
            SetBusy(false);
            ShowStatus(Loc.T("login.err_no_server"), Red);
            return;
        }

        SetBusy(false);

        if (result.Valid)
        {
            // Records an active status for this hardware ID and user, with a UTC timestamp.
            CachedStatus.Save(new CachedStatus
            {
                Status     = "active",
                HardwareId = LicenseForm.GetHardwareId(),
                Uid        = FirebaseService.UserId,
                CachedAt   = DateTime.UtcNow,
            });

            // Credentials are only saved after the licence is confirmed valid, so a rejected
            // account never leaves a saved password behind; unticked, the saved ones are forgotten.
            if (_chkRemember.Checked)
                SaveCredentials(email, password);
            else
                ForgetCredentials();

            TrialDaysLeft = 0;
            // Setting DialogResult on a modally shown form closes it and returns OK to the caller.
            DialogResult  = DialogResult.OK;
        }
        else
        {
            // Every refusal shows a modal and leaves the form open, except a hardware mismatch
            // that the transfer dialog then resolves.
            switch (result.Reason)
            {
                case "hardware_mismatch":
                    // Only the retry path inside the dialog can return true, and that path has
                    // already cached the new status.
                    if (ShowHardwareTransferDialog(email))
                    {
                        if (_chkRemember.Checked)
                            SaveCredentials(email, password);
                        else
                            ForgetCredentials();
                        TrialDaysLeft = 0;
                        DialogResult  = DialogResult.OK;
                    }
                    break;
                case "device_limit_reached":
                    using (var frozenDev = new FrozenForm(
                        Loc.T("login.frozen_device_title"),
                        Loc.T("login.frozen_device_desc"),
                        "https://vendor.example/security.html",
                        Loc.T("login.frozen_manage_devices")))
                        frozenDev.ShowDialog(this);
                    break;
                case "no_subscription":
                    using (var frozenSub = new FrozenForm(
                        Loc.T("login.frozen_nosub_title"),
                        Loc.T("login.frozen_nosub_desc"),
                        "https://vendor.example/choose-plan.html",
                        Loc.T("login.frozen_subscribe")))
                        frozenSub.ShowDialog(this);
                    break;
                case "license_revoked":
                    using (var frozenRev = new FrozenForm(
                        Loc.T("login.frozen_revoked_title"),
                        Loc.T("login.frozen_revoked_desc"),
                        "mailto:support@vendor.example",
                        Loc.T("login.frozen_contact_support")))
                        frozenRev.ShowDialog(this);
                    break;
                // Covers every other reason value, including one this switch does not know. The
                // expired modal is shown with a null action label.
                default:
                    using (var frozenDef = new FrozenForm(
                        Loc.T("login.frozen_expired_title"),
                        Loc.T("login.frozen_expired_desc"),
                        "https://vendor.example/choose-plan.html",
                        null))
                        frozenDef.ShowDialog(this);
                    break;
            }
        }
    }

    void OnForgotPasswordClick()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/forgot-password.html") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Shows the label with the given colour. It stays visible until the next SetBusy(false).
    /// </summary>
    void ShowStatus(string text, Color color)
    {
        _lblStatus.Text      = text;
        _lblStatus.ForeColor = color;
        _lblStatus.Visible   = true;
    }

    /// <summary>
    /// SetBusy(true, "x") disables the button and shows "x" on it. SetBusy(false) re-enables it,
    /// restores the normal label and hides the status.
    /// </summary>
    void SetBusy(bool busy, string? text = null)
    {
        _btnLogin.Enabled = !busy;
        // Busy with a null text still shows the normal login label.
        _btnLogin.Text    = (busy && text != null) ? text : Loc.T("login.btn_login");
        if (!busy) _lblStatus.Visible = false;
    }

    /// <summary>
    /// Shows a modal dialog explaining the hardware mismatch and offering
    /// a link to support.
    /// Returns true if the user chose to retry and validation succeeded.
    /// </summary>
    bool ShowHardwareTransferDialog(string email)
    {
        // WmiFailed chooses between two variants of the dialog. Only the detection-error variant
        // gets a retry button, so the other variant always returns false.
        bool hwDetectError = LicenseForm.WmiFailed;
        string title   = hwDetectError ? Loc.T("login.hw_detect_title")   : Loc.T("login.hw_different_title");
        string message = hwDetectError ? Loc.T("login.hw_detect_msg")     : Loc.T("login.hw_different_msg");
        string info    = hwDetectError ? Loc.T("login.hw_detect_info")    : Loc.T("login.hw_different_info");
        string contactSubject = hwDetectError
            ? "Hardware Detection Issue"
            : "License Transfer Request";
        string contactBody = hwDetectError
            ? "I'm getting a hardware detection error at startup." +
              (string.IsNullOrEmpty(email) ? "" : " Account: " + email)
            : "Please transfer my license to my new PC." +
              (string.IsNullOrEmpty(email) ? "" : " Account: " + email);
        // The detection-error variant is 50 pixels taller. Its 40-pixel retry button sits at y
        // 232, which pushes the contact and close buttons down to 286. Without the retry button
        // they sit at 232.
        int dlgH = hwDetectError ? 340 : 290;
        int btnY = hwDetectError ? 286 : 232;
        bool retrySucceeded = false;
        // The dialog is disposed when this method returns, after ShowDialog has ended.
        using var dlg = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            Size            = new Size(420, dlgH),
            BackColor       = Color.FromArgb(13, 16, 23),
            StartPosition   = FormStartPosition.CenterParent,
            TopMost         = true,
        };
        // Amber 1-pixel frame, drawn the same way as the form's own border.
        dlg.Paint += (_, e) =>
        {
            using var pen = new Pen(Amber, 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, dlg.Width - 1, dlg.Height - 1);
        };

        var lblTitle = new Label
        {
            Text      = title,
            ForeColor = Amber,
            Font      = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Point),
            AutoSize  = true,
            BackColor = Color.Transparent,
            Location  = new Point(20, 22),
        };
        var lblMsg = new Label
        {
            Text      = message,
            ForeColor = TitleWhite,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            BackColor = Color.Transparent,
            Location  = new Point(20, 58),
        };
        var lblInfo = new Label
        {
            Text      = info,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            BackColor = Color.Transparent,
            Location  = new Point(20, 122),
        };

        var btnContact = new Button
        {
            Text      = Loc.T("login.hw_contact"),
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(160, 36),
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Point),
            Cursor    = Cursors.Hand,
            Location  = new Point(20, btnY),
        };
        btnContact.FlatAppearance.BorderColor        = Green;
        // Alpha 20 gives a faint green tint on hover.
        btnContact.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 0, 255, 136);
        btnContact.Click += (_, __) =>
        {
            // The subject and body are escaped with Uri.EscapeDataString, so spaces and the
            // account email become percent-encoded in the mailto URI.
            string url = $"mailto:support@vendor.example" +
                         $"?subject={Uri.EscapeDataString(contactSubject)}" +
                         $"&body={Uri.EscapeDataString(contactBody)}";
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            // Closes the dialog whether or not the mail handler started. The retry flag stays
            // false.
            dlg.Close();
        };

        var btnClose = new Button
        {
            Text      = Loc.T("login.hw_close"),
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(100, 36),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Point),
            Cursor    = Cursors.Hand,
            Location  = new Point(196, btnY),
        };
        btnClose.FlatAppearance.BorderSize         = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Color.Transparent;
        btnClose.Click += (_, __) => dlg.Close();

        dlg.Controls.AddRange(new Control[] { lblTitle, lblMsg, lblInfo, btnContact, btnClose });

        if (hwDetectError)
        {
            var btnRetry = new Button
            {
                Text      = Loc.T("login.hw_retry"),
                FlatStyle = FlatStyle.Flat,
                Size      = new Size(380, 40),
                ForeColor = Green,
                BackColor = Color.Transparent,
                Font      = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Point),
                Cursor    = Cursors.Hand,
                Location  = new Point(20, 232),
            };
            btnRetry.FlatAppearance.BorderColor        = Green;
            btnRetry.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 0, 255, 136);
            // Async handler: every await resumes on the UI thread, so the button can be updated
            // directly. The button stays disabled until the attempt ends, which blocks a second
            // click.
            btnRetry.Click += async (_, __) =>
            {
                btnRetry.Enabled = false;
                btnRetry.Text    = Loc.T("login.hw_detecting");

                string newHwId;
                try
                {
                    // 10-second timeout for hardware detection
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var detectTask = Task.Run(() => LicenseForm.GetHardwareId());
                    // Task.Delay with an infinite time and a token that fires after 10 seconds
                    // completes as cancelled at that point. WhenAny then returns it without
                    // throwing, which is how a timeout is detected.
                    if (await Task.WhenAny(detectTask, Task.Delay(Timeout.Infinite, cts.Token)) != detectTask)
                    {
                        btnRetry.Enabled = true;
                        btnRetry.Text    = Loc.T("login.hw_retry");
                        MessageBox.Show(Loc.T("login.hw_timeout"),
                                        "Timeout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // detectTask has already finished here. Awaiting it returns the ID, or
                    // rethrows an exception from GetHardwareId into the catch below.
                    newHwId = await detectTask;

                    // Validates again with the newly detected ID. A thrown exception also ends in
                    // the catch and re-enables retry.
                    var result = await FirebaseService.ValidateLicense(newHwId, Environment.MachineName);
                    if (result.Valid)
                    {
                        CachedStatus.Save(new CachedStatus
                        {
                            Status     = "active",
                            HardwareId = newHwId,
                            Uid        = FirebaseService.UserId,
                            CachedAt   = DateTime.UtcNow,
                        });
                        // The flag is captured by this lambda and read after ShowDialog returns,
                        // so it must be set before the dialog is closed.
                        retrySucceeded = true;
                        dlg.Close();
                    }
                    else
                    {
                        // A still-invalid result just re-enables retry, with no message.
                        btnRetry.Enabled = true;
                        btnRetry.Text    = Loc.T("login.hw_retry");
                    }
                }
                catch
                {
                    btnRetry.Enabled = true;
                    btnRetry.Text    = Loc.T("login.hw_retry");
                }
            };
            dlg.Controls.Add(btnRetry);
        }

        // ShowDialog blocks until a button closes the dialog or the dialog closes some other way.
        // Any close other than a successful retry returns false.
        dlg.ShowDialog(this);
        return retrySucceeded;
    }

    static (Panel wrapper, TextBox txt) MakeInput(int x, int y, int w,
                                                   bool isPass, string placeholder)
    {
        // The outer panel in the border colour shows 1 pixel around the inner background panel at
        // (1,1), which is 2 pixels smaller each way. That outer pixel is the input's visible
        // border.
        var wrapper = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(x, y),
            Size      = new Size(w, 40),
        };
        var bg = new Panel
        {
            BackColor = BgBox,
            Location  = new Point(1, 1),
            Size      = new Size(w - 2, 38),
        };
        var txt = new TextBox
        {
            Font          = new Font("Courier New", 13, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor     = Color.White,
            BackColor     = BgBox,
            BorderStyle   = BorderStyle.None,
            PlaceholderText = placeholder,
        };
        if (isPass) txt.UseSystemPasswordChar = true;

        // Recolouring the wrapper shows a blue border while the box has focus.
        txt.Enter += (_, __) => wrapper.BackColor = Blue;
        txt.Leave += (_, __) => wrapper.BackColor = BorderCol;

        bg.Layout += (_, __) =>
        {
            txt.Width    = bg.ClientSize.Width - 18;
            // The box is inset 9 pixels on each side and centred vertically. For w = 380 the
            // background is 378x38, so the box is 360 wide. Math.Max keeps y at 0 if the text box
            // is taller than 38 pixels.
            txt.Location = new Point(9, Math.Max(0, (bg.ClientSize.Height - txt.Height) / 2));
        };

        bg.Controls.Add(txt);
        wrapper.Controls.Add(bg);
        return (wrapper, txt);
    }
}

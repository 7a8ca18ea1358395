/*
 * Collects a second-factor code in a borderless dialog and finishes sign-in through
 * FirebaseService. Two panels occupy the same spot: an authenticator-code view shown first and a
 * backup-code view. SwitchToBackup and SwitchToTotp toggle between them and hide the shared error
 * label. Each verify path disables input through SetBusy and awaits the service. It then closes
 * with DialogResult.OK on success, or shows an error and stays open. A TOTP result of "EXPIRED"
 * instead sets CredentialExpired and closes with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class MfaCodeForm : Form
{
    /// <summary>
    /// The pending credential, enrollment id and local id are passed only to FinalizeMfaSignIn on
    /// the TOTP path. The email is used by both verify paths.
    /// </summary>
    private readonly string _pendingCredential;
    private readonly string _enrollmentId;
    private readonly string _localId;
    private readonly string _email;

    /// <summary>
    /// These control fields are assigned by BuildTitleBar and BuildBody during the constructor, so
    /// every later handler can read them.
    /// </summary>
    private TextBox _txtCode = null!;
    private TextBox _txtBackup = null!;
    private Button _btnVerify = null!;
    private Label _lblError = null!;
    private Panel _panelTotp = null!;
    private Panel _panelBackup = null!;

    /// <summary>
    /// Both an expired credential and a user cancel end with DialogResult.Cancel; this flag is the
    /// only way to tell them apart after the dialog closes.
    /// </summary>
    public bool CredentialExpired { get; private set; }

    public MfaCodeForm(string pendingCredential, string enrollmentId, string localId, string email)
    {
        _pendingCredential = pendingCredential;
        _enrollmentId = enrollmentId;
        _localId = localId;
        _email = email;

        // Layout is suspended while the controls are created, then run once by PerformLayout. That
        // pass fires the Layout handlers that centre the title labels and the text boxes.
        SuspendLayout();

        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(420, 340);
        StartPosition = FormStartPosition.CenterParent;
        TopMost = true;
        BackColor = BgForm;
        // KeyPreview routes keys to the form before the focused text box, so Escape cancels even
        // while typing a code.
        KeyPreview = true;

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        };

        Paint += (_, e) =>
        {
            // The rectangle is drawn at Width-1 by Height-1 because DrawRectangle covers one extra
            // pixel on the right and bottom. On a 420 px wide form the edge lands on x = 419.
            using var border = new Pen(BorderCol);
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        };

        BuildTitleBar();
        BuildBody();

        ResumeLayout(false);
        PerformLayout();
    }

    private void BuildTitleBar()
    {
        var titleBar = new Panel { BackColor = BgForm, Location = new Point(0, 0), Size = new Size(420, 32) };

        var lblIcon = new Label
        {
            Text = "■",
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true
        };

        var lblTitle = new Label
        {
            Text = "CYBENO",
            ForeColor = Color.FromArgb(42, 53, 69),
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true
        };

        var btnClose = new Button
        {
            Text = "✕",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(44, 32),
            Location = new Point(376, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Point),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btnClose.FlatAppearance.BorderSize = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Red;
        btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 30, 60);
        btnClose.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        // Centres the icon and title vertically in the 32 px bar, with the title 4 px right of the
        // icon. This runs on layout because AutoSize heights are known only then.
        titleBar.Layout += (_, _) =>
        {
            lblIcon.Location = new Point(12, (titleBar.Height - lblIcon.Height) / 2);
            lblTitle.Location = new Point(lblIcon.Right + 4, (titleBar.Height - lblTitle.Height) / 2);
        };

        // These two locals are captured by the three handlers below and shared by them, giving a
        // drag-to-move in place of the missing system title bar.
        Point drag = Point.Empty;
        bool dragging = false;
        MouseEventHandler onDown = (s, e) =>
        {
            // The start point is kept in screen coordinates, so the same maths works whichever of
            // the three controls received the press.
            if (e.Button == MouseButtons.Left) { dragging = true; drag = ((Control)s!).PointToScreen(e.Location); }
        };
        MouseEventHandler onMove = (s, e) =>
        {
            if (dragging && e.Button == MouseButtons.Left)
            {
                var cur = ((Control)s!).PointToScreen(e.Location);
                // The form moves by the pointer's screen delta since the last event, then the
                // reference point advances. Example: a press at screen (500,300) followed by a
                // move to (510,305) shifts the form by (10,5).
                Location = new Point(Left + cur.X - drag.X, Top + cur.Y - drag.Y);
                drag = cur;
            }
        };
        MouseEventHandler onUp = (_, _) => dragging = false;

        // The drag handlers go on the bar and both labels so a press on the text also drags. The
        // close button is left out and keeps its normal click.
        foreach (var ctrl in (Control[])[titleBar, lblIcon, lblTitle])
        {
            ctrl.MouseDown += onDown;
            ctrl.MouseMove += onMove;
            ctrl.MouseUp += onUp;
        }

        titleBar.Controls.AddRange([lblIcon, lblTitle, btnClose]);
        Controls.Add(titleBar);
    }

    private void BuildBody()
    {
        // Left accent bar
        Controls.Add(new Panel { BackColor = Green, Location = new Point(0, 0), Size = new Size(3, 340) });
        // A 1 px line under the 32 px title bar separates it from the body.
        Controls.Add(new Panel { BackColor = BorderCol, Location = new Point(0, 32), Size = new Size(420, 1) });

        var lblTitle = new Label
        {
            Text = Loc.T("mfa.title"),
            ForeColor = TitleWhite,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 16f, FontStyle.Bold, GraphicsUnit.Point),
            AutoSize = true,
            Location = new Point(20, 46)
        };
        Controls.Add(lblTitle);

        // One error label below both panels (y 296, under 70+220) is shared by the two views.
        // ShowError reveals it, and switching views hides it again.
        _lblError = new Label
        {
            Text = "",
            ForeColor = Red,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = false,
            Size = new Size(380, 20),
            Location = new Point(20, 296),
            Visible = false
        };
        Controls.Add(_lblError);

        // ── TOTP panel (default view) ──
        _panelTotp = new Panel
        {
            BackColor = Color.Transparent,
            Location = new Point(0, 70),
            Size = new Size(420, 220)
        };
        // Both views use 20 px padding and 380 px content, which leaves 20 px on the right of the
        // 420 px form.
        BuildTotpView(_panelTotp, padX: 20, contentW: 380);
        Controls.Add(_panelTotp);

        // ── Backup panel (hidden initially) ──
        _panelBackup = new Panel
        {
            BackColor = Color.Transparent,
            Location = new Point(0, 70),
            Size = new Size(420, 220),
            Visible = false
        };
        BuildBackupView(_panelBackup, padX: 20, contentW: 380);
        Controls.Add(_panelBackup);
    }

    /// <summary>
    /// Builds the authenticator view: a hint, a framed six-digit box, the verify button and a link
    /// to the backup view.
    /// </summary>
    private void BuildTotpView(Panel panel, int padX, int contentW)
    {
        var lblDesc = new Label
        {
            Text = Loc.T("mfa.totp_hint"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = false,
            Size = new Size(contentW, 30),
            Location = new Point(padX, 0)
        };
        panel.Controls.Add(lblDesc);

        panel.Controls.Add(new Label
        {
            Text = Loc.T("mfa.code_label"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true,
            Location = new Point(padX, 40)
        });

        // The wrapper is 2 px larger than the inner panel, and the inner panel sits at (1,1), so a
        // 1 px frame shows. Its colour changes to Blue on focus and back on leave.
        var codeWrapper = new Panel
        {
            BackColor = BorderCol,
            Location = new Point(padX, 54),
            Size = new Size(contentW, 48)
        };
        var codeBg = new Panel
        {
            BackColor = BgBox,
            Location = new Point(1, 1),
            Size = new Size(contentW - 2, 46)
        };
        _txtCode = new TextBox
        {
            Font = new Font("Courier New", 22f, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = Green,
            BackColor = BgBox,
            BorderStyle = BorderStyle.None,
            MaxLength = 6,
            TextAlign = HorizontalAlignment.Center,
            PlaceholderText = "000000"
        };

        _txtCode.KeyPress += (_, e) =>
        {
            // Rejects non-digit keystrokes but lets control keys such as Backspace through.
            // Together with MaxLength 6 this limits typed input to six digits.
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true;
        };

        _txtCode.TextChanged += (_, _) =>
        {
            // Submits automatically once the sixth character arrives. When a failed attempt clears
            // the box, this fires again with length 0 and does nothing.
            if (_txtCode.Text.Length == 6) OnVerifyTotp();
        };

        _txtCode.KeyDown += (_, e) =>
        {
            // Enter is accepted with any text, but OnVerifyTotp still returns early below six
            // characters. SuppressKeyPress stops the beep for Enter in a single-line box.
            if (e.KeyCode == Keys.Enter && _txtCode.Text.Length >= 1) { e.SuppressKeyPress = true; OnVerifyTotp(); }
        };

        _txtCode.Enter += (_, _) => codeWrapper.BackColor = Blue;
        _txtCode.Leave += (_, _) => codeWrapper.BackColor = BorderCol;

        codeBg.Layout += (_, _) =>
        {
            // Leaves 9 px on each side. With contentW 380 the inner panel is 378 wide, so the box
            // is 360 wide. It is centred vertically, and clamped at 0 if the font makes it taller
            // than the 46 px panel.
            _txtCode.Width = codeBg.ClientSize.Width - 18;
            _txtCode.Location = new Point(9, Math.Max(0, (codeBg.ClientSize.Height - _txtCode.Height) / 2));
        };

        codeBg.Controls.Add(_txtCode);
        codeWrapper.Controls.Add(codeBg);
        panel.Controls.Add(codeWrapper);

        // Only this TOTP button is stored in a field; SetBusy disables it and changes its text.
        _btnVerify = new Button
        {
            Text = Loc.T("mfa.btn_verify"),
            FlatStyle = FlatStyle.Flat,
            Location = new Point(padX, 114),
            Size = new Size(contentW, 44),
            BackColor = Color.FromArgb(0, 204, 106),
            ForeColor = BgForm,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Point),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        _btnVerify.FlatAppearance.BorderSize = 0;
        _btnVerify.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 184, 95);
        _btnVerify.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 160, 82);
        _btnVerify.Click += (_, _) => OnVerifyTotp();
        panel.Controls.Add(_btnVerify);

        // Separator
        panel.Controls.Add(new Panel
        {
            BackColor = BorderCol,
            Location = new Point(0, 170),
            Size = new Size(420, 1)
        });

        // Switch to backup link
        var lblBackup = new Label
        {
            Text = Loc.T("mfa.switch_backup"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true,
            Location = new Point(padX, 182),
            Cursor = Cursors.Hand
        };
        lblBackup.Click += (_, _) => SwitchToBackup();
        lblBackup.MouseEnter += (_, _) => lblBackup.ForeColor = Blue;
        lblBackup.MouseLeave += (_, _) => lblBackup.ForeColor = Dim;
        panel.Controls.Add(lblBackup);
    }

    /// <summary>
    /// Builds the backup view with the same framing as the TOTP view. It has no digit filter and no
    /// auto-submit, so only Enter or the button starts verification.
    /// </summary>
    private void BuildBackupView(Panel panel, int padX, int contentW)
    {
        var lblDesc = new Label
        {
            Text = Loc.T("mfa.backup_hint"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true,
            Location = new Point(padX, 0)
        };
        panel.Controls.Add(lblDesc);

        // Warning
        var lblWarn = new Label
        {
            Text = Loc.T("mfa.backup_warning"),
            ForeColor = Color.FromArgb(255, 179, 0),
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = false,
            Size = new Size(contentW, 28),
            Location = new Point(padX, 18)
        };
        panel.Controls.Add(lblWarn);

        panel.Controls.Add(new Label
        {
            Text = Loc.T("mfa.backup_label"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true,
            Location = new Point(padX, 52)
        });

        var backupWrapper = new Panel
        {
            BackColor = BorderCol,
            Location = new Point(padX, 66),
            Size = new Size(contentW, 48)
        };
        var backupBg = new Panel
        {
            BackColor = BgBox,
            Location = new Point(1, 1),
            Size = new Size(contentW - 2, 46)
        };
        // MaxLength 13 matches the placeholder's 6 + dash + 6 pattern. Upper casing makes typed
        // letters match that pattern.
        _txtBackup = new TextBox
        {
            Font = new Font("Courier New", 18f, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = Green,
            BackColor = BgBox,
            BorderStyle = BorderStyle.None,
            MaxLength = 13,
            TextAlign = HorizontalAlignment.Center,
            CharacterCasing = CharacterCasing.Upper,
            PlaceholderText = "XXXXXX-XXXXXX"
        };

        _txtBackup.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnVerifyBackup(); }
        };

        _txtBackup.Enter += (_, _) => backupWrapper.BackColor = Blue;
        _txtBackup.Leave += (_, _) => backupWrapper.BackColor = BorderCol;

        backupBg.Layout += (_, _) =>
        {
            _txtBackup.Width = backupBg.ClientSize.Width - 18;
            _txtBackup.Location = new Point(9, Math.Max(0, (backupBg.ClientSize.Height - _txtBackup.Height) / 2));
        };

        backupBg.Controls.Add(_txtBackup);
        backupWrapper.Controls.Add(backupBg);
        panel.Controls.Add(backupWrapper);

        // Verify backup button
        var btnVerify = new Button
        {
            Text = Loc.T("mfa.btn_verify_backup"),
            FlatStyle = FlatStyle.Flat,
            Location = new Point(padX, 126),
            Size = new Size(contentW, 44),
            BackColor = Color.FromArgb(0, 204, 106),
            ForeColor = BgForm,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Point),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btnVerify.FlatAppearance.BorderSize = 0;
        btnVerify.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 184, 95);
        btnVerify.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 160, 82);
        btnVerify.Click += (_, _) => OnVerifyBackup();
        panel.Controls.Add(btnVerify);

        // Separator
        panel.Controls.Add(new Panel { BackColor = BorderCol, Location = new Point(0, 182), Size = new Size(420, 1) });

        // Switch to TOTP link
        var lblBack = new Label
        {
            Text = Loc.T("mfa.switch_totp"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true,
            Location = new Point(padX, 194),
            Cursor = Cursors.Hand
        };
        lblBack.Click += (_, _) => SwitchToTotp();
        lblBack.MouseEnter += (_, _) => lblBack.ForeColor = Blue;
        lblBack.MouseLeave += (_, _) => lblBack.ForeColor = Dim;
        panel.Controls.Add(lblBack);
    }

    /// <summary>
    /// Hides the TOTP panel, clears the old error and entry, and focuses the backup box.
    /// SwitchToTotp below is its mirror.
    /// </summary>
    private void SwitchToBackup()
    {
        _panelTotp.Visible = false;
        _panelBackup.Visible = true;
        _lblError.Visible = false;
        _txtBackup.Text = "";
        _txtBackup.Focus();
    }

    private void SwitchToTotp()
    {
        _panelBackup.Visible = false;
        _panelTotp.Visible = true;
        _lblError.Visible = false;
        // Clearing the code here fires TextChanged with length 0, which does not submit.
        _txtCode.Text = "";
        _txtCode.Focus();
    }

    /// <summary>
    /// Called from auto-submit, Enter and the button. Anything shorter than six characters after
    /// trimming is ignored. The async void handler runs the service call without freezing the UI;
    /// SetBusy locks the inputs while it is pending.
    /// </summary>
    private async void OnVerifyTotp()
    {
        var code = _txtCode.Text.Trim();
        if (code.Length < 6) return;

        SetBusy(true);
        var (ok, error) = await FirebaseService.FinalizeMfaSignIn(_pendingCredential, _enrollmentId, code, _localId, _email);
        SetBusy(false);

        if (ok) { DialogResult = DialogResult.OK; Close(); return; }

        // The service reports an expired pending credential with the literal "EXPIRED". Any other
        // failure is shown as an invalid code and the box is cleared for a retry.
        if (error == "EXPIRED")
        {
            CredentialExpired = true;
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        ShowError(Loc.T("mfa.err_invalid"));
        _txtCode.Text = "";
        _txtCode.Focus();
    }

    /// <summary>
    /// Backup codes are redeemed with the email alone, not the pending credential, so this path
    /// never sets CredentialExpired. The box is disabled while a redeem runs, and a second click
    /// or Enter returns then.
    /// </summary>
    private async void OnVerifyBackup()
    {
        var code = _txtBackup.Text.Trim();
        if (string.IsNullOrEmpty(code) || !_txtBackup.Enabled) return;

        SetBusy(true);
        var (ok, error) = await FirebaseService.RedeemBackupCodeAtLogin(_email, code);
        SetBusy(false);

        if (ok) { DialogResult = DialogResult.OK; Close(); return; }

        // A rate-limited result keeps the typed code, since retyping would not help. An invalid
        // code clears the box. Any other error text from the service is shown as-is.
        switch (error)
        {
            case "RATE_LIMITED":
                ShowError(Loc.T("mfa.err_rate_limited"));
                break;
            case "INVALID_CODE":
                ShowError(Loc.T("mfa.err_invalid_backup"));
                _txtBackup.Text = "";
                _txtBackup.Focus();
                break;
            default:
                ShowError(error!);
                break;
        }
    }

    /// <summary>
    /// Only sets and shows the text. The label stays visible until a view switch hides it, so a
    /// later success closes the form with it still showing.
    /// </summary>
    private void ShowError(string text)
    {
        _lblError.Text = text;
        _lblError.Visible = true;
    }

    private void SetBusy(bool busy)
    {
        // Swaps the TOTP button label to the localized "verifying" text while busy, and restores
        // its normal label afterwards.
        _btnVerify.Enabled = !busy;
        _btnVerify.Text = busy ? Loc.T("mfa.verifying") : Loc.T("mfa.btn_verify");
        _txtCode.Enabled = !busy;
        // Both text boxes are disabled whichever view is active. The backup path reads this
        // Enabled state as its busy flag.
        _txtBackup.Enabled = !busy;
    }

    /// <summary>
    /// Dark palette shared by every control on the form. Being static readonly, the values are
    /// created once for all instances.
    /// </summary>
    private static readonly Color BgForm = Color.FromArgb(0x08, 0x0a, 0x0f);
    private static readonly Color BgBox = Color.FromArgb(0x0d, 0x10, 0x17);
    private static readonly Color BorderCol = Color.FromArgb(0x1a, 0x20, 0x30);
    private static readonly Color Green = Color.FromArgb(0x00, 0xff, 0x88);
    private static readonly Color Dim = Color.FromArgb(0x4a, 0x5a, 0x70);
    private static readonly Color Blue = Color.FromArgb(0x00, 0xaa, 0xff);
    private static readonly Color Red = Color.FromArgb(0xff, 0x33, 0x55);
    private static readonly Color TitleWhite = Color.FromArgb(0xe8, 0xf4, 0xff);
}

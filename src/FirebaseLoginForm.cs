/*
 * A borderless sign-in window whose constructor builds the layout and wires Enter and the connect
 * button to OnConnectClick. That handler checks the two fields, awaits
 * FirebaseService.SignInWithEmail, and on an "MFA_REQUIRED" reply opens MfaCodeForm modally with
 * the pending credential from FirebaseService.LastMfaPending. The shared colour fields style both
 * the layout and the status messages. The button's Enabled flag blocks overlapping sign-ins. On
 * success the form closes itself after a short delay; on failure the button is restored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal partial class FirebaseLoginForm : Form
{
    private static readonly Color BgForm    = Color.FromArgb(8, 10, 15);
    private static readonly Color BgBox     = Color.FromArgb(13, 16, 23);
    private static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    private static readonly Color Green     = Color.FromArgb(0, 255, 136);
    private static readonly Color Dim       = Color.FromArgb(74, 90, 112);
    private static readonly Color Blue      = Color.FromArgb(0, 170, 255);
    private static readonly Color Red       = Color.FromArgb(255, 51, 85);
    private static readonly Color Amber     = Color.FromArgb(255, 179, 0);
    private static readonly Color TitleWhite = Color.FromArgb(232, 244, 255);
    private static readonly Color InfoText  = Color.FromArgb(136, 153, 170);

    public FirebaseLoginForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on the UI thread; the button is disabled before the await and until the window closes
    /// after a sign-in, so neither a second click nor Enter in either box starts another one.
    /// </summary>
    private async void OnConnectClick(TextBox txtEmail, TextBox txtPassword, Label lblStatus, Button btnConnect)
    {
        if (!btnConnect.Enabled) return;

        // The email is trimmed but the password is kept as typed, so a password of only spaces
        // passes the empty check below.
        string email    = txtEmail.Text.Trim();
        string password = txtPassword.Text;

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowStatus(lblStatus, Loc.T("dash.err_empty"), Amber);
            return;
        }

        btnConnect.Enabled = false;
        btnConnect.Text    = Loc.T("dash.connecting");
        ShowStatus(lblStatus, Loc.T("dash.status_connecting"), Amber);

        var (success, message) = await FirebaseService.SignInWithEmail(email, password);
        // Only this exact message starts the second step. If the pending data is missing, success
        // stays false and the failure branch shows "✗ MFA_REQUIRED".
        if (!success && message == "MFA_REQUIRED")
        {
            var pending = FirebaseService.LastMfaPending;
            if (pending != null && !string.IsNullOrEmpty(pending.PendingCredential))
            {
                using var mfaForm = new MfaCodeForm(
                    pending.PendingCredential,
                    pending.EnrollmentId,
                    pending.LocalId,
                    pending.Email);

                // Only an OK result counts as signed in; any other result restores the button so
                // the user can retry.
                if (mfaForm.ShowDialog(this) == DialogResult.OK)
                {
                    success = true;
                    message = "";
                }
                else
                {
                    // Distinguish cancel from expired so the message is clearer.
                    string cancelMsg = mfaForm.CredentialExpired
                        ? Loc.T("dash.err_session_expired")
                        : Loc.T("dash.err_mfa_cancelled");
                    ShowStatus(lblStatus, cancelMsg, Amber);
                    btnConnect.Enabled = true;
                    btnConnect.Text    = Loc.T("dash.title");
                    return;
                }
            }
        }

        if (success)
        {
            ShowStatus(lblStatus, Loc.T("dash.connected_msg"), Green);
            btnConnect.Text = Loc.T("dash.connected_btn");

            // Auto-close after 1.5s
            var timer = new System.Windows.Forms.Timer { Interval = 1500 };
            // The timer stops and disposes itself on its first tick, so Close runs once, 1500 ms
            // after success. The button stays disabled until then.
            timer.Tick += (_, __) => { timer.Stop(); timer.Dispose(); Close(); };
            timer.Start();
        }
        else
        {
            ShowStatus(lblStatus, $"✗ {message}", Red);
            btnConnect.Enabled = true;
            btnConnect.Text    = Loc.T("dash.title");
        }
    }

    /// <summary>
    /// The status label starts hidden and is never hidden again; later calls only overwrite its
    /// text and colour.
    /// </summary>
    private static void ShowStatus(Label lbl, string text, Color color)
    {
        lbl.Text      = text;
        lbl.ForeColor = color;
        lbl.Visible   = true;
    }
}

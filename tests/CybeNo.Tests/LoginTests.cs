using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using static TradingTests;

// Sign-in as Program shows it after the trial gate: AppLoginForm's fields and LOG IN, the second
// step in MfaCodeForm and the FrozenForm of each refusal, against the stand-in of stubs/firebase.
[Collection("firebase")]
public class LoginTests
{
    static TForm Shown<TForm>() where TForm : Form => Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible);

    // Plays the user's steps once the form's ShowDialog shows it: each step goes on when the
    // condition it yields holds. A second timer closes every window when a step still waits
    // after 20 s, even from inside a dialog that a step's click opened.
    static bool Drive(Form form, IEnumerable<Func<bool>> steps)
    {
        var step = steps.Prepend(() => form.Visible).GetEnumerator();
        bool done = !step.MoveNext(), stuck = false;
        var sw = Stopwatch.StartNew();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        using var guard = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) =>
        {
            if (done || !step.Current()) return;
            sw.Restart();
            if (done = !step.MoveNext()) form.Close();
        };
        guard.Tick += (_, _) =>
        {
            if (sw.ElapsedMilliseconds < 20000) return;
            stuck = true;
            foreach (var f in Application.OpenForms.Cast<Form>().Reverse().ToList()) f.Close();
        };
        timer.Start();
        guard.Start();
        form.ShowDialog();
        return done && !stuck;
    }

    [Fact]
    public void LoginEndsAtTheLicenceRefusal()
    {
        Loc.Init();
        // Base32 of the RFC 6238 test key "12345678901234567890".
        FirebaseStandIn.Users("""
            [{"email":"t@x.io","password":"pw1"},{"email":"off@x.io","password":"pw1","disabled":true},
             {"email":"m@x.io","password":"pw1","totp_secret":"GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ","backup_codes":["AAAAAA-111111"]}]
            """);
        using var login = new AppLoginForm();
        var seen = new List<string>();
        string Frozen()
        {
            var f = Shown<FrozenForm>();
            f.Close();
            return string.Join("|", f.Controls.OfType<Label>().Select(l => l.Text));
        }
        IEnumerable<Func<bool>> User()
        {
            var logIn = Field<Button>(login, "_btnLogin");
            void LogIn(string email, string password)
            {
                Field<TextBox>(login, "_txtEmail").Text = email;
                Field<TextBox>(login, "_txtPassword").Text = password;
                // Clicked from the message loop, as a user's click is: a sign-in answered at once
                // opens its dialog there, not inside the timer's tick.
                login.BeginInvoke(new Action(logIn.PerformClick));
            }
            LogIn("t@x.io", "nope");
            yield return () => Field<Label>(login, "_lblStatus").Visible && logIn.Enabled;
            seen.Add(Field<Label>(login, "_lblStatus").Text);

            LogIn("off@x.io", "pw1");
            yield return () => Shown<FrozenForm>() != null;
            seen.Add(Frozen());

            // The second step, with Enter pressed twice in the password box: one sign-in, one
            // dialog; in it a wrong code, then the authenticator's.
            Field<TextBox>(login, "_txtEmail").Text = "m@x.io";
            login.BeginInvoke(new Action(() => { Enter(Field<TextBox>(login, "_txtPassword")); Enter(Field<TextBox>(login, "_txtPassword")); }));
            yield return () => Shown<MfaCodeForm>() != null;
            var sw = Stopwatch.StartNew();
            yield return () => sw.ElapsedMilliseconds > 1000;
            seen.Add(Application.OpenForms.OfType<MfaCodeForm>().Count() + " dialog");
            var mfa = Shown<MfaCodeForm>();
            Field<TextBox>(mfa, "_txtCode").Text = "000000";
            yield return () => Field<Label>(mfa, "_lblError").Visible;
            seen.Add(Field<Label>(mfa, "_lblError").Text);
            Field<TextBox>(mfa, "_txtCode").Text = Totp();
            yield return () => Shown<FrozenForm>() != null;
            seen.Add(Frozen());

            // A backup code signs in once.
            for (int i = 0; i < 2; i++)
            {
                LogIn("m@x.io", "pw1");
                yield return () => Shown<MfaCodeForm>() != null;
                mfa = Shown<MfaCodeForm>();
                var all = mfa.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).ToList();
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(all.OfType<Label>().Single(l => l.Text == Loc.T("mfa.switch_backup")), new object[] { EventArgs.Empty });
                Field<TextBox>(mfa, "_txtBackup").Text = "AAAAAA-111111";
                all.OfType<Button>().Single(b => b.Text == Loc.T("mfa.btn_verify_backup")).PerformClick();
                yield return () => Shown<FrozenForm>() != null || Field<Label>(mfa, "_lblError").Visible;
                if (Shown<FrozenForm>() != null) seen.Add(Frozen());
                else { seen.Add(Field<Label>(mfa, "_lblError").Text); mfa.Close(); }
            }
            yield return () => logIn.Enabled && Shown<MfaCodeForm>() == null;
        }

        Assert.True(Drive(login, User()));
        Assert.NotEqual(DialogResult.OK, login.DialogResult);
        Assert.Equal(7, seen.Count);
        Assert.Equal("Wrong e-mail or password.", seen[0]);
        Assert.Contains(Loc.T("login.frozen_disabled_title"), seen[1]);
        Assert.Equal("1 dialog", seen[2]);
        Assert.Equal(Loc.T("mfa.err_invalid"), seen[3]);
        Assert.Contains(Loc.T("login.frozen_nosub_title"), seen[4]);
        Assert.Contains(Loc.T("login.frozen_nosub_title"), seen[5]);
        Assert.Equal(Loc.T("mfa.err_invalid_backup"), seen[6]);
    }

    // Enter in a box, as the user presses it.
    static void Enter(TextBox box) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });

    // The dashboard sign-in of the main window: Enter pressed twice starts one sign-in, whose
    // second step signs the dashboard in.
    [Fact]
    public void DashboardSignInTakesItsSecondStepOnce()
    {
        Loc.Init();
        FirebaseStandIn.Users("""[{"email":"m@x.io","password":"pw1","totp_secret":"GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"}]""");
        using var dash = new FirebaseLoginForm();
        IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        var boxes = All(dash).OfType<TextBox>().ToList();
        int dialogs = 0;
        IEnumerable<Func<bool>> User()
        {
            (boxes[0].Text, boxes[1].Text) = ("m@x.io", "pw1");
            dash.BeginInvoke(new Action(() => { Enter(boxes[1]); Enter(boxes[1]); }));
            yield return () => Shown<MfaCodeForm>() != null;
            var sw = Stopwatch.StartNew();
            yield return () => sw.ElapsedMilliseconds > 1000;
            dialogs = Application.OpenForms.OfType<MfaCodeForm>().Count();
            Field<TextBox>(Shown<MfaCodeForm>(), "_txtCode").Text = Totp();
            yield return () => FirebaseService.IsEmailSignedIn;
        }
        Assert.True(Drive(dash, User()));
        Assert.Equal(1, dialogs);
        FirebaseService.SignOut();
    }

    static string Totp()
    {
        byte[] counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(counter);
        byte[] h = new HMACSHA1(System.Text.Encoding.ASCII.GetBytes("12345678901234567890")).ComputeHash(counter);
        int o = h[19] & 15;
        return (((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1000000).ToString("D6");
    }
}

/// <summary>One stand-in per test run, built from stubs/firebase, on a free 127.0.0.1 port with a
/// temp data folder; CYBENO_EMULATOR_HOST points FirebaseService at it.</summary>
static class FirebaseStandIn
{
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "cybeno-fbstub-" + Guid.NewGuid().ToString("N"));
    static readonly Lazy<int> Port = new(Start);

    public static void Users(string json)
    {
        _ = Port.Value;
        File.WriteAllText(Path.Combine(Data, "users.json"), json);
    }

    static int Start()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "firebase"))) root = Path.GetDirectoryName(root);
        string bin = Path.Combine(Data, "bin");
        Run("dotnet", $"build \"{Path.Combine(root, "stubs", "firebase")}\" -o \"{bin}\" -v q").WaitForExit();
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Directory.CreateDirectory(Data);
        Run("dotnet", $"\"{Path.Combine(bin, "firebasestub.dll")}\" --port {port} --data \"{Data}\" --parent {Process.GetCurrentProcess().Id}");
        Environment.SetEnvironmentVariable("CYBENO_EMULATOR_HOST", "127.0.0.1:" + port);
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return port; }
            catch { Thread.Sleep(100); }
        }
        throw new Exception("firebase stand-in did not start");
    }

    static Process Run(string exe, string args) =>
        Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
}

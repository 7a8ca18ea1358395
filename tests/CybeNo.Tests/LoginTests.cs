using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

// Sign-in as AppLoginForm and FirebaseLoginForm run it, against the stand-in of stubs/firebase.
[Collection("firebase")]
public class LoginTests
{
    [Fact]
    public async Task PasswordSignInThenTheLicenceCheckRefuses()
    {
        FirebaseStandIn.Users("""[{"email":"t@x.io","password":"pw1"},{"email":"off@x.io","password":"pw1","disabled":true}]""");

        Assert.Equal("Wrong e-mail or password.", (await FirebaseService.SignInWithEmail("t@x.io", "nope")).err);
        Assert.Equal("USER_DISABLED", (await FirebaseService.SignInWithEmail("off@x.io", "pw1")).err);
        Assert.False(FirebaseService.IsSignedIn);

        Assert.True((await FirebaseService.SignInWithEmail("t@x.io", "pw1")).ok);
        Assert.True(FirebaseService.IsEmailSignedIn);
        Assert.Equal("t@x.io", FirebaseService.ConnectedEmail);
        var licence = await FirebaseService.ValidateLicense(LicenseForm.GetHardwareIdLegacy(), Environment.MachineName);
        Assert.False(licence.Valid);
        Assert.Equal("no_subscription", licence.Reason);
        FirebaseService.SignOut();
    }

    [Fact]
    public async Task TotpAndSingleUseBackupCodeFinishTheSecondStep()
    {
        // Base32 of the RFC 6238 test key "12345678901234567890".
        FirebaseStandIn.Users("""[{"email":"m@x.io","password":"pw1","totp_secret":"GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ","backup_codes":["AAAAAA-111111"]}]""");

        Assert.Equal("MFA_REQUIRED", (await FirebaseService.SignInWithEmail("m@x.io", "pw1")).err);
        var p = FirebaseService.LastMfaPending;
        var wrong = await FirebaseService.FinalizeMfaSignIn(p.PendingCredential, p.EnrollmentId, "000000", p.LocalId, p.Email);
        Assert.False(wrong.ok);
        Assert.NotEqual("EXPIRED", wrong.error);
        Assert.True((await FirebaseService.FinalizeMfaSignIn(p.PendingCredential, p.EnrollmentId, Totp(), p.LocalId, p.Email)).ok);
        Assert.True(FirebaseService.IsSignedIn);
        FirebaseService.SignOut();

        Assert.True((await FirebaseService.RedeemBackupCodeAtLogin("m@x.io", "AAAAAA-111111")).ok);
        Assert.Equal("m@x.io", FirebaseService.ConnectedEmail);
        Assert.Equal("INVALID_CODE", (await FirebaseService.RedeemBackupCodeAtLogin("m@x.io", "AAAAAA-111111")).error);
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

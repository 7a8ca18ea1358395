using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;

// A newer version in the stand-in's app_config/latest_version brings up the update notice
// of the main window; UPDATE NOW downloads the installer, checks its SHA-256, then its signature,
// which fails here (no wintrust.dll): the error is shown and logged and nothing is started.
[Collection("firebase")]
public class UpdateTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    [Fact]
    public void NewerVersionIsDownloadedCheckedAndNotStartedWhenTheSignatureFails()
    {
        FirebaseStandIn.Users("[]");
        byte[] installer = System.Text.Encoding.ASCII.GetBytes("MZ installer");
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
        l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        _ = Task.Run(() =>
        {
            try { for (;;) { var c = http.GetContext(); c.Response.OutputStream.Write(installer, 0, installer.Length); c.Response.Close(); } }
            catch { }
        });
        string hash = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "");
        string doc = Path.Combine(FirebaseStandIn.Data, "docs", "app_config", "latest_version.json");
        Directory.CreateDirectory(Path.GetDirectoryName(doc));
        File.WriteAllText(doc, $$"""{"fields":{"version":{"stringValue":"99.0"},"download_url":{"stringValue":"{{url}}setup.exe"},"mandatory":{"booleanValue":false},"installer_sha256":{"stringValue":"{{hash}}"} } }""");
        File.Delete((string)typeof(MainForm).GetField("UpdateDismissFile", Private).GetValue(null));

        // The error box is modal: a timer in its loop notes its caption and closes it.
        string shown = null;
        using var closer = new System.Windows.Forms.Timer { Interval = 200 };
        closer.Tick += (_, __) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToList()) { shown = box.Text; box.Close(); }
        };
        var context = SynchronizationContext.Current;
        try
        {
            // The download resumes on the window's thread, as in the program.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using var form = new MainForm(7);
            form.Show();
            T Get<T>(string name) => (T)typeof(MainForm).GetField(name, Private).GetValue(form);
            Pump(() => Get<Panel>("_updateBanner") != null);
            closer.Start();
            Get<Panel>("_updateBanner").Controls.OfType<Button>().First(b => b.Text == Loc.T("update.btn_now")).PerformClick();
            Pump(() => shown != null);

            Assert.Equal("CybeNo", shown);
            Assert.Contains("wintrust", Get<RichTextBox>("_rtbLog").Text);
            Assert.Equal("⚠ Update failed", Get<Label>("_lblSyncStatus").Text);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "CybeNo_Setup_99.0.exe")));
            Assert.False(form.IsDisposed);

            // A download that does not match the published hash stops before the signature check.
            shown = null;
            var wrong = (Task)typeof(MainForm).GetMethod("DownloadAndLaunchUpdate", Private).Invoke(form, new object[] { url + "setup.exe", new string('0', 64), "99.0" });
            Pump(() => wrong.IsCompleted);
            Assert.Contains("✗ SHA-256 mismatch", Get<RichTextBox>("_rtbLog").Text);

            // A mandatory version: its dialog, closed the system's way (as Alt+F4 does) rather
            // than by a button, exits the application.
            File.WriteAllText(doc, File.ReadAllText(doc).Replace("\"booleanValue\":false", "\"booleanValue\":true"));
            shown = null;
            var check = (Task)typeof(MainForm).GetMethod("CheckForUpdates", Private).Invoke(form, null);
            Pump(() => check.IsCompleted);
            Assert.Equal("", shown);
            Assert.True(form.IsDisposed);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
            File.Delete(doc);
        }
    }

    static void Pump(Func<bool> done)
    {
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); !done() && sw.ElapsedMilliseconds < 30000; Thread.Sleep(10))
            Application.DoEvents();
        Assert.True(done());
    }
}

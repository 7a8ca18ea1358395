using System.Diagnostics;

// A global hotkey reaches the main window as WM_HOTKEY; its id is a card's action, which goes to
// the focused terminal's command queue as the EA reads it.
public class MainFormTests
{
    internal sealed class Window : MainForm
    {
        internal void Hotkey(int id)
        {
            var m = Message.Create(Handle, 0x0312, (IntPtr)id, IntPtr.Zero);
            WndProc(ref m);
        }
    }

    static Button FindButton(Control root, string text) =>
        root.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
        ?? root.Controls.Cast<Control>().Select(c => FindButton(c, text)).FirstOrDefault(b => b != null);

    [Fact]
    public void HotkeyWritesItsCommandForTheFocusedTerminal()
    {
        // A portable terminal: a process named terminal64 with MQL5/Files beside it, focused on a
        // chart through the user32 stand-in's state folder.
        string root = Path.Combine(Path.GetTempPath(), "cybeno-hotkey-" + Guid.NewGuid().ToString("N"));
        string files = Path.Combine(root, "MQL5", "Files");
        Directory.CreateDirectory(files);
        string stubDir = Environment.GetEnvironmentVariable("MT5STUB_DIR");
        Environment.SetEnvironmentVariable("MT5STUB_DIR", root);
        File.Copy("/bin/sleep", Path.Combine(root, "terminal64"));
        var terminal = Process.Start(Path.Combine(root, "terminal64"), "120");
        try
        {
            File.WriteAllText(Path.Combine(root, "window_" + terminal.Id), "EURUSD,H1 - Demo - MetaTrader 5");
            File.WriteAllText(Path.Combine(root, "foreground"), terminal.Id.ToString());

            using var form = new Window();
            form.Show();
            Button arm = null;
            for (var sw = Stopwatch.StartNew(); arm == null && sw.ElapsedMilliseconds < 10000; Thread.Sleep(20))
            {
                Application.DoEvents();
                arm = FindButton(form, Loc.T("btn.arm"));
            }
            arm.PerformClick();

            form.Hotkey(1);

            string cmd = Directory.GetFiles(Path.Combine(files, "CybeNo", "in"), "cmd_*_BUY_*.txt").Single();
            Assert.StartsWith("BUY|", File.ReadAllText(cmd));
        }
        finally
        {
            terminal.Kill();
            Environment.SetEnvironmentVariable("MT5STUB_DIR", stubDir);
            Directory.Delete(root, true);
        }
    }
}

using System.Diagnostics;

// A global hotkey pressed on the display (grabbed by the user32 stand-in) reaches the main window
// as WM_HOTKEY; its id is a card's action, which goes to the focused terminal's command queue as
// the EA reads it.
public class MainFormTests
{
    static Button FindButton(Control root, string text) =>
        root.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
        ?? root.Controls.Cast<Control>().Select(c => FindButton(c, text)).FirstOrDefault(b => b != null);

    [Fact]
    public void HotkeyWritesItsCommandForTheFocusedTerminal()
    {
        using var start = new TradingTests();   // the languages loaded, no settings of an earlier test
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

            using var form = new MainForm(7);
            form.Show();
            Button arm = null;
            for (var sw = Stopwatch.StartNew(); arm == null && sw.ElapsedMilliseconds < 10000; Thread.Sleep(20))
            {
                Application.DoEvents();
                arm = FindButton(form, Loc.T("btn.arm"));
            }
            arm.PerformClick();

            TradingTests.Press("ctrl+alt+q");

            string queue = Path.Combine(files, "CybeNo", "in");
            Assert.True(TradingTests.Wait(() => Directory.Exists(queue) && Directory.GetFiles(queue, "cmd_*_BUY_*.txt").Any()));
            string cmd = Directory.GetFiles(queue, "cmd_*_BUY_*.txt").Single();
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

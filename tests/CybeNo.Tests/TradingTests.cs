using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json.Linq;

// The trading jobs from the program's start (MainForm as Program.Main opens it), against
// the MT5 stand-ins: stubs/mt5 (terminals with the EA and copier) and stubs/user32 (libuser32.so
// beside CybeNo.exe: the focused chart, the hotkey table).
public class TradingTests : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
    static readonly string StubDll = Path.Combine(Root, "stubs", "mt5", "bin", "Debug", "net10.0", "mt5stub.dll");
    internal static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    readonly List<(string login, Process proc)> _terminals = new();
    readonly List<Process> _bare = new();
    readonly List<Form> _forms = new();

    public TradingTests()
    {
        foreach (var d in new[] { "MetaQuotes", "mt5stub", "CybeNo" })
            if (Directory.Exists(Path.Combine(AppData, d))) Directory.Delete(Path.Combine(AppData, d), true);
        Loc.Init();
    }

    public void Dispose()
    {
        // The terminals first: they must not outlive a test whose windows failed.
        foreach (var (login, proc) in _terminals) { Mt5("stop", login); proc.WaitForExit(5000); }
        foreach (var p in _bare) p.Kill();
        foreach (var f in _forms)
        {
            // A disposed form's timers would go on ticking into the next test.
            Get<System.Windows.Forms.Timer>(f, "_symTimer")?.Stop();
            Get<System.Windows.Forms.Timer>(f, "_firebaseTimer")?.Stop();
            f.Dispose();
        }
    }

    static Process Run(params string[] args) => Process.Start(new ProcessStartInfo("dotnet",
        string.Join(" ", new[] { StubDll }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false });
    internal static void Mt5(params string[] args) => Run(args).WaitForExit();

    internal string Start(string login, string broker, params string[] opts)
    {
        _terminals.Add((login, Run(new[] { "start", login, broker }.Concat(opts).ToArray())));
        string files = Path.Combine(AppData, "mt5stub", login, "files");
        Assert.True(Wait(() => File.Exists(files) && File.Exists(Path.Combine(File.ReadAllText(files), "CybeNo", "hkb_daily_stats.json"))));
        return File.ReadAllText(files);
    }

    // A terminal with no EA attached, so that its command files stay in its queue: a process named
    // terminal64 in a portable install, focused on the chart (title "SYMBOL,TF") through the
    // user32 stand-in's state. Returns its MQL5/Files folder.
    internal string StartWithoutEa(string chart)
    {
        string install = Path.Combine(AppData, "mt5stub", "bare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(install, "MQL5", "Files"));
        File.Copy("/bin/sleep", Path.Combine(install, "terminal64"));
        var p = Process.Start(Path.Combine(install, "terminal64"), "300");
        _bare.Add(p);
        File.WriteAllText(Path.Combine(AppData, "mt5stub", "window_" + p.Id), chart + " - Demo - MetaTrader 5");
        File.WriteAllText(Path.Combine(AppData, "mt5stub", "foreground"), p.Id.ToString());
        return Path.Combine(install, "MQL5", "Files");
    }

    // The lines of the command files waiting in a terminal's queue, oldest first.
    internal static string[] Queue(string files) =>
        Directory.Exists(Path.Combine(files, "CybeNo", "in"))
            ? Directory.GetFiles(Path.Combine(files, "CybeNo", "in"), "cmd_*.txt").OrderBy(f => f).Select(File.ReadAllText).ToArray()
            : new string[0];

    // Runs the form's message loop until the condition holds (10 s at most).
    internal static bool Wait(Func<bool> cond)
    {
        var sw = Stopwatch.StartNew();
        while (!cond() && sw.ElapsedMilliseconds < 10000) { Application.DoEvents(); Thread.Sleep(50); }
        return cond();
    }

    // The main window as Program.Main runs it: its body is built once it is shown.
    internal MainForm Open()
    {
        var f = new MainForm(7);
        _forms.Add(f);
        f.Show();
        Assert.True(Wait(() => Get<RichTextBox>(f, "_rtbLog") != null));
        return f;
    }

    internal static object Call(object o, string name, params object[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(o, args);
    internal static T Get<T>(object o, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).GetValue(o);
    internal static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    internal static string Log(MainForm f) => Get<RichTextBox>(f, "_rtbLog").Text;

    // A left click on the card of hotkey id.
    internal static void ClickCard(MainForm f, int id)
    {
        var entry = ((System.Collections.IDictionary)Get<object>(f, "_hotkeyCards"))[id];
        var card = (Control)entry.GetType().GetField("Item1").GetValue(entry);
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(card, new object[] { EventArgs.Empty });
    }
    // Keys pressed on the test's display, as xdotool names them (ctrl+alt+q).
    internal static void Press(string keys) => Process.Start("xdotool", "key " + keys).WaitForExit();

    [Fact]
    public void TerminalsAreDetectedWithTheFocusedChart()
    {
        Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1");
        var f = Open();
        Call(f, "PollMt5Symbol");
        Assert.Contains("Alpha Markets", Get<Label>(f, "_lblBrokerStatus").Text);
        Assert.Equal(("EURUSD", "H1"), (Get<string>(f, "_mt5Symbol"), Get<string>(f, "_tfLabel")));

        // A terminal started later is found once its chart has the focus.
        Start("6002", "Beta FX");
        Mt5("chart", "6002", "XAUUSD", "M15");
        Call(f, "PollMt5Symbol");
        Assert.Equal("Beta FX", Get<string>(f, "_focusedBrokerName"));
        Assert.Equal(("XAUUSD", "M15"), (Get<string>(f, "_mt5Symbol"), Get<string>(f, "_tfLabel")));
        Assert.Contains("Alpha Markets, Beta FX", Get<Label>(f, "_lblBrokerStatus").Text);
        var strip = Get<FlowLayoutPanel>(f, "_terminalsFlow").Controls.Cast<Control>().Select(c => c.Text).ToList();
        Assert.Contains(strip, t => t.Contains("Alpha Markets"));
        Assert.Contains(strip, t => t.Contains("Beta FX"));
    }

    [Fact]
    public void HotkeyWritesItsCommandForTheFocusedTerminal()
    {
        string files = StartWithoutEa("EURUSD,H1");
        var f = Open();
        Call(f, "PollMt5Symbol");
        Call(f, "ToggleArmed");
        Press("ctrl+alt+q");
        Assert.True(Wait(() => Queue(files).Length == 1));
        Assert.Equal("BUY|EURUSD|0.01|0|0", Queue(files).Single().Trim());

        // SELL pressed just after: the terminal answers both in turn, through its one result
        // file (the first answer 80 ms after SELL), and each command is logged with its own answer.
        ClickCard(f, 2);
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 80; Thread.Sleep(5)) Application.DoEvents();
        string result = Path.Combine(files, "hotkey_result.txt");
        File.WriteAllText(result, "REJECTED|BUY|EURUSD|0|0|market closed");
        Assert.True(Wait(() => !File.Exists(result)));
        File.WriteAllText(result, "FILLED|SELL|EURUSD|0.01");
        Assert.True(Wait(() => Log(f).Contains("FILLED")));
        Assert.Contains("BUY", Log(f).Split('\n').Single(l => l.Contains("REJECTED - market closed")));
        Assert.Contains("SELL", Log(f).Split('\n').Single(l => l.Contains("✓ FILLED")));
    }

    [Fact]
    public void ArmedCardCommandIsAnsweredByTheEa()
    {
        string files = Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1");
        Mt5("price", "5001", "EURUSD", "1.08500", "1.08510");
        Directory.CreateDirectory(Path.Combine(AppData, "CybeNo"));
        File.WriteAllText(Path.Combine(AppData, "CybeNo", "risk_settings.json"), "{\"blocked_symbols_csv\":\"XAUUSD\"}");
        var f = Open();
        Call(f, "PollMt5Symbol");
        // The cards' default hotkeys are in the (stand-in) system table.
        Assert.Equal(6, File.ReadAllLines(Path.Combine(AppData, "mt5stub", "hotkeys")).Length);

        Press("ctrl+alt+s");
        Assert.True(Wait(() => Log(f).Contains("BLOCKED — disarmed")));
        Call(f, "ToggleArmed");
        Get<NumericUpDown>(f, "_nudLot").Value = 0.2m;
        ClickCard(f, 1);
        Assert.True(Wait(() => Log(f).Contains("✓ FILLED")));
        var trade = JArray.Parse(File.ReadAllText(Path.Combine(files, "CybeNo", "hkb_trades.json"))).Single();
        Assert.Equal(("EURUSD", "BUY", 0.2), ((string)trade["symbol"], (string)trade["type"], (double)trade["volume"]));

        Mt5("chart", "5001", "XAUUSD", "H1");
        Call(f, "PollMt5Symbol");
        Press("ctrl+alt+q");
        Assert.True(Wait(() => Log(f).Contains("XAUUSD is on your restricted list")));
    }

    [Fact]
    public void CopierIsSwitchedOffAtTheStart()
    {
        var s = new CopierSettings { Enabled = true };
        s.Accounts["5001"] = new CopierTerminalSettings { Role = "MASTER" };
        s.Accounts["6002"] = new CopierTerminalSettings { Role = "FOLLOWER" };
        CopierConfig.Save(s);
        Open();
        Assert.False(CopierConfig.Load().Enabled);
        Assert.Contains("enabled=0", File.ReadAllText(Path.Combine(CopierConfig.CommonCopierDir, "control.txt")));
        Assert.Contains("role=FOLLOWER\nmaster=5001\n", File.ReadAllText(Path.Combine(CopierConfig.CommonCopierDir, "config_6002.txt")));
    }
}

using System.Reflection;
using Newtonsoft.Json.Linq;
using static TradingTests;

// The settings jobs from the program's start (TradingTests' stand-ins and helpers):
// per-symbol lot/SL/TP and AUTO SL/TP, hotkey rebinding, auto size / click SL, symbol mapping.
public class SettingsTests : IDisposable
{
    readonly TradingTests _t = new();
    readonly System.Globalization.CultureInfo _culture = System.Globalization.CultureInfo.CurrentCulture;
    public void Dispose()
    {
        System.Globalization.CultureInfo.CurrentCulture = _culture;
        _t.Dispose();
    }

    static string AppFile(string name) => Path.Combine(TradingTests.AppData, "CybeNo", name);
    static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
    static Button Btn(Control f, string key) => f.Controls.Cast<Control>()
        .SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).OfType<Button>().First(b => b.Text == Loc.T(key));

    // Acts on a modal dialog once it shows (its ShowDialog runs the message loop meanwhile).
    static void OnDialog<TForm>(Action<TForm> act) where TForm : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, __) =>
        {
            var d = Application.OpenForms.OfType<TForm>().FirstOrDefault(x => x.Visible);
            if (d == null) return;
            timer.Dispose();
            act(d);
        };
        timer.Start();
    }

    [Fact]
    public void LotSlTpFollowTheChartAndTerminalAndAreSaved()
    {
        string files1 = _t.Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1");
        string files2 = _t.Start("6002", "Beta FX");
        // The program keeps a terminal's login for 3 s, and earlier tests' windows may have read
        // it before the EA wrote it.
        Assert.True(TradingTests.Wait(() => (long)TradingTests.Call(null, "GetTerminalLogin", files1) == 5001));
        var f = _t.Open();
        var (lot, sl) = (TradingTests.Get<NumericUpDown>(f, "_nudLot"), TradingTests.Get<NumericUpDown>(f, "_nudSL"));
        void Chart(string login, string sym)
        {
            TradingTests.Mt5("chart", login, sym, "H1");
            TradingTests.Call(f, "PollMt5Symbol");
        }
        TradingTests.Call(f, "PollMt5Symbol");
        lot.Value = 0.3m;
        sl.Value = 20;
        var saved = JObject.Parse(File.ReadAllText(AppFile("symbol_settings.json"))).Properties().Single(p => p.Name.EndsWith(":5001|EURUSD"));
        Assert.Equal((0.3m, 20), ((decimal)saved.Value["lots"], (int)saved.Value["sl"]));

        Chart("5001", "XAUUSD");
        Assert.Equal((0.01m, 0m), (lot.Value, sl.Value));
        Chart("6002", "EURUSD");
        Assert.Equal((0.01m, 0m), (lot.Value, sl.Value));
        Chart("5001", "EURUSD");
        Assert.Equal((0.3m, 20m), (lot.Value, sl.Value));

        TradingTests.Get<Button>(f, "_btnAutoSltp").PerformClick();
        JObject EaMap(string files) => JObject.Parse(File.ReadAllText(Path.Combine(files, "CybeNo", "hkb_auto_sltp.json")));
        Assert.Equal((true, 20), ((bool)EaMap(files1)["enabled"], (int)EaMap(files1)["EURUSD_sl"]));
        Assert.True((bool)EaMap(files2)["enabled"]);
        Assert.Null(EaMap(files2)["EURUSD_sl"]);
    }

    [Fact]
    public void CardHotkeyRebindIsSavedAndFires()
    {
        _t.Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1");
        var f = _t.Open();
        TradingTests.Call(f, "PollMt5Symbol");
        bool modifiersOnly = true;
        OnDialog<HotkeyDialog>(d =>
        {
            void Key(string on, Keys k) =>
                typeof(Control).GetMethod(on, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(d, new object[] { new KeyEventArgs(k) });
            // Three modifiers without a final key can't be saved.
            foreach (var k in new[] { Keys.ControlKey, Keys.Menu, Keys.ShiftKey }) Key("OnKeyDown", k);
            modifiersOnly = Btn(d, "hotkeydlg.btn_save").Enabled;
            Key("OnKeyUp", Keys.Menu);
            Key("OnKeyDown", Keys.K);
            Btn(d, "hotkeydlg.btn_save").PerformClick();
        });
        var entry = ((System.Collections.IDictionary)TradingTests.Get<object>(f, "_hotkeyCards"))[1];
        var card = (Control)entry.GetType().GetField("Item1").GetValue(entry);
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(card, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0) });
        Assert.False(modifiersOnly);
        Assert.Equal("Ctrl+Shift+K", (string)JObject.Parse(File.ReadAllText(AppFile("hotkeys.json")))["BUY"]);

        // Disarmed, a bound key logs its action as blocked. Presses arrive in order, so once
        // SELL's line is there, the old BUY keys would have logged theirs.
        string[] Blocked(string action) => TradingTests.Log(f).Split('\n').Where(l => l.Contains(action) && l.Contains("BLOCKED — disarmed")).ToArray();
        TradingTests.Press("ctrl+alt+q");
        TradingTests.Press("ctrl+alt+s");
        Assert.True(TradingTests.Wait(() => Blocked("SELL").Any()));
        Assert.Empty(Blocked("BUY"));
        TradingTests.Press("ctrl+shift+k");
        Assert.True(TradingTests.Wait(() => Blocked("BUY").Any()));
    }

    [Fact]
    public void AutoSizeSendsAutoOrdersAndClickSlMode()
    {
        // A culture that writes decimals with a comma: the files keep the EA's '.'.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
        string files = _t.StartWithoutEa("EURUSD,H1");
        var f = _t.Open();
        TradingTests.Call(f, "PollMt5Symbol");
        void Save(params string[] toggles)
        {
            TradingTests.Get<Button>(f, "_btnAutoSize").PerformClick();
            var form = Application.OpenForms.OfType<AutoSizeForm>().Single();
            // The fields end above the footer, whose buttons would hide the last rows.
            Assert.True(Field<Panel>(form, "_scrollPanel").Bottom <= Btn(form, "autosize.btn_save").Parent.Top);
            foreach (var t in toggles) Click(Field<Control>(form, t));
            Btn(form, "autosize.btn_save").PerformClick();
            form.Close();
        }
        string ClickMode() => File.ReadAllText(Path.Combine(files, "CybeNo", "hkb_click_mode.json"));

        // The 15-minute stop keeps its place when a TP multiple is picked.
        Save("_chkEnabled", "_rb15M", "_chkTpR", "_rbR3");
        Assert.True((bool)JObject.Parse(File.ReadAllText(AutoSizeForm.SettingsFile))["enabled"]);
        TradingTests.Call(f, "ToggleArmed");
        TradingTests.ClickCard(f, 1);
        // The EA sizes it from the settings: 1% risk, the stop beyond the last M15 candle, 5 lots at most, TP at 3R.
        Assert.Equal("AUTO_BUY|EURUSD|1.0|0|15|1|0|5.00|3.0", TradingTests.Queue(files).Single().Trim());

        Save("_chkEnabled", "_chkClickSL");
        Assert.Equal((true, 3.0), ((bool)JObject.Parse(ClickMode())["click_mode"], (double)JObject.Parse(ClickMode())["tp_r"]));
        Assert.Contains("Click-SL mode ON", TradingTests.Log(f));
        Assert.Equal("CLICK_MODE_ON||1.0|5.00|0|3.0", TradingTests.Queue(files).Last().Trim());
        // The next start loads the mode.
        Assert.Contains("CLICK SL", TradingTests.Get<Button>(_t.Open(), "_btnAutoSize").Text);

        Save("_chkClickSL");
        Assert.Contains("\"click_mode\":false", ClickMode());
        // Auto size off: the card sends the lot as it stands.
        TradingTests.ClickCard(f, 1);
        Assert.Equal("BUY|EURUSD|0.01|0|0", TradingTests.Queue(files).Last().Trim());
    }

    [Fact]
    public void SymbolMappingsReachEveryTerminalAndNameTheChart()
    {
        string files1 = _t.Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1");
        string files2 = _t.Start("6002", "Beta FX");
        var f = _t.Open();
        OnDialog<SymbolMappingForm>(d =>
        {
            Btn(d, "symmap.btn_add").PerformClick();
            var grid = Field<DataGridView>(d, "_grid");
            grid.EndEdit();
            (grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[1].Value) = ("gold", "xauusd");
            Btn(d, "symmap.btn_save").PerformClick();
        });
        TradingTests.Get<Button>(f, "_btnSymMap").PerformClick();

        Assert.Equal("XAUUSD", (string)JObject.Parse(File.ReadAllText(AppFile("symbol_mappings.json")))["GOLD"]);
        // A terminal that the (5 s) process scan has not listed yet gets the map at a later poll.
        foreach (var map in new[] { files1, files2 }.Select(d => Path.Combine(d, "CybeNo", "hkb_symbol_map.txt")))
        {
            Assert.True(TradingTests.Wait(() => File.Exists(map)));
            Assert.Equal("GOLD=XAUUSD\n", File.ReadAllText(map));
        }
        TradingTests.Mt5("chart", "5001", "GOLD.pro", "H1");
        TradingTests.Call(f, "PollMt5Symbol");
        Assert.Equal("XAUUSD", TradingTests.Get<string>(f, "_currentSymbol"));
    }
}

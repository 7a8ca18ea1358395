using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json.Linq;
using static TradingTests;

// The risk manager, the risk monitoring of the sync pass (signed in to the Firebase
// stand-in) and the copier window, from MainForm as Program.Main opens it, against the MT5 stand-ins.
[Collection("firebase")]
public class RiskCopierTests : IDisposable
{
    readonly TradingTests _t = new();
    // No test may hang on a dialog nobody answers: one still open 5 s later is closed and fails the test.
    readonly System.Windows.Forms.Timer _guard = new() { Interval = 5000 };
    Form _open;
    string _unanswered;
    readonly System.Globalization.CultureInfo _culture = System.Globalization.CultureInfo.CurrentCulture;
    public RiskCopierTests()
    {
        // The terminals of the test before are still in MainForm's static cache for 5 s.
        typeof(MainForm).GetField("_terminalCacheTime", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, DateTime.MinValue);
        _guard.Tick += (_, _) =>
        {
            var d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
            if (d != null && d == _open) { _unanswered ??= d.Text; d.Close(); }
            _open = d;
        };
        _guard.Start();
    }
    public void Dispose()
    {
        System.Globalization.CultureInfo.CurrentCulture = _culture;
        _guard.Dispose();
        _t.Dispose();
        FirebaseService.SignOut();
        Assert.Null(_unanswered);
    }

    static string Read(params string[] path) => File.ReadAllText(Path.Combine(path));
    static bool Alive(string login) =>
        Process.GetProcesses().Any(p => p.Id.ToString() == Read(AppData, "mt5stub", login, "pid").Trim());

    // Answers the next modal dialog (the user typing and clicking in it).
    internal static System.Windows.Forms.Timer Answer(Func<Form, bool> act)
    {
        var t = new System.Windows.Forms.Timer { Interval = 300 };
        t.Tick += (_, _) =>
        {
            var d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
            if (d != null && act(d)) t.Stop();
        };
        t.Start();
        return t;
    }
    static bool Type(Form d, string text)
    {
        d.Controls.OfType<TextBox>().Single().Text = text;
        ((Button)d.AcceptButton).PerformClick();
        return true;
    }

    // Signed in off the UI thread: an await in the test would move it (and its windows) to another thread.
    static void SignIn()
    {
        FirebaseStandIn.Users("""[{"email":"r@x.io","password":"pw1"}]""");
        SyncTests.SignIn("r@x.io");
    }
    internal static void Sync(MainForm f)
    {
        var pass = (Task)Call(f, "SyncToFirebase");
        Assert.True(Wait(() => pass.IsCompleted) || Wait(() => pass.IsCompleted));
    }

    [Fact]
    public void RiskManagerSavesToEveryTerminalAndLocksUntilTheBrokerDatePasses()
    {
        string bridge = Path.Combine(_t.Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1"), "CybeNo");
        Mt5("price", "5001", "EURUSD", "1.08500", "1.08510");
        var f = _t.Open();
        Call(f, "PollMt5Symbol");
        Call(f, "OpenRiskManager");
        var rm = Get<RiskManagerForm>(f, "_riskManagerForm");
        Assert.True(Wait(() => Field<System.Windows.Forms.Timer>(rm, "_refreshTimer") != null));
        Field<TextBox>(rm, "_txtLoss").Text = "50";
        Field<CheckBox>(rm, "_chkLoss").Checked = true;
        // Added with the panel scrolled down: the sections below move down by the new row.
        var panel = Field<Panel>(rm, "_scrollPanel");
        panel.AutoScrollPosition = new System.Drawing.Point(0, 200);
        Assert.NotEqual(0, panel.AutoScrollPosition.Y);
        Field<TextBox>(rm, "_txtBlockedAdd").Text = "nas100.cash";
        Field<Button>(rm, "_btnBlockedAdd").PerformClick();
        Assert.Equal(Field<Panel>(rm, "_pnlBlockedList").Bottom, Field<Panel>(rm, "_divBlockedEnd").Top);
        Field<Button>(rm, "_btnSave").PerformClick();
        var saved = JObject.Parse(Read(RiskManagerForm.SettingsFile));
        Assert.Equal((50.0, true, "NAS100"), ((double)saved["daily_loss_limit"], (bool)saved["daily_loss_enabled"], (string)saved["blocked_symbols_csv"]));
        Assert.Equal(Read(RiskManagerForm.SettingsFile), Read(bridge, "hkb_risk_settings.json"));

        // Progress from the EA's daily stats.
        Call(f, "ToggleArmed");
        ClickCard(f, 1);
        Assert.True(Wait(() => Log(f).Contains("✓ FILLED")));
        Call(f, "CheckRiskLimits", bridge);
        Assert.Equal("1", Field<Label>(rm, "_lblTradesVal").Text);

        // A symbol added and the window closed: the prompt's Yes saves it.
        Field<TextBox>(rm, "_txtBlockedAdd").Text = "XAUUSD";
        Field<Button>(rm, "_btnBlockedAdd").PerformClick();
        using (Answer(d =>
        {
            d.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == "Yes").PerformClick();
            return true;
        }))
            rm.Close();
        Assert.Equal("NAS100,XAUUSD", (string)JObject.Parse(Read(RiskManagerForm.SettingsFile))["blocked_symbols_csv"]);

        // Lock for 7 days: pick the days, then type CONFIRM. The edit not yet saved is what is locked.
        Call(f, "OpenRiskManager");
        rm = Get<RiskManagerForm>(f, "_riskManagerForm");
        Field<TextBox>(rm, "_txtLoss").Text = "60";
        string today = (string)JObject.Parse(Read(bridge, "hkb_daily_stats.json"))["date"];
        using var a1 = Answer(d =>
        {
            if (d.Controls.OfType<NumericUpDown>().FirstOrDefault() is not { } days) return Type(d, "CONFIRM");
            days.Value = 7;
            ((Button)d.AcceptButton).PerformClick();
            return false;
        });
        Field<Button>(rm, "_btnLock").PerformClick();
        Assert.True(rm.IsDisposed);
        Assert.Equal(DateTime.Parse(today).AddDays(7).ToString("yyyy-MM-dd"), (string)JObject.Parse(Read(AppData, "CybeNo", "risk_lock.json"))["locked_until"]);
        Assert.Equal(60.0, (double)JObject.Parse(Read(RiskManagerForm.SettingsFile))["daily_loss_limit"]);
        Call(f, "OpenRiskManager");
        Assert.Null(Get<RiskManagerForm>(f, "_riskManagerForm"));

        // Once the broker date reaches the lock's end, the window opens again.
        File.WriteAllText(Path.Combine(AppData, "CybeNo", "risk_lock.json"), $$"""{"locked":true,"locked_until":"{{today}}","duration_days":7}""");
        Call(f, "ClearExpiredRiskLock");
        Call(f, "OpenRiskManager");
        Assert.NotNull(Get<RiskManagerForm>(f, "_riskManagerForm"));
    }

    // Terminal 5001 quoting EURUSD, signed in, these risk settings passed to its EA, and armed.
    (string bridge, MainForm f) ArmedWith(string riskSettings)
    {
        string bridge = Path.Combine(_t.Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1"), "CybeNo");
        Mt5("price", "5001", "EURUSD", "1.08500", "1.08510");
        Directory.CreateDirectory(Path.Combine(AppData, "CybeNo"));
        SignIn();
        File.WriteAllText(RiskManagerForm.SettingsFile, riskSettings);
        var f = _t.Open();
        Call(f, "PollMt5Symbol");
        Call(f, "WriteRiskSettingsToEa");
        Call(f, "ToggleArmed");
        return (bridge, f);
    }

    [Fact]
    public void HaltClosesMt5KeepsItClosedAndSurvivesARestart()
    {
        var (bridge, f) = ArmedWith("""{"daily_loss_enabled":true,"daily_loss_limit":50,"close_positions_on_limit":true,"show_alert_on_limit":false,"kill_mt5_on_limit":true,"kill_mt5_delay_seconds":5}""");
        Get<NumericUpDown>(f, "_nudLot").Value = 1m;
        ClickCard(f, 1);
        Assert.True(Wait(() => Log(f).Contains("✓ FILLED")));
        Mt5("price", "5001", "EURUSD", "1.08440", "1.08450");
        Assert.True(Wait(() => File.Exists(Path.Combine(bridge, "hkb_risk_halt_ea.json"))));

        Sync(f);
        Assert.True(Get<bool>(f, "_riskHalted"));
        Assert.Contains("5001:true", Read(bridge, "hkb_risk_halt.txt"));
        Assert.True(Wait(() => !Alive("5001")));
        Assert.Contains("✓ MT5 killed: Alpha Markets", Log(f));

        // A restart of the program keeps the halt and the lock, under a day-first culture too; a
        // reopened terminal is closed again.
        f.Dispose();
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
        var g = _t.Open();
        Assert.True(Get<bool>(g, "_riskHalted"));
        Assert.True(Get<bool>(g, "_mt5Locked"));
        _t.Start("5001", "Alpha Markets");
        Assert.True(Wait(() => !Alive("5001")));
    }

    [Fact]
    public void ResetHaltHoldsUntilALimitIsHitAgain()
    {
        var (bridge, f) = ArmedWith("""{"max_trades_enabled":true,"max_trades_per_day":1}""");
        ClickCard(f, 1);
        Assert.True(Wait(() => Log(f).Contains("✓ FILLED")));
        ClickCard(f, 1);
        Assert.True(Wait(() => Log(f).Contains("max trades per day reached")));
        Sync(f);
        Assert.True(Get<bool>(f, "_riskHalted"));
        // Each halt shows its alert.
        void Alert()
        {
            var a = Get<Form>(f, "_riskNotificationPopup");
            Assert.True(a is { IsDisposed: false, Visible: true });
            a.Close();
        }
        Alert();

        // RESET HALT in the risk window, confirmed, while another program is still writing the
        // halt file: the EA is told, the file is left as it is, and the next passes stay reset.
        string haltFile = Path.Combine(AppData, "CybeNo", "risk_halt.json");
        string halfWritten = Read(haltFile).Substring(0, 20);
        File.WriteAllText(haltFile, halfWritten);
        Call(f, "OpenRiskManager");
        using var yes = Answer(d =>
        {
            d.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == "Yes").PerformClick();
            return true;
        });
        Field<Button>(Get<RiskManagerForm>(f, "_riskManagerForm"), "_btnReset").PerformClick();
        Assert.Contains("5001:false", Read(bridge, "hkb_risk_halt.txt"));
        Assert.Equal(halfWritten, Read(haltFile));
        Assert.True(Wait(() => Read(bridge, "hkb_risk_halt_ea.json").Contains("\"halted\":false")));
        Sync(f);
        Sync(f);
        Assert.False(Get<bool>(f, "_riskHalted"));
        Assert.Equal(Loc.T("armed.disarmed"), Get<Label>(f, "_lblArmed").Text);

        // The limit still holds for the next trade.
        Call(f, "ToggleArmed");
        ClickCard(f, 1);
        Assert.True(Wait(() => Read(bridge, "hkb_risk_halt_ea.json").Contains("\"halted\":true")));
        Sync(f);
        Assert.True(Get<bool>(f, "_riskHalted"));
        Alert();

        // Stamped the day before, the halt clears itself at the next pass; the EA's own halt of
        // today halts again, with its alert.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        File.WriteAllText(haltFile, Read(haltFile).Replace(today, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
        Sync(f);
        Assert.True(Get<bool>(f, "_riskHalted"));
        Assert.Contains(today, Read(haltFile));
        Alert();
    }

    [Fact]
    public void StepAwaySendsTheHaltAndClosesMt5()
    {
        string bridge = Path.Combine(_t.Start("6002", "Beta FX", "--chart", "EURUSD", "H1"), "CybeNo");
        Directory.CreateDirectory(Path.Combine(AppData, "CybeNo"));
        File.WriteAllText(RiskManagerForm.SettingsFile, "{}");
        SignIn();
        var f = _t.Open();
        Call(f, "PollMt5Symbol");
        using var a1 = Answer(d => Type(d, "lock"));
        Call(f, "StepAwayClicked");
        Assert.True(Wait(() => File.Exists(Path.Combine(bridge, "hkb_risk_halt_ea.json"))));
        Sync(f);
        Assert.Contains("Step away", Get<string>(f, "_riskHaltReason"));
        Assert.True(Wait(() => !Alive("6002")) || Wait(() => !Alive("6002")));
    }

    [Fact]
    public void CopierWindowSetsRolesShowsStatusAndPreflightAndSwitches()
    {
        _t.Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1");
        _t.Start("6002", "Beta FX");
        Mt5("price", "5001", "EURUSD", "1.08500", "1.08510");
        Mt5("price", "5001", "GBPUSD", "1.27100", "1.27115");
        Mt5("price", "6002", "EURUSD", "1.08300", "1.08315");
        Mt5("price", "6002", "GBPUSD.r", "1.27098", "1.27112");
        var f = _t.Open();
        using var c = new CopierForm((List<(string, string)>)Call(f, "GetCopierAccounts"));
        c.Show();
        var combos = c.Controls.OfType<ComboBox>().ToList();
        var nums = c.Controls.OfType<NumericUpDown>().ToList();
        combos[0].SelectedIndex = 1;   // Alpha Markets #5001: MASTER
        combos[3].SelectedIndex = 2;   // Beta FX #6002: FOLLOWER, fixed 0.5 lot
        combos[4].SelectedIndex = 1;
        nums[3].Value = 0.5m;
        nums[4].Value = 1000;          // its market is 195 points off the master's
        var acc = CopierConfig.Load().Accounts["6002"];
        Assert.Equal(("FOLLOWER", "FIXED", 0.5m), (acc.Role, acc.LotMode, acc.LotValue));
        Assert.Contains("role=FOLLOWER\nmaster=5001\nlot_mode=FIXED\nlot_value=0.5\n", Read(CopierConfig.CommonCopierDir, "config_6002.txt"));
        var status = Field<Label>(c, "_lblStatus");
        Assert.True(Wait(() => status.Text.Contains("ms ago") && CopierConfig.PreflightReady(CopierConfig.LoadPreflight(6002), 5001)));

        // ON: the preflight grid from the follower's rows; GBPUSD is mapped by hand, then confirmed.
        using var a1 = Answer(d =>
        {
            var grid = d.Controls.OfType<DataGridView>().Single();
            var row = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["msym"].Value == "GBPUSD");
            if (row == null) return false;
            row.Cells["fsym"].Value = "GBPUSDm";
            typeof(PreflightForm).GetMethod("OnCellEndEdit", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(d, new object[] { grid, new DataGridViewCellEventArgs(row.Cells["fsym"].ColumnIndex, row.Index) });
            d.Controls.OfType<Button>().Single(b => b.Text == Loc.T("copier.pf_confirm")).PerformClick();
            return true;
        });
        Field<Button>(c, "_btnOnOff").PerformClick();
        Assert.Contains("map=GBPUSD>GBPUSDm\n", Read(CopierConfig.CommonCopierDir, "config_6002.txt"));
        Assert.Contains("enabled=1", Read(CopierConfig.CommonCopierDir, "control.txt"));

        // A copied trade whose stop the follower's market has already passed: latency and pending lines.
        Call(f, "PollMt5Symbol");
        Call(f, "ToggleArmed");
        Get<NumericUpDown>(f, "_nudSL").Value = 100;
        ClickCard(f, 1);
        Assert.True(Wait(() => status.Text.Contains("FILLED") && status.Text.Contains("waiting since")));

        Field<Button>(c, "_btnOnOff").PerformClick();
        Assert.Contains("enabled=0", Read(CopierConfig.CommonCopierDir, "control.txt"));
        // KILL goes out even while the roles don't validate (two MASTERs); the configs stay as last valid.
        combos[3].SelectedIndex = 1;
        using var a2 = Answer(d =>
        {
            d.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == "Yes").PerformClick();
            return true;
        });
        c.Controls.OfType<Button>().Single(b => b.Text == Loc.T("copier.kill")).PerformClick();
        Assert.Contains("kill_seq=1", Read(CopierConfig.CommonCopierDir, "control.txt"));
        Assert.Equal(1, CopierConfig.Load().KillSeq);
        Assert.Contains("role=FOLLOWER\n", Read(CopierConfig.CommonCopierDir, "config_6002.txt"));
    }
}

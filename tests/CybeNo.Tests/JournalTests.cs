using System.Reflection;
using static TradingTests;

// The journal as the dashboard opens it, against the Firebase stand-in: what SaveJournal stores is
// what LoadJournal reads back into the controls, the streak counts on from the earlier days, and
// the main window's ARM waits for today's pre-session when the risk manager asks for it.
[Collection("firebase")]
public class JournalTests
{
    const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance;
    readonly string _account = "J" + Guid.NewGuid().ToString("N").Substring(0, 8);

    static void SignIn()
    {
        FirebaseStandIn.Users("""[{"email":"j@x.io","password":"pw1"}]""");
        SyncTests.SignIn("j@x.io");
    }


    // Run off the test thread, whose WinForms context has no message loop to continue the awaits on.
    static void Run(JournalForm f, string method) =>
        Task.Run(() => (Task)typeof(JournalForm).GetMethod(method, Priv).Invoke(f, null)).Wait();

    [Fact]
    public void SavedDayLoadsBackIntoTheControls()
    {
        SignIn();
        var a = new JournalForm("2025-03-12", _account, null);
        // The panels end above the footer with its save button.
        Assert.True(Field<Panel>(a, "_pnlBefore").Parent.Bottom <= Field<Button>(a, "_btnSave").Parent.Top);
        string[] numbers = { "_txt1R", "_txtMaxRisk", "_txtSoftStop", "_txtHardStop", "_txtMaxAttempts", "_txtEmotion",
                             "_txtNetR", "_txtValidX", "_txtValidY" };
        string[] values  = { "100", "250", "300", "500", "3", "7", "2.5", "1", "2" };
        for (int i = 0; i < numbers.Length; i++) Field<TextBox>(a, numbers[i]).Text = values[i];
        foreach (var c in Field<CheckBox[]>(a, "_preChecks")) c.Checked = true;
        Field<TextBox>(a, "_txtSignature").Text = "J. Trader";
        Field<DataGridView>(a, "_grid").Rows.Add("1", "09:30", "BOS", "15M", "2.5", "3", "Y", "Y", "clean");
        Field<DataGridView>(a, "_grid").Rows.Add("3", "10:05", "FVG", "5M", "-1", "6", "N", "N", "");
        Field<CheckBox[]>(a, "_violations")[2].Checked = true;
        typeof(JournalForm).GetMethod("SelectGrade", Priv).Invoke(a, new object[] { "B", 1 });
        Field<TextBox>(a, "_txtChangeTomorrow").Text = "Wait for the open";
        Run(a, "SaveJournal");
        Assert.StartsWith("✓", Field<Label>(a, "_lblStatus").Text);

        var b = new JournalForm("2025-03-12", _account, null);
        // Not shown: LoadJournal runs as the Shown handler runs it.
        typeof(JournalForm).GetField("_loading", Priv).SetValue(b, true);
        Run(b, "LoadJournal");
        for (int i = 0; i < numbers.Length; i++) Assert.Equal(values[i], Field<TextBox>(b, numbers[i]).Text);
        Assert.All(Field<CheckBox[]>(b, "_preChecks"), c => Assert.True(c.Checked));
        Assert.Equal("J. Trader", Field<TextBox>(b, "_txtSignature").Text);
        var rows = Field<DataGridView>(b, "_grid").Rows.Cast<DataGridViewRow>()
                   .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToArray();
        Assert.Equal(new[] { "1|09:30|BOS|15M|2.5|3|Y|Y|clean", "3|10:05|FVG|5M|-1|6|N|N|" }, rows);
        Assert.Equal(new[] { 2 }, Field<CheckBox[]>(b, "_violations").Select((c, i) => c.Checked ? i : -1).Where(i => i >= 0));
        Assert.Equal("B", Field<string>(b, "_selectedGrade"));
        Assert.Equal("Wait for the open", Field<TextBox>(b, "_txtChangeTomorrow").Text);
        Assert.Equal(Loc.T("journal.pre_complete"), Field<Label>(b, "_lblPreStatus").Text);
        Assert.Equal("✕ " + Loc.T("journal.fail"), Field<Label>(b, "_lblResult").Text);
        FirebaseService.SignOut();
    }

    [Fact]
    public void StreakCountsOnFromTheEarlierSavedDays()
    {
        SignIn();
        // Each day is saved from the after tab, as its last save of the day is.
        int SaveDay(string date, bool violation)
        {
            var f = new JournalForm(date, _account, null);
            typeof(JournalForm).GetField("_activeTab", Priv).SetValue(f, 1);
            Field<CheckBox[]>(f, "_violations")[0].Checked = violation;
            Run(f, "SaveJournal");
            return Field<int>(f, "_streakValue");
        }
        Assert.Equal(1, SaveDay("2025-04-07", false));
        Assert.Equal(2, SaveDay("2025-04-08", false));
        Assert.Equal(3, SaveDay("2025-04-10", false));   // a day without a journal is skipped
        Assert.Equal(0, SaveDay("2025-04-11", true));
        Assert.Equal(1, SaveDay("2025-04-14", false));   // after a failed day it starts again
        Assert.Equal(2, SaveDay("2025-04-15", false));

        // The day before can't be read (the request fails): today's saved streak stays as it is.
        File.WriteAllText(Path.Combine(FirebaseStandIn.Data, "docs", "users", FirebaseService.UserId, "accounts", _account, "journal", "2025-04-14.json"), "{");
        var g = new JournalForm("2025-04-15", _account, null);
        typeof(JournalForm).GetField("_loading", Priv).SetValue(g, true);
        Run(g, "LoadJournal");
        typeof(JournalForm).GetField("_activeTab", Priv).SetValue(g, 1);
        Run(g, "SaveJournal");
        Assert.Equal(2, Field<int>(g, "_streakValue"));
        FirebaseService.SignOut();
    }

    [Fact]
    public void ArmWaitsForTodaysPreSessionWhenTheRiskManagerRequiresIt()
    {
        using var t = new TradingTests();
        SignIn();
        t.Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1");
        var f = t.Open();
        TradingTests.Call(f, "OpenRiskManager");
        var rm = TradingTests.Get<RiskManagerForm>(f, "_riskManagerForm");
        Field<CheckBox>(rm, "_chkRequireJournal").Checked = true;
        Field<Button>(rm, "_btnSave").PerformClick();
        rm.Close();
        // The sync pass learns the account and its broker date.
        RiskCopierTests.Sync(f);

        // Each refusal is answered Yes (open the journal).
        string asked = null;
        using var yes = RiskCopierTests.Answer(d =>
        {
            asked = d.Text;
            d.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == "Yes").PerformClick();
            return false;
        });
        TradingTests.Get<Button>(f, "_btnToggle").PerformClick();
        Assert.Equal(Loc.T("gate.journal_required_title"), asked);
        Assert.False(TradingTests.Get<bool>(f, "_armed"));

        // Yes opened today's journal: the pre-session, ticked and signed, is saved.
        var j = Application.OpenForms.OfType<JournalForm>().Single();
        Assert.True(TradingTests.Wait(() => !Field<bool>(j, "_loading")));
        foreach (var c in Field<CheckBox[]>(j, "_preChecks")) c.Checked = true;
        Field<TextBox>(j, "_txtSignature").Text = "J. Trader";
        Field<Button>(j, "_btnSave").PerformClick();
        Assert.True(TradingTests.Wait(() => Field<Label>(j, "_lblStatus").Text.StartsWith("✓")));
        TradingTests.Get<Button>(f, "_btnToggle").PerformClick();
        Assert.True(TradingTests.Get<bool>(f, "_armed"));
        FirebaseService.SignOut();
    }
}

// The trial gate as Program.Main passes through it: a fresh machine, StartTrial, then an active
// trial with its days left; and a dashboard trial that has ended, found by the main window's
// sync pass (in a class of its own: the window then closes the app 30 s later).
public class TrialGateTests
{
    [Fact]
    public void FreshTrialStartsAndCountsItsDays()
    {
        TrialManager.DeleteTrialFile();
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\CybeNo", false);

        Assert.Equal(TrialStatus.Fresh, TrialManager.GetStatus());
        TrialManager.StartTrial();
        Assert.Equal(TrialStatus.Active, TrialManager.GetStatus());
        Assert.Equal(TrialManager.TRIAL_DAYS, TrialManager.GetDaysRemaining());
    }

    [Fact]
    public void EndedTrialDisablesTheHotkeysAtTheSyncPass()
    {
        using var t = new TradingTests();
        FirebaseStandIn.Users($$"""[{"email":"old@x.io","password":"pw1","created":"{{DateTime.UtcNow.AddDays(-8):o}}"}]""");
        SyncTests.SignIn("old@x.io");
        var f = t.Open();
        string hotkeys = Path.Combine(TradingTests.AppData, "mt5stub", "hotkeys");
        Assert.Equal(6, File.ReadAllLines(hotkeys).Length);

        RiskCopierTests.Sync(f);
        Assert.Equal("EXPIRED", TradingTests.Get<Label>(f, "_lblArmed").Text);
        Assert.Empty(File.ReadAllLines(hotkeys));
        FirebaseService.SignOut();
    }
}

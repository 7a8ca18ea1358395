using System.Diagnostics;
using System.Reflection;

// The dashboard side while signed in: the session outlives a restart, a sync pass (the calls of
// MainForm.SyncToFirebase) uploads a bridge folder's files and stops for an account deleted from
// the dashboard, and the subscription answers that CheckSubscriptionPeriodic acts on.
[Collection("firebase")]
public class SyncTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    [Fact]
    public async Task DashboardSessionOutlivesARestart()
    {
        FirebaseStandIn.Users("""[{"email":"s@x.io","password":"pw1"}]""");
        Assert.True((await FirebaseService.SignInWithEmail("s@x.io", "pw1")).ok);
        // What a new process reads at start.
        object LoadSession() => typeof(FirebaseService).GetMethod("LoadSession", Private).Invoke(null, null);
        Assert.Equal("s@x.io", LoadSession()?.GetType().GetProperty("Email").GetValue(LoadSession()));
        FirebaseService.SignOut();
        Assert.Null(LoadSession());
    }

    [Fact]
    public async Task SyncPassUploadsTheBridgeFilesAndStopsForADeletedAccount()
    {
        FirebaseStandIn.Users("""[{"email":"s@x.io","password":"pw1"}]""");
        Assert.True((await FirebaseService.SignInWithEmail("s@x.io", "pw1")).ok);
        string account = new Random().Next(10000000, 99999999).ToString();
        string bridge = Path.Combine(Path.GetTempPath(), "cybeno-sync-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(bridge, "pending"));
        Directory.CreateDirectory(Path.Combine(bridge, "history"));
        string stats = $$"""{"account":"{{account}}","date":"2026-12-13","daily_pnl":-5,"total_trades":1,"consecutive_losses":1,"balance":995.5}""";
        string trade = $$"""{"account":"{{account}}","ticket":7,"symbol":"EURUSD","profit":-5,"initial_sl":1.08,"mae_price":1.07,"mfe_price":1.09}""";
        File.WriteAllText(Path.Combine(bridge, "pending", "trade_8.json"), $$"""{"account":"{{account}}","ticket":8,"symbol":"GBPUSD","profit":2}""");
        File.WriteAllText(Path.Combine(bridge, "history", "2026-12-12.json"), $$"""{"account":"{{account}}","date":"2026-12-12","balance":1000}""");

        // One pass of MainForm.SyncToFirebase for this bridge folder.
        string done = null;
        await FirebaseService.CheckAndUploadHistorySync(bridge, m => done = m);
        await FirebaseService.UploadAccountInfo(stats);
        await FirebaseService.UploadDailyStats(stats);
        await FirebaseService.UploadPendingTrades(bridge);
        await FirebaseService.UploadTrade(trade);
        Assert.True(await FirebaseService.CheckAccountExistsInFirebase(account));

        string docs = Path.Combine(FirebaseStandIn.Data, "docs", "users", FirebaseService.UserId, "accounts");
        Assert.Equal("History sync complete", done);
        Assert.True(File.Exists(Path.Combine(docs, account, "history", "2026-12-12.json")));
        Assert.Contains("\"balance\":{\"doubleValue\":995.5}", File.ReadAllText(Path.Combine(docs, account + ".json")));
        Assert.True(File.Exists(Path.Combine(docs, account, "daily_stats", "2026-12-13.json")));
        Assert.Contains("\"mfe_price\":{\"doubleValue\":1.09}", File.ReadAllText(Path.Combine(docs, account, "trades", "7.json")));
        Assert.True(File.Exists(Path.Combine(docs, account, "trades", "8.json")));
        Assert.False(File.Exists(Path.Combine(bridge, "pending", "trade_8.json")));

        // Deleted from the dashboard: the next pass does not bring the account back.
        File.Delete(Path.Combine(docs, account + ".json"));
        await FirebaseService.UploadAccountInfo(stats);
        Assert.False(await FirebaseService.CheckAccountExistsInFirebase(account));
        FirebaseService.AddDeletedAccount(account);
        File.Delete(Path.Combine(docs, account, "trades", "7.json"));
        await FirebaseService.UploadTrade(trade);
        Assert.False(File.Exists(Path.Combine(docs, account, "trades", "7.json")));
        FirebaseService.SignOut();
        Directory.Delete(bridge, true);
    }

    [Fact]
    public async Task UnpaidSubscriptionIsATrialForSevenDaysThenExpired()
    {
        FirebaseStandIn.Users($$"""[{"email":"new@x.io","password":"pw1"},{"email":"old@x.io","password":"pw1","created":"{{DateTime.UtcNow.AddDays(-8):o}}"}]""");
        await FirebaseService.SignInWithEmail("new@x.io", "pw1");
        var info = await FirebaseService.CheckSubscriptionStatus();
        Assert.Equal("trial", info.Status);
        Assert.Equal(DateTime.Today.AddDays(7), info.TrialEnd.Value.Date);
        await FirebaseService.SignInWithEmail("old@x.io", "pw1");
        Assert.Equal("expired", (await FirebaseService.CheckSubscriptionStatus()).Status);
        FirebaseService.SignOut();
    }

    [Fact]
    public void OfflineGraceHoldsForAFreshCacheOnly()
    {
        CachedStatus.Save(new CachedStatus { Status = "trial", CachedAt = DateTime.UtcNow });
        Assert.True(CachedStatus.Load().IsGraceWindowValid(0.167));
        CachedStatus.Save(new CachedStatus { Status = "trial", CachedAt = DateTime.UtcNow.AddHours(-5) });
        Assert.False(CachedStatus.Load().IsGraceWindowValid(0.167));
        CachedStatus.Clear();
    }

    internal static void Pump(Func<bool> done)
    {
        for (var sw = Stopwatch.StartNew(); !done() && sw.ElapsedMilliseconds < 30000; Thread.Sleep(10))
            Application.DoEvents();
        Assert.True(done());
    }
}

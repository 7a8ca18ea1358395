using Newtonsoft.Json.Linq;
using static TradingTests;

// The dashboard side while signed in, through MainForm's own sync pass (what its 15 s timer runs)
// against the Firebase and MT5 stand-ins: a bridge folder's files reach the dashboard's documents
// and an account deleted there stays stopped; the session outlives a restart, and an offline
// cache holds only while fresh.
[Collection("firebase")]
public class SyncTests : IDisposable
{
    readonly TradingTests _t = new();
    public void Dispose()
    {
        _t.Dispose();
        FirebaseService.SignOut();
    }

    // Off the UI thread: an await in the test would move it (and its windows) to another thread.
    internal static void SignIn(string email) =>
        Assert.True(Task.Run(() => FirebaseService.SignInWithEmail(email, "pw1")).Result.ok);

    [Fact]
    public void SyncPassUploadsTheBridgeFilesAndStopsForADeletedAccount()
    {
        FirebaseStandIn.Users("""[{"email":"s@x.io","password":"pw1"}]""");
        SignIn("s@x.io");
        string bridge = Path.Combine(_t.Start("5001", "Alpha Markets", "--chart", "EURUSD", "H1"), "CybeNo");
        Mt5("price", "5001", "EURUSD", "1.08500", "1.08510");
        var f = _t.Open();
        Call(f, "PollMt5Symbol");
        Call(f, "ToggleArmed");
        ClickCard(f, 1);
        Assert.True(Wait(() => Log(f).Contains("✓ FILLED")));
        // FLATTEN ALL: the closed trade waits in pending\ for its upload.
        ClickCard(f, 6);
        string pending = Path.Combine(bridge, "pending");
        Assert.True(Wait(() => Directory.Exists(pending) && Directory.GetFiles(pending, "trade_*.json").Any()));
        string ticket = (string)JObject.Parse(File.ReadAllText(Directory.GetFiles(pending, "trade_*.json").Single()))["ticket"];

        RiskCopierTests.Sync(f);
        string docs = Path.Combine(FirebaseStandIn.Data, "docs", "users", FirebaseService.UserId, "accounts");
        var stats = JObject.Parse(File.ReadAllText(Path.Combine(bridge, "hkb_daily_stats.json")));
        Assert.Contains($"\"balance\":{{\"doubleValue\":{stats["balance"]}}}", File.ReadAllText(Path.Combine(docs, "5001.json")));
        Assert.True(File.Exists(Path.Combine(docs, "5001", "daily_stats", stats["date"] + ".json")));
        Assert.True(File.Exists(Path.Combine(docs, "5001", "history", stats["date"] + ".json")));
        Assert.Contains("\"initial_sl\"", File.ReadAllText(Path.Combine(docs, "5001", "trades", ticket + ".json")));
        Assert.Empty(Directory.GetFiles(pending));
        Assert.Equal("↑ Synced " + DateTime.Now.ToString("HH:mm"), Get<Label>(f, "_lblSyncStatus").Text);

        // Deleted from the dashboard: that pass stops, and the next one brings nothing back.
        File.Delete(Path.Combine(docs, "5001.json"));
        Directory.Delete(Path.Combine(docs, "5001"), true);
        RiskCopierTests.Sync(f);
        Assert.Contains("Account 5001 deleted from dashboard", Log(f));
        Directory.Delete(Path.Combine(docs, "5001"), true);
        RiskCopierTests.Sync(f);
        Assert.False(File.Exists(Path.Combine(docs, "5001.json")));
        Assert.False(Directory.Exists(Path.Combine(docs, "5001")));
    }

    [Fact]
    public void DashboardSessionOutlivesARestart()
    {
        FirebaseStandIn.Users("""[{"email":"s@x.io","password":"pw1"}]""");
        SignIn("s@x.io");
        // A restart as far as the program's statics go: a new application domain loads
        // FirebaseService afresh, from what the first one left on disk.
        string EmailAfterRestart()
        {
            var domain = AppDomain.CreateDomain("restart", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("email", FirebaseService.ConnectedEmail));
                return (string)domain.GetData("email");
            }
            finally { AppDomain.Unload(domain); }
        }
        Assert.Equal("s@x.io", EmailAfterRestart());
        FirebaseService.SignOut();
        Assert.Equal("", EmailAfterRestart());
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
}

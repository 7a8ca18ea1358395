// Stand-in for the hosted backend that FirebaseService (src/FirebaseService.cs) talks to: Firebase
// Auth (e-mail sign-in, TOTP second factor, token refresh), Firestore's document REST API, and the
// product's own HTTPS functions (validateLicense, subscriptionStatus, redeemBackupCode). Only the
// routes FirebaseService calls. Point the program at it with CYBENO_EMULATOR_HOST=127.0.0.1:PORT
// (or "emulator_host" in firebase.json beside the exe).
//   firebasestub --port 9400 --data DIR [--parent PID]   (--parent: exit when that process ends)
// DIR/users.json (the seed; read on every request, so users can be added while it runs):
//   [{"email":"a@b.c","password":"pw","disabled":false,"totp_secret":"BASE32","backup_codes":["ABCDEF-123456"],
//     "created":"2026-12-01T00:00:00Z"}]
//   "created" missing: set to the first time the stand-in sees the user; one later than now counts
//   as now. The subscription is unpaid: trial for 7 days after "created", then expired. The
//   licence function always refuses (no_subscription).
// DIR/docs/<document path>.json: Firestore documents ({"name","fields","createTime","updateTime"}).
// DIR/tokens.json: issued ID and refresh tokens.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string port = "9400", data = "firebase-data";
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = args[++i];
    else if (args[i] == "--data") data = args[++i];
    else if (args[i] == "--parent")
    {
        var parent = System.Diagnostics.Process.GetProcessById(int.Parse(args[++i]));
        _ = Task.Run(() => { parent.WaitForExit(); Environment.Exit(0); });
    }
}
var store = new Store(Path.GetFullPath(data));

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();

// ---------------- Auth ----------------
app.MapPost("/v1/accounts:signInWithPassword", async (HttpRequest req) =>
{
    var b = await Body(req);
    var u = store.User((string)b["email"]);
    // A wrong e-mail and a wrong password both give INVALID_LOGIN_CREDENTIALS here. Firebase Auth
    // does the same only when e-mail enumeration protection is on; without it, Firebase answers
    // EMAIL_NOT_FOUND or INVALID_PASSWORD.
    if (u == null || (string)u["password"] != (string)b["password"]) return Error(400, "INVALID_LOGIN_CREDENTIALS");
    if ((bool?)u["disabled"] == true) return Error(400, "USER_DISABLED");
    if (!string.IsNullOrEmpty((string)u["totp_secret"]))
        return Json(new JsonObject
        {
            ["mfaPendingCredential"] = store.NewPending(Store.Uid(u)),
            ["mfaInfo"] = new JsonArray(new JsonObject { ["mfaEnrollmentId"] = "totp", ["totpInfo"] = new JsonObject() }),
            ["localId"] = Store.Uid(u), ["email"] = (string)u["email"],
        });
    return Json(store.Issue(u));
});

app.MapPost("/v2/accounts/mfaSignIn:finalize", async (HttpRequest req) =>
{
    var b = await Body(req);
    string uid = store.Pending((string)b["mfaPendingCredential"]);
    if (uid == null) return Error(400, "INVALID_MFA_PENDING_CREDENTIAL");
    var u = store.UserByUid(uid);
    if ((bool?)u["disabled"] == true) return Error(400, "USER_DISABLED");
    if (!Totp.Check((string)u["totp_secret"], (string)b["totpVerificationInfo"]?["verificationCode"]))
        return Error(400, "INVALID_VERIFICATION_CODE");
    store.DropPending((string)b["mfaPendingCredential"]);
    return Json(store.Issue(u));
});

app.MapPost("/v1/token", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    string uid = form["grant_type"] == "refresh_token" ? store.TokenUid(form["refresh_token"], "refresh") : null;
    var u = uid == null ? null : store.UserByUid(uid);
    if (u == null) return Error(400, "INVALID_REFRESH_TOKEN");
    if ((bool?)u["disabled"] == true) return Error(400, "USER_DISABLED");
    var s = store.Issue(u);
    return Json(new JsonObject
    {
        ["id_token"] = (string)s["idToken"], ["refresh_token"] = (string)s["refreshToken"],
        ["user_id"] = uid, ["expires_in"] = "3600", ["token_type"] = "Bearer",
    });
});

// ---------------- Firestore documents ----------------
app.MapGet("/v1/projects/{project}/databases/{db}/documents/{**path}", (HttpRequest req, string path) =>
{
    if (!store.MayRead(req, path, out var deny)) return deny;
    var doc = store.Doc(path);
    return doc == null ? NotFound(path) : Json(doc);
});

app.MapMethods("/v1/projects/{project}/databases/{db}/documents/{**path}", new[] { "PATCH" }, async (HttpRequest req, string project, string path) =>
{
    if (!store.MayWrite(req, path, out var deny)) return deny;
    var fields = (await Body(req))["fields"]?.AsObject() ?? new JsonObject();
    // Mask paths are used as top-level field names only, so a dotted path such as a.b names one
    // field here, while Firestore reads it as field b inside the map a.
    var mask = req.Query["updateMask.fieldPaths"].Select(f => f.Trim('`')).ToList();
    lock (store)
    {
        var doc = store.Doc(path);
        // Only currentDocument.exists=true is honoured. Firestore also refuses a write with
        // exists=false when the document is already there, and it checks
        // currentDocument.updateTime; this stub ignores both.
        if (req.Query["currentDocument.exists"] == "true" && doc == null) return NotFound(path);
        string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'");
        var merged = mask.Count > 0 ? (doc?["fields"]?.DeepClone().AsObject() ?? new JsonObject()) : new JsonObject();
        foreach (var name in mask.Count > 0 ? mask : fields.Select(kv => kv.Key).ToList())
        {
            merged.Remove(name);
            if (fields[name] != null) merged[name] = fields[name].DeepClone();
        }
        // The saved name always says (default), whatever database the request's route names, while
        // Firestore puts the requested database's id there.
        var saved = new JsonObject
        {
            ["name"] = $"projects/{project}/databases/(default)/documents/{path}",
            ["fields"] = merged,
            ["createTime"] = (string)doc?["createTime"] ?? now,
            ["updateTime"] = now,
        };
        store.SaveDoc(path, saved);
        return Json(saved);
    }
});

// ---------------- The product's functions ----------------
app.MapPost("/validateLicense", (HttpRequest req) =>
    store.Caller(req) == null ? Error(401, "UNAUTHENTICATED")
        : Json(new JsonObject { ["valid"] = false, ["reason"] = "no_subscription" }));

app.MapPost("/subscriptionStatus", (HttpRequest req) =>
{
    var u = store.Caller(req);
    if (u == null) return Error(401, "UNAUTHENTICATED");
    DateTime created = DateTime.Parse((string)u["created"], null, System.Globalization.DateTimeStyles.AdjustToUniversal);
    DateTime trialEnd = (created > DateTime.UtcNow ? DateTime.UtcNow : created).AddDays(7);
    string status = DateTime.UtcNow < trialEnd ? "trial" : "expired";
    return Json(new JsonObject { ["status"] = status, ["trialEnd"] = trialEnd.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") });
});

app.MapPost("/redeemBackupCode", async (HttpRequest req) =>
{
    var b = await Body(req);
    string email = ((string)b["email"] ?? "").Trim().ToLowerInvariant();
    string code = ((string)b["code"] ?? "").Trim().ToUpperInvariant();
    lock (store)
    {
        if (store.Locked(email)) return Error(429, "RATE_LIMITED");
        var users = store.Users();
        var u = users.FirstOrDefault(x => ((string)x["email"]).ToLowerInvariant() == email);
        var codes = u?["backup_codes"]?.AsArray();
        var hit = codes?.FirstOrDefault(c => (string)c == code);
        if (hit == null)
            return store.Fail(email) ? Error(429, "RATE_LIMITED") : Error(400, "INVALID_CODE");
        if ((bool?)u["disabled"] == true) return Error(400, "USER_DISABLED");
        codes.Remove(hit); // single use
        store.SaveUsers(users);
        store.ClearFails(email);
        return Json(store.Issue(u));
    }
});

app.Run();

static async Task<JsonObject> Body(HttpRequest req)
{
    try { return (await JsonNode.ParseAsync(req.Body))?.AsObject() ?? new JsonObject(); }
    catch { return new JsonObject(); }
}
static IResult Json(JsonNode n) => Results.Content(n.ToJsonString(), "application/json");
// Error bodies here carry only code and message. Firestore's own error bodies also carry a status
// name such as NOT_FOUND or PERMISSION_DENIED.
static IResult Error(int code, string message) => Results.Content(
    new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString(),
    "application/json", Encoding.UTF8, code);
static IResult NotFound(string path) => Error(404, $"NOT_FOUND: no document {path}");

/// <summary>The data folder: users, tokens, documents.</summary>
class Store(string dir)
{
    readonly Dictionary<string, (string uid, DateTime until)> _pending = new();
    readonly Dictionary<string, (int count, DateTime until)> _fails = new();

    string UsersFile => Path.Combine(dir, "users.json");
    string TokensFile => Path.Combine(dir, "tokens.json");

    /// <summary>
    /// The uid is derived from the lower-cased e-mail, so the same address always gets the same
    /// uid, unlike Firebase Auth, which assigns a random uid when the account is created.
    /// </summary>
    public static string Uid(JsonNode u) =>
        "u" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(((string)u["email"]).ToLowerInvariant()))).Substring(0, 20).ToLowerInvariant();

    public JsonArray Users()
    {
        lock (this)
        {
            var users = File.Exists(UsersFile) ? JsonNode.Parse(File.ReadAllText(UsersFile)).AsArray() : new JsonArray();
            if (users.Any(u => u["created"] == null))
            {
                foreach (var u in users.Where(u => u["created"] == null)) u["created"] = DateTime.UtcNow.ToString("o");
                SaveUsers(users);
            }
            return users;
        }
    }

    public void SaveUsers(JsonArray users)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(UsersFile, users.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public JsonNode User(string email) =>
        Users().FirstOrDefault(u => string.Equals((string)u["email"], email?.Trim(), StringComparison.OrdinalIgnoreCase));
    public JsonNode UserByUid(string uid) => Users().FirstOrDefault(u => Uid(u) == uid);

    // ---- tokens ----
    JsonObject Tokens() => File.Exists(TokensFile) ? JsonNode.Parse(File.ReadAllText(TokensFile)).AsObject() : new JsonObject();

    public JsonObject Issue(JsonNode u)
    {
        lock (this)
        {
            var t = Tokens();
            // Both tokens are random hex strings that only this stub's tokens.json can resolve,
            // unlike Firebase Auth, whose ID tokens are signed JWTs a client can decode.
            string id = Rand(), refresh = Rand();
            t[id] = new JsonObject { ["uid"] = Uid(u), ["kind"] = "id", ["until"] = DateTime.UtcNow.AddHours(1).ToString("o") };
            t[refresh] = new JsonObject { ["uid"] = Uid(u), ["kind"] = "refresh", ["until"] = DateTime.MaxValue.ToString("o") };
            Directory.CreateDirectory(dir);
            File.WriteAllText(TokensFile, t.ToJsonString());
            return new JsonObject
            {
                ["idToken"] = id, ["refreshToken"] = refresh, ["expiresIn"] = "3600",
                ["localId"] = Uid(u), ["email"] = (string)u["email"],
            };
        }
    }

    public string TokenUid(string token, string kind)
    {
        lock (this)
        {
            var t = token == null ? null : Tokens()[token];
            return t != null && (string)t["kind"] == kind && DateTime.Parse((string)t["until"]).ToUniversalTime() > DateTime.UtcNow
                ? (string)t["uid"] : null;
        }
    }

    static string Rand() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>The signed-in, enabled user of the request's Bearer token, or null.</summary>
    public JsonNode Caller(HttpRequest req)
    {
        string h = req.Headers.Authorization.ToString();
        string uid = h.StartsWith("Bearer ") ? TokenUid(h.Substring(7), "id") : null;
        var u = uid == null ? null : UserByUid(uid);
        return u == null || (bool?)u["disabled"] == true ? null : u;
    }

    // ---- second factor ----
    public string NewPending(string uid) { lock (this) { string p = Rand(); _pending[p] = (uid, DateTime.UtcNow.AddMinutes(5)); return p; } }
    public string Pending(string p) { lock (this) return p != null && _pending.TryGetValue(p, out var v) && v.until > DateTime.UtcNow ? v.uid : null; }
    public void DropPending(string p) { lock (this) _pending.Remove(p); }

    public bool Locked(string email) => _fails.TryGetValue(email, out var f) && f.count >= 5 && f.until > DateTime.UtcNow;
    /// <summary>Counts a wrong backup code; true from the fifth within 15 minutes on.</summary>
    public bool Fail(string email)
    {
        var f = _fails.TryGetValue(email, out var v) && v.until > DateTime.UtcNow ? v : (0, DateTime.UtcNow.AddMinutes(15));
        _fails[email] = (f.Item1 + 1, f.Item2);
        return f.Item1 + 1 >= 5;
    }
    public void ClearFails(string email) => _fails.Remove(email);

    // ---- documents: a user reads and writes under users/{own uid}/ only; app_config is read-only ----
    public bool MayRead(HttpRequest req, string path, out IResult deny) => May(req, path, path.StartsWith("app_config/"), out deny);
    public bool MayWrite(HttpRequest req, string path, out IResult deny) => May(req, path, false, out deny);

    bool May(HttpRequest req, string path, bool open, out IResult deny)
    {
        deny = null;
        var segs = path.Split('/');
        if (segs.Length % 2 != 0 || segs.Any(s => s.Length == 0 || s == "." || s == ".." || s.Contains('\\')))
        { deny = Results.Content("{\"error\":{\"code\":400,\"message\":\"INVALID_ARGUMENT\"}}", "application/json", Encoding.UTF8, 400); return false; }
        if (open) return true;
        var u = Caller(req);
        if (u == null) { deny = Results.Content("{\"error\":{\"code\":401,\"message\":\"UNAUTHENTICATED\"}}", "application/json", Encoding.UTF8, 401); return false; }
        if (segs[0] != "users" || segs[1] != Uid(u)) { deny = Results.Content("{\"error\":{\"code\":403,\"message\":\"PERMISSION_DENIED\"}}", "application/json", Encoding.UTF8, 403); return false; }
        return true;
    }

    string DocFile(string path) => Path.Combine(dir, "docs", Path.Combine(path.Split('/')) + ".json");
    public JsonNode Doc(string path) { lock (this) return File.Exists(DocFile(path)) ? JsonNode.Parse(File.ReadAllText(DocFile(path))) : null; }
    public void SaveDoc(string path, JsonNode doc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DocFile(path)));
        File.WriteAllText(DocFile(path), doc.ToJsonString());
    }
}

/// <summary>RFC 6238 time-based codes: HMAC-SHA1, 30-second steps, 6 digits, one step of drift.</summary>
static class Totp
{
    public static bool Check(string base32, string code)
    {
        if (string.IsNullOrEmpty(base32) || code == null || code.Length != 6) return false;
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return Enumerable.Range(-1, 3).Any(d => Code(Base32(base32), step + d) == code);
    }

    static string Code(byte[] key, long counter)
    {
        byte[] msg = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        byte[] h = HMACSHA1.HashData(key, msg);
        int o = h[^1] & 0x0f;
        int bin = (h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3];
        return (bin % 1_000_000).ToString("D6");
    }

    static byte[] Base32(string s)
    {
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int buf = 0, bits = 0;
        foreach (char c in s.ToUpperInvariant().TrimEnd('='))
        {
            int v = abc.IndexOf(c);
            if (v < 0) continue;
            buf = buf << 5 | v; bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buf >> (bits - 8))); bits -= 8; }
        }
        return bytes.ToArray();
    }
}

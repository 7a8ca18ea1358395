/*
 * Talks to Firebase Auth, Firestore's REST API and the backend's HTTPS functions over one shared
 * HttpClient, and keeps the signed-in session in a file encrypted for the current Windows user.
 * Each address is built from the firebase.json settings, or from the emulator host when one is
 * set. Calls made with auth go through Send, which first refreshes the ID token when it is near
 * expiry and then adds it as a Bearer header. Uploads turn plain JSON from the bridge folder into
 * Firestore typed fields and patch only those fields, while local JSON lists and .synced marker
 * files record what was already sent or deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Client for the dashboard backend: Firebase Auth (e-mail sign-in, TOTP second factor, token
/// refresh), Firestore documents under users/{uid}/, and the backend's own HTTPS functions
/// (licence, subscription, backup codes). Addresses, API key and project id come from
/// firebase.json beside the exe; its "emulator_host" (or the CYBENO_EMULATOR_HOST environment
/// variable) points every address at one local stand-in.
/// </summary>
static class FirebaseService
{
    // ======================== SETTINGS ========================

    static readonly JObject Settings = LoadSettings();

    /// <summary>
    /// Read once, when the class is first used; a missing or malformed file yields an empty object,
    /// so Setting then returns the empty string for every key.
    /// </summary>
    static JObject LoadSettings()
    {
        try { return JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "firebase.json"))); }
        catch { return new JObject(); }
    }

    /// <summary>
    /// Missing keys and JSON nulls both become the empty string, so callers test Length rather than
    /// null.
    /// </summary>
    static string Setting(string name) => (string)Settings[name] ?? "";

    /// <summary>The environment variable wins over the file, so a test or a start script can
    /// point the program at the stand-in without editing a tracked file.</summary>
    static string EmulatorHost
    {
        get
        {
            string h = Environment.GetEnvironmentVariable("CYBENO_EMULATOR_HOST");
            if (string.IsNullOrEmpty(h)) h = Setting("emulator_host");
            if (string.IsNullOrEmpty(h)) return "";
            return (h.StartsWith("http") ? h : "http://" + h).TrimEnd('/');
        }
    }

    /// <summary>
    /// When an emulator host is set, it replaces every named base address, so auth, token,
    /// Firestore and function calls all go to that one host; otherwise the named setting is used
    /// without its trailing slash.
    /// </summary>
    static string Base(string name) => EmulatorHost is var e && e.Length > 0 ? e : Setting(name).TrimEnd('/');
    static string ApiKey => Setting("api_key");
    /// <summary>
    /// Falls back to a fixed project id when the file names none.
    /// </summary>
    static string ProjectId => Setting("project_id") is var p && p.Length > 0 ? p : "cybeno";

    /// <summary>
    /// The API key travels as the key query parameter, escaped so reserved characters survive.
    /// </summary>
    static string AuthUrl(string route) => $"{Base("auth_host")}/{route}?key={Uri.EscapeDataString(ApiKey)}";
    static string DocUrl(string path) =>
        $"{Base("firestore_host")}/v1/projects/{ProjectId}/databases/(default)/documents/{path}";
    static string FunctionUrl(string name) => $"{Base("functions_host")}/{name}";

    /// <summary>
    /// One client serves the whole process; a request that takes longer than 20 seconds is
    /// cancelled, and Send then throws.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    // ======================== SESSION ========================

    static readonly string AppDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CybeNo");
    /// <summary>
    /// All three files live in the user's roaming AppData folder, so each Windows user has their
    /// own session and account lists.
    /// </summary>
    static readonly string SessionFile      = Path.Combine(AppDir, "firebase_session.bin");
    static readonly string AccountsFile     = Path.Combine(AppDir, "sync_accounts.json");
    static readonly string HistorySyncFile  = Path.Combine(AppDir, "history_sync.json");

    /// <summary>
    /// Serialized as JSON into SessionFile; ExpiresAt is an absolute UTC time computed when the
    /// token arrived, so EnsureFreshToken can compare it with the clock.
    /// </summary>
    sealed class Session
    {
        public string IdToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public string Uid { get; set; } = "";
        public string Email { get; set; } = "";
        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>
    /// Loaded when the class is first used, so a session saved by an earlier run keeps the user
    /// signed in; null means signed out.
    /// </summary>
    static Session _session = LoadSession();

    static Session LoadSession()
    {
        try
        {
            if (!File.Exists(SessionFile)) return null;
            // DPAPI with CurrentUser scope means only the same Windows user can decrypt the file;
            // any failure to read, decrypt or parse lands in the catch and counts as signed out.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser);
            return JsonConvert.DeserializeObject<Session>(Encoding.UTF8.GetString(plain));
        }
        catch { return null; }
    }

    static void SaveSession(Session s)
    {
        // The in-memory session is replaced before the disk write, so a failed write still leaves
        // this run signed in.
        _session = s;
        try
        {
            Directory.CreateDirectory(AppDir);
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(s)), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(SessionFile, enc);
        }
        catch { } // the session still holds for this run
    }

    /// <summary>
    /// Holding a refresh token is enough to count as signed in, even with an expired ID token,
    /// because Send with auth refreshes it before use.
    /// </summary>
    public static bool IsSignedIn => _session != null && !string.IsNullOrEmpty(_session.RefreshToken);
    public static bool IsEmailSignedIn => IsSignedIn && !string.IsNullOrEmpty(_session.Email);
    public static string ConnectedEmail => _session?.Email ?? "";
    public static string UserId => _session?.Uid ?? "";

    /// <summary>
    /// Memory is cleared before the file is removed; a failed delete is ignored.
    /// </summary>
    public static void SignOut()
    {
        _session = null;
        LastMfaPending = null;
        try { if (File.Exists(SessionFile)) File.Delete(SessionFile); } catch { }
    }

    /// <summary>
    /// Each field accepts two spellings: the camelCase names of the sign-in answers and the
    /// snake_case ones of the token refresh answer. When an answer lacks the uid or e-mail, the
    /// caller's values are kept; for example, the refresh passes the current session's uid and
    /// e-mail.
    /// </summary>
    static void StartSession(JObject r, string uid, string email) => SaveSession(new Session
    {
        IdToken      = (string)(r["idToken"] ?? r["id_token"]) ?? "",
        RefreshToken = (string)(r["refreshToken"] ?? r["refresh_token"]) ?? "",
        Uid          = (string)(r["localId"] ?? r["user_id"]) ?? uid ?? "",
        Email        = (string)r["email"] ?? email ?? "",
        ExpiresAt    = DateTime.UtcNow.AddSeconds(ExpiresIn(r)),
    });

    /// <summary>
    /// The lifetime arrives as a string of seconds; a missing or unparsable value assumes 3600, one
    /// hour.
    /// </summary>
    static double ExpiresIn(JObject r) =>
        double.TryParse((string)(r["expiresIn"] ?? r["expires_in"]), NumberStyles.Any, CultureInfo.InvariantCulture, out var s) ? s : 3600;

    // ======================== HTTP ========================

    /// <summary>Sends and reads the JSON body; a network failure throws, an HTTP error comes back
    /// as its status and body.</summary>
    static async Task<(HttpStatusCode code, JObject body)> Send(HttpMethod method, string url, string json = null,
                                                                 bool auth = false, HttpContent content = null)
    {
        // The refresh runs before the request is built, so the Authorization header below reads
        // the new token.
        if (auth) await EnsureFreshToken();
        using var req = new HttpRequestMessage(method, url);
        if (content != null) req.Content = content;
        else if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // With no session the request goes out without an Authorization header, and the server's
        // status decides the outcome.
        if (auth && _session != null)
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _session.IdToken);
        using var resp = await Http.SendAsync(req).ConfigureAwait(false);
        // The body is read whatever the status, because error answers carry the Firebase message
        // that ErrorCode parses.
        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        JObject body = null;
        // NoDates keeps date-like strings as plain strings so timestamps come back unchanged; a
        // body that is not a JSON object gives an empty JObject instead of an exception.
        try { body = JsonConvert.DeserializeObject<JObject>(text, NoDates); } catch { }
        return (resp.StatusCode, body ?? new JObject());
    }

    static readonly JsonSerializerSettings NoDates = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

    /// <summary>
    /// Any 2xx status counts as success.
    /// </summary>
    static bool Ok(HttpStatusCode c) => (int)c >= 200 && (int)c < 300;

    /// <summary>Firebase's error text, e.g. "TOO_MANY_ATTEMPTS_TRY_LATER : …" gives its code.</summary>
    static string ErrorCode(JObject body)
    {
        // The error may be an object with a message or a bare string. For
        // {"error":{"message":"WEAK_PASSWORD : Password should be longer"}} the text before the
        // first " : " gives WEAK_PASSWORD; a body with no error gives the empty string.
        var e = body["error"];
        string msg = e?.Type == JTokenType.Object ? (string)e["message"] : (string)e;
        return (msg ?? "").Split(new[] { " : " }, StringSplitOptions.None)[0].Trim();
    }

    static async Task EnsureFreshToken()
    {
        // A refresh starts once the clock is within two minutes of ExpiresAt, so a token received
        // with expiresIn 3600 is refreshed on the first authenticated call after 58 minutes. A
        // failed refresh is not reported here, and the request then goes out with the old token.
        if (_session != null && DateTime.UtcNow > _session.ExpiresAt.AddMinutes(-2))
            await TryRefreshToken().ConfigureAwait(false);
    }

    // ======================== SIGN-IN ========================

    public sealed class MfaPendingInfo
    {
        /// <summary>
        /// Holds what FinalizeMfaSignIn needs after the password step; the caller reads it from
        /// LastMfaPending and passes the fields back along with the user's TOTP code.
        /// </summary>
        public string PendingCredential { get; set; }
        public string EnrollmentId { get; set; }
        public string LocalId { get; set; }
        public string Email { get; set; }
    }

    /// <summary>Set by SignInWithEmail when it returns MFA_REQUIRED.</summary>
    public static MfaPendingInfo LastMfaPending { get; private set; }

    public static async Task<(bool ok, string err)> SignInWithEmail(string email, string password)
    {
        // Cleared first so that a pending sign-in from an earlier attempt is never reused.
        LastMfaPending = null;
        try
        {
            var (code, r) = await Send(HttpMethod.Post, AuthUrl("v1/accounts:signInWithPassword"),
                JsonConvert.SerializeObject(new { email, password, returnSecureToken = true }));
            // HTTP errors become a user message through Readable; a network failure or timeout
            // throws and lands in the catch below.
            if (!Ok(code)) return (false, Readable(ErrorCode(r)));
            // For an account with a second factor, an accepted password answers 2xx with a pending
            // credential and no tokens, so no session starts yet.
            if (r["mfaPendingCredential"] != null)
            {
                // Only the first enrolled factor is used; without mfaInfo the enrollment id is
                // empty, and the e-mail falls back to the one typed.
                LastMfaPending = new MfaPendingInfo
                {
                    PendingCredential = (string)r["mfaPendingCredential"],
                    EnrollmentId      = (string)r["mfaInfo"]?.FirstOrDefault()?["mfaEnrollmentId"] ?? "",
                    LocalId           = (string)r["localId"] ?? "",
                    Email             = (string)r["email"] ?? email,
                };
                // MFA_REQUIRED is a fixed marker rather than a message; it tells the caller to ask
                // for the TOTP code.
                return (false, "MFA_REQUIRED");
            }
            StartSession(r, null, email);
            return (true, "");
        }
        catch (Exception) { return (false, "Cannot reach the sign-in server. Check your connection."); }
    }

    /// <summary>
    /// USER_DISABLED passes through unchanged. The four credential errors share one message, which
    /// does not say whether the e-mail or the password was wrong. An empty code gives a generic
    /// failure, and any other code is appended to it.
    /// </summary>
    static string Readable(string code) => code switch
    {
        "USER_DISABLED" => code,
        "INVALID_LOGIN_CREDENTIALS" or "INVALID_PASSWORD" or "EMAIL_NOT_FOUND" or "INVALID_EMAIL"
            => "Wrong e-mail or password.",
        "TOO_MANY_ATTEMPTS_TRY_LATER" => "Too many attempts. Try again later.",
        "" => "Sign-in failed.",
        _ => "Sign-in failed: " + code,
    };

    public static async Task<(bool ok, string error)> FinalizeMfaSignIn(string pendingCredential, string enrollmentId,
                                                                         string code, string localId, string email)
    {
        try
        {
            var (status, r) = await Send(HttpMethod.Post, AuthUrl("v2/accounts/mfaSignIn:finalize"),
                JsonConvert.SerializeObject(new
                {
                    mfaPendingCredential = pendingCredential,
                    mfaEnrollmentId      = enrollmentId,
                    totpVerificationInfo = new { verificationCode = code },
                }));
            // The finalize answer carries the tokens; localId and email from the password step
            // fill in what it lacks.
            if (Ok(status)) { StartSession(r, localId, email); return (true, ""); }
            string err = ErrorCode(r);
            // An expired or unknown pending credential collapses to EXPIRED, which means the
            // password step must be repeated; other codes are returned raw.
            return (false, err.Contains("PENDING_CREDENTIAL") || err.Contains("EXPIRED") ? "EXPIRED" : err);
        }
        catch (Exception) { return (false, "Cannot reach the sign-in server."); }
    }

    public static async Task<(bool ok, string error)> RedeemBackupCodeAtLogin(string email, string code)
    {
        try
        {
            var (status, r) = await Send(HttpMethod.Post, FunctionUrl("redeemBackupCode"),
                JsonConvert.SerializeObject(new { email, code }));
            // Success needs both a 2xx status and an idToken, and the function's answer then
            // starts the session like a sign-in answer.
            if (Ok(status) && r["idToken"] != null) { StartSession(r, null, email); return (true, ""); }
            string err = ErrorCode(r);
            // A failure with no error text reports INVALID_CODE.
            return (false, err.Length > 0 ? err : "INVALID_CODE");
        }
        catch (Exception) { return (false, "Cannot reach the sign-in server."); }
    }

    public static async Task<bool> TryRefreshToken()
    {
        // Works on a captured reference, so the uid and e-mail passed on come from the session
        // this request was made for, even if _session changes meanwhile.
        var s = _session;
        if (s == null || string.IsNullOrEmpty(s.RefreshToken)) return false;
        try
        {
            // The token endpoint takes a form-encoded body, so it goes in as content rather than
            // json.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"]    = "refresh_token",
                ["refresh_token"] = s.RefreshToken,
            });
            // Sent without auth, so Send does not call EnsureFreshToken and this method cannot
            // recurse.
            var (status, r) = await Send(HttpMethod.Post, $"{Base("token_host")}/v1/token?key={Uri.EscapeDataString(ApiKey)}",
                content: form).ConfigureAwait(false);
            // A non-2xx answer leaves the old session in place and returns false; the catch covers
            // network failures.
            if (!Ok(status)) return false;
            StartSession(r, s.Uid, s.Email);
            return true;
        }
        catch { return false; }
    }

    // ======================== BACKEND FUNCTIONS ========================

    public sealed class ValidationResult
    {
        public bool Valid { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>Throws when the server cannot be reached or does not answer with a verdict.</summary>
    public static async Task<ValidationResult> ValidateLicense(string hwid, string machineName)
    {
        // The HTTP status is ignored: any answer with a valid field counts as a verdict, even one
        // with an error status. Anything else throws with the server's error code.
        var (_, r) = await Send(HttpMethod.Post, FunctionUrl("validateLicense"),
            JsonConvert.SerializeObject(new { hwid, machineName }), auth: true);
        if (r["valid"] == null) throw new HttpRequestException("No licence verdict: " + ErrorCode(r));
        return new ValidationResult { Valid = (bool)r["valid"], Reason = (string)r["reason"] };
    }

    public sealed class SubscriptionInfo
    {
        public string Status { get; set; }
        public DateTime? TrialEnd { get; set; }
    }

    /// <summary>"network_error" when no status could be had.</summary>
    public static async Task<SubscriptionInfo> CheckSubscriptionStatus()
    {
        try
        {
            var (code, r) = await Send(HttpMethod.Post, FunctionUrl("subscriptionStatus"), "{}", auth: true);
            // A non-2xx status or a missing status field maps to network_error, the same result as
            // an exception.
            if (!Ok(code) || r["status"] == null) return new SubscriptionInfo { Status = "network_error" };
            // trialEnd is read as UTC, or assumed to be UTC when it carries no zone, and is
            // returned in local time; an absent or unparsable value gives null.
            DateTime? end = DateTime.TryParse((string)r["trialEnd"], CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t.ToLocalTime() : null;
            return new SubscriptionInfo { Status = (string)r["status"], TrialEnd = end };
        }
        catch { return new SubscriptionInfo { Status = "network_error" }; }
    }

    // ======================== FIRESTORE ========================

    static string UserPath(string rest) => $"users/{_session.Uid}/{rest}";
    /// <summary>
    /// Each path segment is escaped on its own, so an account or date containing a slash stays one
    /// segment instead of adding a level; null becomes empty.
    /// </summary>
    static string Seg(string s) => Uri.EscapeDataString(s ?? "");

    /// <summary>Writes the given fields (typed values) into the document, leaving its other fields as
    /// they are. mustExist: only when the document is already there.</summary>
    static async Task<HttpStatusCode> PatchFields(string path, JObject fields, bool mustExist = false)
    {
        // One updateMask.fieldPaths entry per field tells Firestore to replace only those fields
        // and keep the rest of the document.
        var q = fields.Properties().Select(p => "updateMask.fieldPaths=" + Uri.EscapeDataString(FieldPath(p.Name))).ToList();
        // With this precondition, Firestore refuses the write when the document is missing instead
        // of creating it.
        if (mustExist) q.Add("currentDocument.exists=true");
        string url = DocUrl(path) + (q.Count > 0 ? "?" + string.Join("&", q) : "");
        // The fields must already be typed values; the answer body is discarded and only the
        // status is returned.
        var (code, _) = await Send(new HttpMethod("PATCH"), url, new JObject { ["fields"] = fields }.ToString(Formatting.None), auth: true);
        return code;
    }

    /// <summary>
    /// A name that is a plain identifier goes as it is; any other name is wrapped in backticks,
    /// with backslashes and backticks escaped. For example, balance stays balance, open-price
    /// becomes `open-price`, and a`b becomes `a\`b`.
    /// </summary>
    static string FieldPath(string name) =>
        Regex.IsMatch(name, "^[A-Za-z_][A-Za-z_0-9]*$") ? name : "`" + name.Replace("\\", "\\\\").Replace("`", "\\`") + "`";

    /// <summary>A plain JSON value as a Firestore typed value.</summary>
    static JObject Typed(JToken v) => v.Type switch
    {
        JTokenType.Integer => new JObject { ["integerValue"] = v.ToString() },
        JTokenType.Float   => new JObject { ["doubleValue"] = v },
        JTokenType.Boolean => new JObject { ["booleanValue"] = v },
        JTokenType.Array   => new JObject { ["arrayValue"] = new JObject { ["values"] = new JArray(v.Select(Typed)) } },
        JTokenType.Object  => new JObject { ["mapValue"] = new JObject { ["fields"] = TypedFields((JObject)v) } },
        JTokenType.Null or JTokenType.Undefined => new JObject { ["nullValue"] = null },
        _                  => new JObject { ["stringValue"] = v.ToString() },
    };

    /// <summary>
    /// Each property goes through Typed, and names in skip are left out. Typed sends integers as
    /// strings, so 5 becomes {"integerValue":"5"}, and nested objects recurse into mapValue fields.
    /// </summary>
    static JObject TypedFields(JObject o, IEnumerable<string> skip = null)
    {
        var f = new JObject();
        foreach (var p in o.Properties())
            if (skip == null || !skip.Contains(p.Name)) f[p.Name] = Typed(p.Value);
        return f;
    }

    /// <summary>
    /// Parses with NoDates, as Send does, so date text in local JSON reaches Typed as a string and
    /// is sent as stringValue exactly as written.
    /// </summary>
    static JObject Parse(string json) => JsonConvert.DeserializeObject<JObject>(json, NoDates);

    /// <summary>The day's document, null when there is none; a request that fails throws.</summary>
    public static async Task<string> GetJournalDoc(string account, string date)
    {
        if (!IsSignedIn) return null;
        var (code, r) = await Send(HttpMethod.Get, DocUrl(UserPath($"accounts/{Seg(account)}/journal/{Seg(date)}")), auth: true);
        if (code == HttpStatusCode.NotFound) return null;
        // Returns the whole Firestore document, including its name and typed fields, as compact
        // JSON; 404 is the only status that means there is no document.
        return Ok(code) ? r.ToString(Formatting.None) : throw new HttpRequestException($"journal {date}: HTTP {(int)code}");
    }

    public static async Task<bool> PatchJournalDoc(string account, string date, string json)
    {
        if (!IsSignedIn) return false;
        try
        {
            // Expects the shape GetJournalDoc returns and writes only its already-typed fields, so
            // a document can be read, edited and sent back; any parse or network failure returns
            // false.
            var fields = (JObject)Parse(json)["fields"] ?? new JObject();
            return Ok(await PatchFields(UserPath($"accounts/{Seg(account)}/journal/{Seg(date)}"), fields));
        }
        catch { return false; }
    }

    /// <summary>Fields of app_config/latest_version; an empty version when it cannot be read.</summary>
    public static async Task<(string, string, string, bool, string)> GetLatestVersion()
    {
        try
        {
            // The token is attached only when signed in, so the version check also works before
            // sign-in.
            var (code, r) = await Send(HttpMethod.Get, DocUrl("app_config/latest_version"), auth: IsSignedIn);
            if (!Ok(code)) return ("", "", "", false, "");
            var f = r["fields"];
            // A field that is missing, or is not a string value, reads as the empty string.
            string S(string n) => (string)f?[n]?["stringValue"] ?? "";
            // Tuple order is version, download URL, release notes, mandatory flag, installer
            // SHA-256.
            return (S("version"), S("download_url"), S("release_notes"),
                    (bool?)f?["mandatory"]?["booleanValue"] ?? false, S("installer_sha256"));
        }
        catch { return ("", "", "", false, ""); }
    }

    // ---- accounts: known (created from here) and deleted (gone from the dashboard) ----

    sealed class AccountLists
    {
        /// <summary>
        /// Entries are Key values of the form uid/account.
        /// </summary>
        public List<string> Known { get; set; } = new List<string>();
        public List<string> Deleted { get; set; } = new List<string>();
    }

    /// <summary>
    /// Guards every read and every read-modify-write of AccountsFile within this process.
    /// </summary>
    static readonly object AccountsLock = new object();

    static AccountLists LoadAccounts()
    {
        // A missing or unreadable file, or one that deserializes to null, gives empty lists.
        try { return JsonConvert.DeserializeObject<AccountLists>(File.ReadAllText(AccountsFile)) ?? new AccountLists(); }
        catch { return new AccountLists(); }
    }

    static void UpdateAccounts(Action<AccountLists> change)
    {
        lock (AccountsLock)
        {
            // The file is reloaded inside the lock, so another caller's earlier change is kept. If
            // the write fails, this change is not kept either.
            var a = LoadAccounts();
            change(a);
            try { Directory.CreateDirectory(AppDir); File.WriteAllText(AccountsFile, JsonConvert.SerializeObject(a)); }
            catch { }
        }
    }

    // Lists are kept per signed-in user, so another user on this PC starts clean.
    static string Key(string account) => UserId + "/" + account;

    /// <summary>
    /// Each call rereads the file; uid u1 and account 12345 give the key u1/12345.
    /// </summary>
    public static bool IsAccountDeleted(string account) { lock (AccountsLock) return LoadAccounts().Deleted.Contains(Key(account)); }
    /// <summary>
    /// Adds only when absent, so repeated calls leave a single entry.
    /// </summary>
    public static void AddDeletedAccount(string account) => UpdateAccounts(a => { if (!a.Deleted.Contains(Key(account))) a.Deleted.Add(Key(account)); });
    public static void RemoveDeletedAccount(string account) => UpdateAccounts(a => a.Deleted.Remove(Key(account)));

    /// <summary>Throws when the answer is neither found nor not-found.</summary>
    public static async Task<bool> CheckAccountExistsInFirebase(string account)
    {
        // Only 404 means gone and only 2xx means present; any other status, and any network
        // failure, throws instead of returning an answer.
        var (code, _) = await Send(HttpMethod.Get, DocUrl(UserPath($"accounts/{Seg(account)}")), auth: true);
        if (code == HttpStatusCode.NotFound) return false;
        if (Ok(code)) return true;
        throw new HttpRequestException("Account check failed: " + (int)code);
    }

    // ---- uploads ----

    /// <summary>The account document. It is created the first time this PC sees the account; after
    /// that it is only updated while it exists, so an account deleted from the dashboard is not
    /// brought back.</summary>
    public static async Task UploadAccountInfo(string statsJson)
    {
        if (!IsSignedIn) return;
        try
        {
            var s = Parse(statsJson);
            string account = (string)s["account"];
            if (string.IsNullOrEmpty(account) || IsAccountDeleted(account)) return;
            // last_update is the upload time in UTC to the second, sent as a Firestore timestamp.
            var fields = new JObject
            {
                ["account"]     = new JObject { ["stringValue"] = account },
                ["last_update"] = new JObject { ["timestampValue"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
            };
            // Only balance and date are copied from the stats, and only when present.
            foreach (var n in new[] { "balance", "date" })
                if (s[n] != null) fields[n] = Typed(s[n]);
            bool known;
            // Read inside the lock, which is released before the network call.
            lock (AccountsLock) known = LoadAccounts().Known.Contains(Key(account));
            // On the first upload from this PC there is no precondition, so the document is
            // created, and it is recorded as known only after success. Later uploads set
            // mustExist, so once the dashboard deletes the document the write fails and the
            // document is not recreated.
            if (Ok(await PatchFields(UserPath($"accounts/{Seg(account)}"), fields, mustExist: known)) && !known)
                UpdateAccounts(a => a.Known.Add(Key(account)));
        }
        catch { }
    }

    public static async Task UploadDailyStats(string statsJson)
    {
        if (!IsSignedIn) return;
        try
        {
            var s = Parse(statsJson);
            string account = (string)s["account"], date = (string)s["date"];
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(date) || IsAccountDeleted(account)) return;
            // Every stats field, account and date included, is written to daily_stats/{date},
            // replacing those fields one by one.
            await PatchFields(UserPath($"accounts/{Seg(account)}/daily_stats/{Seg(date)}"), TypedFields(s));
        }
        catch { }
    }

    /// <summary>Writes users/{uid}/accounts/{account}/trades/{ticket}; a re-send overwrites it. The
    /// risk fields go through TradeRiskFields only.</summary>
    public static async Task UploadTrade(string tradeJson) => await SendTrade(tradeJson);

    static async Task<bool> SendTrade(string tradeJson)
    {
        if (!IsSignedIn) return false;
        try
        {
            var t = Parse(tradeJson);
            string account = (string)t["account"], ticket = (string)t["ticket"];
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(ticket) || IsAccountDeleted(account)) return false;
            // Risk field names are skipped here; their values come from TradeRiskFields.FromJson
            // instead and are placed as given, without Typed.
            var fields = TypedFields(t, TradeRiskFields.Names);
            foreach (var kv in TradeRiskFields.FromJson(tradeJson)) fields[kv.Key] = JToken.FromObject(kv.Value);
            return Ok(await PatchFields(UserPath($"accounts/{Seg(account)}/trades/{Seg(ticket)}"), fields));
        }
        catch { return false; }
    }

    /// <summary>Sends every pending\*.json of the bridge folder (one trade each) and deletes the file
    /// once it is stored.</summary>
    public static async Task UploadPendingTrades(string bridgeFolder)
    {
        // Trades wait as files in the pending subfolder of bridgeFolder.
        string dir = Path.Combine(bridgeFolder ?? "", "pending");
        if (!IsSignedIn || !Directory.Exists(dir)) return;
        foreach (var file in Directory.GetFiles(dir, "*.json"))
        {
            try
            {
                // A file is deleted only after SendTrade reports the write stored. A skipped or
                // failed trade stays for the next call, and the catch passes over a file that
                // cannot be read or deleted.
                if (await SendTrade(File.ReadAllText(file))) File.Delete(file);
            }
            catch { }
        }
    }

    // ---- balance history: history\<yyyy-MM-dd>.json, marker history\<yyyy-MM-dd>.synced ----

    public static DateTime? GetLastHistorySyncTime()
    {
        try
        {
            // Returns null when the file is missing or unreadable or has no parsable last_sync;
            // the time comes back in UTC.
            var s = (string)Parse(File.ReadAllText(HistorySyncFile))["last_sync"];
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
        catch { return null; }
    }

    /// <summary>fullReset drops every marker (all days are sent again); otherwise only markers older
    /// than their day file, which the EA rewrote since.</summary>
    public static void ClearHistorySyncedMarkers(string folder, bool fullReset)
    {
        string dir = Path.Combine(folder ?? "", "history");
        if (!Directory.Exists(dir)) return;
        foreach (var marker in Directory.GetFiles(dir, "*.synced"))
        {
            try
            {
                // A marker and its day file share a name: history\X.synced belongs to
                // history\X.json.
                string day = Path.ChangeExtension(marker, ".json");
                // Without fullReset, a marker is kept when its day file is missing or not newer
                // than the marker.
                if (fullReset || (File.Exists(day) && File.GetLastWriteTimeUtc(day) > File.GetLastWriteTimeUtc(marker)))
                    File.Delete(marker);
            }
            catch { }
        }
    }

    public static async Task CheckAndUploadHistorySync(string folder, Action<string> progress)
    {
        string dir = Path.Combine(folder ?? "", "history");
        if (!IsSignedIn || !Directory.Exists(dir)) return;
        // A day is due when it has no marker or its marker is older than the day file; sorting by
        // path puts yyyy-MM-dd names oldest first.
        var due = Directory.GetFiles(dir, "*.json").Where(f =>
        {
            string m = Path.ChangeExtension(f, ".synced");
            return !File.Exists(m) || File.GetLastWriteTimeUtc(m) < File.GetLastWriteTimeUtc(f);
        }).OrderBy(f => f).ToList();

        bool allSent = true;
        for (int i = 0; i < due.Count; i++)
        {
            progress?.Invoke($"History {i + 1}/{due.Count}");
            bool sent = false;
            try
            {
                var h = Parse(File.ReadAllText(due[i]));
                // The date comes from the JSON, or from the file name when the JSON has none.
                string account = (string)h["account"], date = (string)h["date"] ?? Path.GetFileNameWithoutExtension(due[i]);
                if (!string.IsNullOrEmpty(account) && !IsAccountDeleted(account)
                    && Ok(await PatchFields(UserPath($"accounts/{Seg(account)}/history/{Seg(date)}"), TypedFields(h))))
                {
                    // The marker is written only after the upload succeeds, with a write time
                    // later than the day file's, so the day is not due on the next run.
                    File.WriteAllText(Path.ChangeExtension(due[i], ".synced"), DateTime.UtcNow.ToString("o"));
                    sent = true;
                }
            }
            catch { }
            // Any day that was skipped, failed or could not be read clears allSent.
            allSent &= sent;
        }

        // last_sync is updated only when every due day went out, and also when no day was due.
        if (allSent)
        {
            try { Directory.CreateDirectory(AppDir); File.WriteAllText(HistorySyncFile, JsonConvert.SerializeObject(new { last_sync = DateTime.UtcNow.ToString("o") })); }
            catch { }
        }
        // The completion message follows only runs that had days to send.
        if (due.Count > 0) progress?.Invoke("History sync complete");
    }
}

// Stand-in for the CybeNo Expert Advisor inside one MT5 terminal: a simulated account that takes
// the app's command files from <Files>/CybeNo/in/, trades at the prices of its symbol table
// (symbols.txt, set with "mt5stub price"), answers in <Files>/hotkey_result.txt, and keeps the
// files the app reads (hkb_daily_stats.json, hkb_trades.json, hkb_risk_halt_ea.json, and for
// FirebaseService pending/trade_<ticket>.json and history/<date>.json) from that account.
using System.Text.Json;
using System.Text.Json.Nodes;

sealed class Position
{
    public long Ticket, MasterTicket, OpenTick;
    public string Symbol, Type, OpenTime, CloseTime, Comment = "";
    public double Lots, Open, Close, Sl, Tp, InitialSl, Mae, Mfe, Profit, Vpp, MasterLots;
    public bool Partial;
}

sealed class Account
{
    public double Balance, DailyPnl, PeakPnl;
    public string Date = "", HaltedAt = "", HaltReason = "", ClickMode = "";
    public int Trades;
    public long NextTicket = 1001;
    public bool Halted;
    public List<Position> Open = new(), Closed = new();
}

record Quote(double Bid, double Ask, double Point, double Vpp);

sealed class Ea
{
    internal readonly long Login;
    internal readonly string Bridge, Files, State, Ccy, Company;
    internal Account Acc;
    internal Dictionary<string, Quote> Quotes = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<(DateTime t, double bid, double ask)>> _history = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> _written = new();
    DateTime _symbolsTime;
    DateTime _haltTime = DateTime.UtcNow;   // the EA's last halt, or its start
    static readonly JsonSerializerOptions Opt = new() { IncludeFields = true };
    static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    internal Ea(long login, string bridge, string files, string state, double balance, string ccy, string company)
    {
        Login = login; Bridge = bridge; Files = files; State = state; Ccy = ccy; Company = company;
        string saved = Path.Combine(state, "account.json");
        Acc = File.Exists(saved) ? JsonSerializer.Deserialize<Account>(File.ReadAllText(saved), Opt) : new Account { Balance = balance };
    }

    internal double Equity => Acc.Balance + Acc.Open.Sum(Floating);
    double Floating(Position p) => Quotes.TryGetValue(p.Symbol, out var q) && q.Bid > 0 ? Pnl(p, ClosePrice(p, q), p.Lots) : 0;
    static double ClosePrice(Position p, Quote q) => p.Type == "BUY" ? q.Bid : q.Ask;
    double Pnl(Position p, double price, double lots) =>
        Math.Round((p.Type == "BUY" ? price - p.Open : p.Open - price) / Quotes[p.Symbol].Point * p.Vpp * lots, 2);
    /// <summary>
    /// Lots are floored to a fixed 0.01 step for every symbol, whereas MT5 gives each symbol its
    /// own volume step, minimum and maximum.
    /// </summary>
    internal static double Lots(double v) => Math.Floor(v * 100 + 1e-6) / 100;

    internal void Tick()
    {
        LoadSymbols();
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        if (Acc.Date != today)
        {
            // A new broker day: the daily counters start again and yesterday's halt is over.
            Acc.Date = today; Acc.DailyPnl = Acc.PeakPnl = 0; Acc.Trades = 0; Acc.Halted = false;
            Acc.Closed.Clear();
        }
        // The app's RESET HALT writes this login's line of hkb_risk_halt.txt as false: a line
        // written so after the halt lifts it.
        string haltFile = Path.Combine(Bridge, "hkb_risk_halt.txt");
        if (Acc.Halted && File.Exists(haltFile) && File.GetLastWriteTimeUtc(haltFile) > _haltTime
            && File.ReadAllLines(haltFile).Contains($"{Login}:false"))
        {
            Acc.Halted = false; Acc.HaltReason = "";
            Console.WriteLine($"[ea {Login}] halt reset by the app");
        }
        ProcessCommand();
        ManagePositions();
        CheckRisk();
        WriteFiles();
    }

    void LoadSymbols()
    {
        string path = Path.Combine(State, "symbols.txt");
        if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) == _symbolsTime) return;
        _symbolsTime = File.GetLastWriteTimeUtc(path);
        foreach (var f in File.ReadAllLines(path).Select(l => l.Split(' ')).Where(f => f.Length >= 5))
        {
            double D(int i) => double.Parse(f[i], Stub.Inv);
            Quotes[f[0]] = new Quote(D(1), D(2), D(3), D(4));
            if (!_history.TryGetValue(f[0], out var h)) _history[f[0]] = h = new();
            h.Add((DateTime.Now, D(1), D(2)));
        }
    }

    // One command per tick, oldest first; a new answer waits (at most 3 s) until the app has read
    // the previous one.
    void ProcessCommand()
    {
        string inDir = Path.Combine(Bridge, "in"), result = Path.Combine(Files, "hotkey_result.txt");
        if (!Directory.Exists(inDir)) return;
        if (File.Exists(result) && DateTime.UtcNow - File.GetLastWriteTimeUtc(result) < TimeSpan.FromSeconds(3)) return;
        string file = Directory.GetFiles(inDir, "cmd_*.txt").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        if (file == null) return;
        string line = File.ReadAllText(file).Trim();
        File.Delete(file);
        string answer = Apply(line.Split('|'));
        Console.WriteLine($"[ea {Login}] {line} -> {answer ?? "(no answer)"}");
        if (answer != null) Stub.WriteAtomic(result, answer);
    }

    string Apply(string[] f)
    {
        string act = f[0], sym = f.Length > 1 ? f[1] : "";
        double Num(int i) => f.Length > i && double.TryParse(f[i], System.Globalization.NumberStyles.Float, Stub.Inv, out var v) ? v : 0;
        switch (act)
        {
            case "BUY" or "SELL" or "AUTO_BUY" or "AUTO_SELL":
                return Open(act, sym, Num);
            case "BE":
            {
                var ps = Acc.Open.Where(p => Same(p.Symbol, sym)).ToList();
                if (ps.Count == 0) return $"REJECTED|BE|{sym}|0|0|no open position";
                // Breakeven is only possible once the price has passed the entry.
                var ok = ps.Where(p => Quotes.TryGetValue(p.Symbol, out var q) && (p.Type == "BUY" ? q.Bid > p.Open : q.Ask < p.Open)).ToList();
                foreach (var p in ok) p.Sl = p.Open;
                if (ok.Count == ps.Count) return $"FILLED|BE|{sym}|{ok.Count}";
                return ok.Count == 0 ? $"REJECTED|BE|{sym}|0|0|position not in profit"
                                     : $"PARTIAL|BE|{sym}|{ok.Count}/{ps.Count}|{ps.Count - ok.Count} position(s) not in profit";
            }
            case "HALF" or "CLOSE_SYMBOL" or "CLOSE_ALL":
            {
                var ps = Acc.Open.Where(p => act == "CLOSE_ALL" || Same(p.Symbol, sym)).ToList();
                if (ps.Count == 0) return $"REJECTED|{act}|{sym}|0|0|no open position";
                int done = 0; double lots = 0;
                foreach (var p in ps)
                {
                    double part = act == "HALF" && Lots(p.Lots / 2) >= 0.01 ? Lots(p.Lots / 2) : p.Lots;
                    if (ClosePosition(p, part)) { done++; lots += part; }
                }
                if (done == ps.Count) return $"FILLED|{act}|{sym}|{lots:0.00}";
                return done == 0 ? $"REJECTED|{act}|{sym}|0|0|market closed"
                                 : $"PARTIAL|{act}|{sym}|{done}/{ps.Count}|{ps.Count - done} position(s) not closed: market closed";
            }
            case "CLICK_MODE_ON" or "CLICK_MODE_OFF":
                Acc.ClickMode = act == "CLICK_MODE_ON" ? string.Join("|", f.Skip(2)) : "";
                return null;
            case "RISK_HALT":
                Halt("Step away - trading stopped for today", close: true);
                return null;
        }
        return $"REJECTED|{act}|{sym}|0|0|unknown command";
    }

    static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    string Open(string act, string sym, Func<int, double> num)
    {
        string type = act.EndsWith("BUY") ? "BUY" : "SELL";
        bool appHalt = File.Exists(Path.Combine(Bridge, "hkb_risk_halt.txt"))
            && File.ReadAllLines(Path.Combine(Bridge, "hkb_risk_halt.txt")).Contains($"{Login}:true");
        if (Acc.Halted || appHalt) return $"BLOCKED|{act}|{sym}|risk halted";
        var s = RiskSettings();
        if (Flag(s, "max_trades_enabled") && Acc.Trades >= Val(s, "max_trades_per_day", 20))
        {
            Halt($"Max trades per day reached ({Acc.Trades})", Flag(s, "close_positions_on_limit", true));
            return $"BLOCKED|{act}|{sym}|max trades per day reached";
        }
        if (!Quotes.TryGetValue(sym, out var q)) return $"REJECTED|{act}|{sym}|0|0|unknown symbol";
        if (q.Bid <= 0) return $"REJECTED|{act}|{sym}|0|0|market closed";
        double price = type == "BUY" ? q.Ask : q.Bid, dir = type == "BUY" ? 1 : -1, lots, sl = 0, tp = 0;
        if (act.StartsWith("AUTO_"))
        {
            // AUTO_x|SYM|risk%|tp_points|sl_tf_minutes|lookback|buffer_points|max_lot|tp_r: the stop
            // goes beyond the extreme of the last <lookback> candles of <tf> minutes (from the
            // prices this terminal has seen), the lot risks risk% of equity on that stop.
            var since = DateTime.Now.AddMinutes(-num(4) * Math.Max(1, num(5)));
            var seen = _history[sym].Where(h => h.t >= since).Select(h => type == "BUY" ? h.bid : h.ask).Append(type == "BUY" ? q.Bid : q.Ask);
            sl = (type == "BUY" ? seen.Min() : seen.Max()) - dir * num(6) * q.Point;
            double dist = (price - sl) * dir;
            if (dist <= 0) return $"REJECTED|{act}|{sym}|0|0|no stop distance";
            lots = Math.Min(Lots(Equity * num(2) / 100 / (dist / q.Point * q.Vpp)), num(7) > 0 ? num(7) : double.MaxValue);
            if (lots < 0.01) return $"REJECTED|{act}|{sym}|0|0|risk too small for 0.01 lot";
            tp = num(8) > 0 ? price + dir * dist * num(8) : num(3) > 0 ? price + dir * num(3) * q.Point : 0;
        }
        else
        {
            lots = num(2);
            if (num(3) > 0) sl = price - dir * num(3) * q.Point;
            if (num(4) > 0) tp = price + dir * num(4) * q.Point;
        }
        if (Flag(s, "max_total_lots_enabled") && Acc.Open.Sum(p => p.Lots) + lots > Val(s, "max_total_lots_amount", 10) + 1e-9)
            return $"REJECTED|{act}|{sym}|{lots:0.00}|0|max total lots reached";
        var pos = OpenPosition(sym, type, lots, sl, tp, 0, "");
        return $"FILLED|{act}|{sym}|{lots:0.00}|{price.ToString(Stub.Inv)}|{pos.Ticket}";
    }

    /// <summary>
    /// Fills at once at the quoted bid or ask with no margin, volume or stop-level check, so zero
    /// or negative lots and stops on the wrong side of the price are accepted. An MT5 trade server
    /// rejects such orders.
    /// </summary>
    internal Position OpenPosition(string sym, string type, double lots, double sl, double tp, long master, string comment)
    {
        var q = Quotes[sym];
        double price = type == "BUY" ? q.Ask : q.Bid;
        int digits = (int)Math.Max(0, Math.Round(-Math.Log10(q.Point)));
        sl = Math.Round(sl, digits); tp = Math.Round(tp, digits);
        var p = new Position { Ticket = Acc.NextTicket++, Symbol = sym.ToUpperInvariant(), Type = type, Lots = lots, Open = price, Sl = sl, Tp = tp,
                               InitialSl = sl, Mae = price, Mfe = price, Vpp = q.Vpp, OpenTime = Now, MasterTicket = master, Comment = comment,
                               OpenTick = Environment.TickCount64 };
        Acc.Open.Add(p);
        Acc.Trades++;
        return p;
    }

    // Closes lots of p at the market; false when the symbol has no price.
    internal bool ClosePosition(Position p, double lots)
    {
        if (!Quotes.TryGetValue(p.Symbol, out var q) || q.Bid <= 0) return false;
        double price = ClosePrice(p, q), profit = Pnl(p, price, lots);
        bool full = lots >= p.Lots - 1e-9;
        var deal = new Position { Ticket = full ? p.Ticket : Acc.NextTicket++, Symbol = p.Symbol, Type = p.Type, Lots = lots, Open = p.Open,
                                  Close = price, Sl = p.Sl, Tp = p.Tp, InitialSl = p.InitialSl, Mae = p.Mae, Mfe = p.Mfe, Vpp = p.Vpp,
                                  OpenTime = p.OpenTime, CloseTime = Now, Profit = profit, Partial = p.Partial || !full,
                                  MasterTicket = p.MasterTicket, Comment = p.Comment };
        Acc.Balance += profit; Acc.DailyPnl += profit;
        Acc.Closed.Add(deal);
        if (full) Acc.Open.Remove(p); else { p.Lots = Math.Round(p.Lots - lots, 2); p.Partial = true; }
        Stub.WriteAtomic(Path.Combine(Bridge, "pending", $"trade_{deal.Ticket}.json"), TradeJson(deal).ToJsonString());
        return true;
    }

    void ManagePositions()
    {
        JsonNode auto = ReadJson("hkb_auto_sltp.json");
        var map = File.Exists(Path.Combine(Bridge, "hkb_symbol_map.txt"))
            ? File.ReadAllLines(Path.Combine(Bridge, "hkb_symbol_map.txt")).Select(l => l.Split('=')).Where(f => f.Length == 2)
                  .GroupBy(f => f[0]).ToDictionary(g => g.Key, g => g.First()[1])
            : new Dictionary<string, string>();
        foreach (var p in Acc.Open.ToList())
        {
            if (!Quotes.TryGetValue(p.Symbol, out var q) || q.Bid <= 0) continue;
            double px = ClosePrice(p, q), dir = p.Type == "BUY" ? 1 : -1;
            if ((px - p.Mae) * dir < 0) p.Mae = px;
            if ((px - p.Mfe) * dir > 0) p.Mfe = px;
            // AUTO SL/TP: a position without a stop gets the symbol's saved SL/TP (in points),
            // looked up by its own name, its name mapped by hkb_symbol_map.txt, or without suffix.
            if (auto?["enabled"]?.GetValue<bool>() == true && p.Sl == 0)
            {
                string key = new[] { p.Symbol, map.GetValueOrDefault(p.Symbol), p.Symbol.Split('.')[0] }
                    .FirstOrDefault(k => k != null && auto[k + "_sl"] != null);
                if (key != null)
                {
                    double sl = auto[key + "_sl"].GetValue<double>(), tp = auto[key + "_tp"]?.GetValue<double>() ?? 0;
                    if (sl > 0) p.Sl = p.InitialSl = p.Open - dir * sl * q.Point;
                    if (tp > 0 && p.Tp == 0) p.Tp = p.Open + dir * tp * q.Point;
                }
            }
            if (p.Sl > 0 && (px - p.Sl) * dir <= 0 || p.Tp > 0 && (px - p.Tp) * dir >= 0) ClosePosition(p, p.Lots);
        }
    }

    JsonNode ReadJson(string name)
    {
        try { return JsonNode.Parse(File.ReadAllText(Path.Combine(Bridge, name))); } catch { return null; }
    }
    JsonNode RiskSettings() => ReadJson("hkb_risk_settings.json");
    static bool Flag(JsonNode s, string k, bool def = false) => s?[k] is JsonNode v ? v.GetValue<bool>() : def;
    static double Val(JsonNode s, string k, double def) => s?[k] is JsonNode v ? v.GetValue<double>() : def;

    // The limits of hkb_risk_settings.json (the app's risk_settings.json) on today's result,
    // counting open positions at the market.
    void CheckRisk()
    {
        var s = RiskSettings();
        if (s == null || Acc.Halted) return;
        double pnl = Acc.DailyPnl + Acc.Open.Sum(Floating);
        Acc.PeakPnl = Math.Max(Acc.PeakPnl, pnl);
        string reason =
            Flag(s, "daily_loss_enabled") && pnl <= -Val(s, "daily_loss_limit", 100) ? $"Daily loss limit reached ({pnl:0.00})" :
            Flag(s, "daily_profit_enabled") && pnl >= Val(s, "daily_profit_target", 200) ? $"Daily profit target reached ({pnl:0.00})" :
            Flag(s, "max_losing_streak_enabled") && Streak() >= Val(s, "max_losing_streak", 3) ? $"Losing streak limit reached ({Streak()})" :
            Flag(s, "trailing_loss_enabled") && Acc.PeakPnl - pnl >= Val(s, "trailing_loss_amount", 50) ? $"Trailing loss limit reached ({Acc.PeakPnl - pnl:0.00})" :
            null;
        if (reason != null) Halt(reason, Flag(s, "close_positions_on_limit", true));
    }

    void Halt(string reason, bool close)
    {
        if (close) foreach (var p in Acc.Open.ToList()) ClosePosition(p, p.Lots);
        if (Acc.Halted) return;
        Acc.Halted = true; Acc.HaltedAt = Now; Acc.HaltReason = reason;
        _haltTime = DateTime.UtcNow;
        Console.WriteLine($"[ea {Login}] HALT: {reason}");
    }

    int Streak() => Acc.Closed.AsEnumerable().Reverse().TakeWhile(d => d.Profit < 0).Count();

    /// <summary>
    /// Commission and swap are always written as 0 here, while on an MT5 account the broker may
    /// charge both on a position.
    /// </summary>
    JsonObject TradeJson(Position p) => new()
    {
        ["account"] = Login, ["ticket"] = p.Ticket, ["symbol"] = p.Symbol, ["type"] = p.Type, ["volume"] = p.Lots,
        ["open_time"] = p.OpenTime, ["close_time"] = p.CloseTime ?? "", ["open_price"] = p.Open, ["close_price"] = p.Close,
        ["sl"] = p.Sl, ["tp"] = p.Tp, ["profit"] = p.CloseTime != null ? p.Profit : Floating(p), ["commission"] = 0, ["swap"] = 0,
        ["status"] = p.CloseTime != null ? "closed" : "open", ["comment"] = p.Comment,
        ["initial_sl"] = p.InitialSl, ["mae_price"] = p.Mae, ["mfe_price"] = p.Mfe, ["mae_partial"] = p.Partial, ["value_per_point"] = p.Vpp,
    };

    void Write(string path, string text)
    {
        if (_written.TryGetValue(path, out var old) && old == text && File.Exists(path)) return;
        Stub.WriteAtomic(path, text);
        _written[path] = text;
    }

    void WriteFiles()
    {
        double equity = Math.Round(Equity, 2);
        Write(Path.Combine(Bridge, "hkb_daily_stats.json"), new JsonObject
        {
            ["account"] = Login, ["date"] = Acc.Date, ["daily_pnl"] = Math.Round(Acc.DailyPnl, 2), ["total_trades"] = Acc.Trades,
            ["consecutive_losses"] = Streak(), ["balance"] = Math.Round(Acc.Balance, 2), ["equity"] = equity,
            ["company"] = Company, ["currency"] = Ccy,
        }.ToJsonString());
        Write(Path.Combine(Bridge, "hkb_trades.json"), new JsonArray(Acc.Closed.Concat(Acc.Open).Select(p => (JsonNode)TradeJson(p)).ToArray()).ToJsonString());
        Write(Path.Combine(Bridge, "history", Acc.Date + ".json"), new JsonObject
        {
            ["account"] = Login.ToString(Stub.Inv), ["date"] = Acc.Date, ["balance"] = Math.Round(Acc.Balance, 2), ["equity"] = equity,
            ["daily_pnl"] = Math.Round(Acc.DailyPnl, 2), ["deposits"] = 0, ["withdrawals"] = 0, ["trades"] = Acc.Trades,
        }.ToJsonString());
        if (Acc.Halted || File.Exists(Path.Combine(Bridge, "hkb_risk_halt_ea.json")))
            Write(Path.Combine(Bridge, "hkb_risk_halt_ea.json"), new JsonObject
            {
                ["account"] = Login, ["halted"] = Acc.Halted, ["halted_at"] = Acc.HaltedAt, ["reason"] = Acc.HaltReason,
                ["positions_flat"] = Acc.Open.Count == 0,
            }.ToJsonString());
        Write(Path.Combine(State, "account.json"), JsonSerializer.Serialize(Acc, Opt));
    }
}

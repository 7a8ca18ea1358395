// Stand-in for the copier side of the CybeNo EA, in %APPDATA%/MetaQuotes/Terminal/Common/Files/
// CybeNo/copier/. It follows control.txt (enabled, kill_seq) and its own config_<login>.txt:
// a MASTER writes heartbeat_<login>.txt every tick ("t=<tick ms>", then its company, currency, balance,
// "S|symbol|bid|ask|point|vpp" and "P|ticket|symbol|type|lots|open|sl|tp|open tick" rows: how
// followers see it); a FOLLOWER writes preflight_<login>.txt from its own symbol table against the
// master's, copies the master's positions while enabled, and logs latency_<login>.csv and
// pending_<login>.txt (stops it could not set yet).
using System.Text;

sealed class Copier
{
    readonly Ea _ea;
    long _killSeq = -1, _lastPreflight;
    static string CopierDir => Path.Combine(Stub.AppData, "MetaQuotes", "Terminal", "Common", "Files", "CybeNo", "copier");
    static long Tick64 => Environment.TickCount64;

    internal Copier(Ea ea) => _ea = ea;

    static Dictionary<string, string> KeyValues(string path)
    {
        var d = new Dictionary<string, string>();
        try
        {
            foreach (var l in File.ReadAllLines(path))
                if (l.IndexOf('=') is > 0 and var i) d[l[..i]] = l[(i + 1)..];
        }
        catch { }
        return d;
    }

    internal void Tick()
    {
        var ctl = KeyValues(Path.Combine(CopierDir, "control.txt"));
        var cfg = KeyValues(Path.Combine(CopierDir, $"config_{_ea.Login}.txt"));
        string role = cfg.GetValueOrDefault("role", "OFF");
        long kill = long.TryParse(ctl.GetValueOrDefault("kill_seq"), out var k) ? k : 0;
        bool killed = _killSeq >= 0 && kill > _killSeq;
        _killSeq = kill;
        if (role == "MASTER")
        {
            var b = new StringBuilder($"t={Tick64}\ncompany={_ea.Company}\nccy={_ea.Ccy}\nbalance={_ea.Acc.Balance.ToString(Stub.Inv)}\n");
            foreach (var (s, q) in _ea.Quotes) b.Append(Row("S", s, q.Bid, q.Ask, q.Point, q.Vpp));
            foreach (var p in _ea.Acc.Open) b.Append(Row("P", p.Ticket, p.Symbol, p.Type, p.Lots, p.Open, p.Sl, p.Tp, p.OpenTick));
            Stub.WriteAtomic(Path.Combine(CopierDir, $"heartbeat_{_ea.Login}.txt"), b.ToString());
        }
        if (role != "FOLLOWER") return;
        long master = long.TryParse(cfg.GetValueOrDefault("master"), out var m) ? m : 0;
        var copies = _ea.Acc.Open.Where(p => p.MasterTicket != 0).ToList();
        if (killed)
            foreach (var p in copies) if (_ea.ClosePosition(p, p.Lots)) Log(p.MasterTicket, p, 0, 0, 0, "KILLED");
        var mf = ReadMaster(master, out var head, out var syms, out var pos);
        var rows = Preflight(cfg, master, mf, head, syms);
        if (ctl.GetValueOrDefault("enabled") == "1" && mf == "" && !killed) Copy(cfg, pos, rows, Tick64 - (long)D(head.GetValueOrDefault("t", "0")));
    }

    static string Row(params object[] f) =>
        string.Join("|", f.Select(x => x is double d ? d.ToString("0.########", Stub.Inv) : Convert.ToString(x, Stub.Inv))) + "\n";

    // "" when the master's heartbeat is usable, else the reason.
    static string ReadMaster(long master, out Dictionary<string, string> head, out Dictionary<string, Quote> syms, out List<string[]> pos)
    {
        head = new(); syms = new(StringComparer.OrdinalIgnoreCase); pos = new();
        string path = Path.Combine(CopierDir, $"heartbeat_{master}.txt");
        if (master <= 0) return "no master configured";
        if (!File.Exists(path)) return $"master {master} not running";
        foreach (var l in File.ReadAllLines(path))
        {
            var f = l.Split('|');
            if (f[0] == "S" && f.Length >= 6) syms[f[1]] = new Quote(D(f[2]), D(f[3]), D(f[4]), D(f[5]));
            else if (f[0] == "P" && f.Length >= 9) pos.Add(f);
            else if (l.IndexOf('=') is > 0 and var i) head[l[..i]] = l[(i + 1)..];
        }
        return Tick64 - (long)D(head.GetValueOrDefault("t", "0")) > 5000 ? $"master {master} heartbeat stale" : "";
    }

    static double D(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float, Stub.Inv, out var v) ? v : 0;

    sealed record Pf(string FSym, string Status, double LotsPer1, double Fx);

    Dictionary<string, Pf> Preflight(Dictionary<string, string> cfg, long master, string error,
                                     Dictionary<string, string> head, Dictionary<string, Quote> syms)
    {
        var res = new Dictionary<string, Pf>(StringComparer.OrdinalIgnoreCase);
        string mccy = head.GetValueOrDefault("ccy", ""), mco = head.GetValueOrDefault("company", "");
        double fx = 1;
        if (error == "" && mccy != _ea.Ccy)
        {
            // The master's money in the follower's currency, from the follower's own quotes.
            fx = _ea.Quotes.TryGetValue(mccy + _ea.Ccy, out var d) && d.Bid > 0 ? d.Bid
               : _ea.Quotes.TryGetValue(_ea.Ccy + mccy, out var r) && r.Bid > 0 ? 1 / r.Bid : 0;
            if (fx == 0) error = $"no {mccy}{_ea.Ccy} quote for the currency conversion";
        }
        bool cross = mco != _ea.Company;
        string req = cfg.GetValueOrDefault("risk_eq", "AUTO");
        bool riskEq = req == "ON" || req == "AUTO" && cross;
        var map = cfg.GetValueOrDefault("map", "").Split(';').Select(e => e.Split('>')).Where(e => e.Length == 2)
                     .GroupBy(e => e[0], StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
        string mode = cfg.GetValueOrDefault("lot_mode", "MULT");
        double lotValue = D(cfg.GetValueOrDefault("lot_value", "1")), mbal = D(head.GetValueOrDefault("balance", "0"));
        var b = new StringBuilder($"t={Tick64}\nmaster={master}\nerror={error}\ncompany={_ea.Company}\nccy={_ea.Ccy}\n" +
                                  $"master_company={mco}\nmaster_ccy={mccy}\nfx={fx.ToString("0.########", Stub.Inv)}\ncross={(cross ? 1 : 0)}\nrisk_eq={(riskEq ? 1 : 0)}\n");
        if (error == "")
            foreach (var (ms, mq) in syms.OrderBy(s => s.Key, StringComparer.Ordinal))
            {
                string how, fs;
                if (map.TryGetValue(ms, out fs)) how = "map";
                else if (_ea.Quotes.ContainsKey(ms)) (how, fs) = ("same", ms);
                else
                {
                    fs = _ea.Quotes.Keys.FirstOrDefault(k => k.Split('.')[0].Equals(ms.Split('.')[0], StringComparison.OrdinalIgnoreCase)) ?? ms;
                    how = fs == ms ? "none" : "suffix";
                }
                _ea.Quotes.TryGetValue(fs, out var fq);
                string status = fq == null ? "NOT FOUND" : fq.Bid <= 0 ? "MARKET CLOSED" : "OK";
                double ratio = fq != null && fq.Vpp > 0 ? mq.Vpp * fx / fq.Vpp : 0;
                double per1 = mode == "BALANCE" && mbal > 0 ? _ea.Acc.Balance / (mbal * fx) * lotValue : lotValue;
                if (riskEq && mode != "FIXED") per1 *= ratio;
                string note = mode == "FIXED" ? "fixed lots" : riskEq ? "risk-equivalent" : "";
                b.Append(Row("R", ms, fs, how, status, mq.Vpp, fq?.Vpp ?? 0, ratio, per1, mq.Bid, fq?.Bid ?? 0, note));
                res[ms] = new Pf(fs, status, per1, fx);
            }
        if (Tick64 - _lastPreflight >= 1000)
        {
            _lastPreflight = Tick64;
            Stub.WriteAtomic(Path.Combine(CopierDir, $"preflight_{_ea.Login}.txt"), b.ToString());
        }
        return res;
    }

    readonly HashSet<long> _seen = new();
    readonly Dictionary<long, string> _pendingSince = new();

    // snap: how old the master's state is that this pass acts on (the latency of closes and changes).
    void Copy(Dictionary<string, string> cfg, List<string[]> pos, Dictionary<string, Pf> rows, long snap)
    {
        double maxSlip = D(cfg.GetValueOrDefault("max_slip_pts", "30")), maxAge = D(cfg.GetValueOrDefault("max_age_ms", "1000"));
        var live = pos.ToDictionary(f => long.Parse(f[1], Stub.Inv));
        foreach (var p in _ea.Acc.Open.Where(p => p.MasterTicket != 0 && !live.ContainsKey(p.MasterTicket)).ToList())
            if (_ea.ClosePosition(p, p.Lots)) Log(p.MasterTicket, p, 0, 0, snap, "CLOSED");
        var pending = new StringBuilder("ticket|symbol|be|sl|tp|follower_symbol|since\n");
        foreach (var (mt, f) in live)
        {
            string msym = f[2], type = f[3];
            double mlots = D(f[4]), mopen = D(f[5]), msl = D(f[6]), mtp = D(f[7]);
            var copy = _ea.Acc.Open.FirstOrDefault(p => p.MasterTicket == mt);
            if (copy == null)
            {
                if (!_seen.Add(mt)) continue;
                long age = Tick64 - (long)D(f[8]);
                if (!rows.TryGetValue(msym, out var r) || r.Status != "OK") { Log(mt, null, mopen, 0, age, "SKIPPED symbol " + (r?.Status ?? "NOT FOUND")); continue; }
                if (age > maxAge) { Log(mt, null, mopen, 0, age, $"SKIPPED age {age} ms"); continue; }
                var q = _ea.Quotes[r.FSym];
                double slip = Math.Abs((type == "BUY" ? q.Ask : q.Bid) - mopen) / q.Point;
                if (slip > maxSlip) { Log(mt, null, mopen, slip, age, $"REJECTED slippage {slip:0} pts"); continue; }
                double lots = Ea.Lots(cfg.GetValueOrDefault("lot_mode") == "FIXED" ? r.LotsPer1 : mlots * r.LotsPer1);
                if (lots < 0.01) { Log(mt, null, mopen, slip, age, "SKIPPED lots below 0.01"); continue; }
                copy = _ea.OpenPosition(r.FSym, type, lots, 0, 0, mt, "copy #" + mt);
                copy.MasterLots = mlots;
                Log(mt, copy, mopen, slip, Tick64 - (long)D(f[8]), "FILLED");
            }
            else if (mlots < copy.MasterLots - 1e-9)
            {
                // The master closed part of its position: close the same share of the copy.
                double part = Ea.Lots(copy.Lots * (copy.MasterLots - mlots) / copy.MasterLots);
                copy.MasterLots = mlots;
                if (part >= 0.01 && _ea.ClosePosition(copy, part)) Log(mt, copy, mopen, 0, snap, $"PARTIAL {part:0.00}");
            }
            // Stops: a master stop at its entry is breakeven (the copy's own entry); a stop the
            // copy's market has already passed cannot be set yet and waits in pending_<login>.txt.
            bool be = msl != 0 && Math.Abs(msl - mopen) < 1e-9;
            double sl = be ? copy.Open : msl, tp = mtp, dir = type == "BUY" ? 1 : -1;
            if (sl == copy.Sl && tp == copy.Tp) continue;
            var cq = _ea.Quotes[copy.Symbol];
            double px = type == "BUY" ? cq.Bid : cq.Ask;
            if ((sl == 0 || (px - sl) * dir > 0) && (tp == 0 || (tp - px) * dir > 0))
            {
                copy.Sl = sl; copy.Tp = tp;
                if (copy.InitialSl == 0) copy.InitialSl = sl;
                _pendingSince.Remove(mt);
                Log(mt, copy, mopen, 0, snap, "MODIFIED" + (be ? " BE" : ""));
            }
            else
            {
                string since = _pendingSince.TryGetValue(mt, out var s0) ? s0 : _pendingSince[mt] = DateTime.Now.ToString("HH:mm:ss");
                pending.Append(Row("W", mt, msym, be ? "BE" : "", sl, tp, copy.Symbol, "since " + since).TrimEnd('\n') + "\n");
            }
        }
        Stub.WriteAtomic(Path.Combine(CopierDir, $"pending_{_ea.Login}.txt"), pending.ToString());
    }

    // latency_<login>.csv: time ms, follower, master ticket, follower ticket, symbol, type, lots,
    // master price, follower price, slippage points, latency ms, status.
    void Log(long mt, Position p, double mprice, double slip, long latency, string status)
    {
        string path = Path.Combine(CopierDir, $"latency_{_ea.Login}.csv");
        Directory.CreateDirectory(CopierDir);
        if (!File.Exists(path)) File.WriteAllText(path, "time,follower,master_ticket,follower_ticket,symbol,type,lots,master_price,follower_price,slip_pts,latency_ms,status\n");
        File.AppendAllText(path, string.Join(",", DateTimeOffset.Now.ToUnixTimeMilliseconds(), _ea.Login, mt, p?.Ticket ?? 0, p?.Symbol ?? "",
            p?.Type ?? "", (p?.Lots ?? 0).ToString(Stub.Inv), mprice.ToString(Stub.Inv), (p?.Open ?? 0).ToString(Stub.Inv), slip.ToString("0", Stub.Inv), latency, status) + "\n");
        Console.WriteLine($"[copier {_ea.Login}] master #{mt}: {status}");
    }
}

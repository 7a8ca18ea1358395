// Stand-in for MetaTrader 5 terminals with the CybeNo Expert Advisor attached (hosts this machine
// lacks). "start" plays one terminal: the data folder %APPDATA%/MetaQuotes/Terminal/<id>/ with
// origin.txt (or a portable install), a process named terminal64 running from the install folder,
// the focused chart that stubs/user32 reports, and the EA loop (Ea.cs, Copier.cs) for as long as
// that process lives. The other commands change what the running stand-in sees:
//   start LOGIN BROKER [--balance N] [--ccy USD] [--company NAME] [--portable] [--chart SYM TF]
//   chart LOGIN SYMBOL TF      focus terminal LOGIN on the chart SYMBOL,TF
//   blur                       focus another application
//   price LOGIN SYMBOL BID ASK [POINT [VALUE_PER_POINT]]   set a quote in LOGIN's symbol table
//   stop LOGIN                 close the terminal
// State lives in $MT5STUB_DIR (default $XDG_CONFIG_HOME/mt5stub, else ~/.config/mt5stub).
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

static class Stub
{
    internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    internal static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    internal static string Dir => Path.GetFullPath(Environment.GetEnvironmentVariable("MT5STUB_DIR") is { Length: > 0 } d
        ? d : Path.Combine(AppData, "mt5stub"));
    internal static string TermDir(string login) => Path.Combine(Dir, login);

    internal static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string tmp = path + ".stub.tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, path, true);
    }

    static int Main(string[] a)
    {
        Thread.CurrentThread.CurrentCulture = Inv;
        switch (a.Length > 0 ? a[0] : "")
        {
            case "start" when a.Length >= 3: return Start(a);
            case "chart" when a.Length == 4: return Chart(a[1], a[2], a[3]);
            case "blur": File.Delete(Path.Combine(Dir, "foreground")); return 0;
            case "price" when a.Length >= 5: return Price(a);
            case "stop" when a.Length == 2:
                if (ReadPid(a[1]) is int pid) Process.GetProcessById(pid).Kill();
                return 0;
        }
        Console.Error.WriteLine("usage: mt5stub start LOGIN BROKER [--balance N] [--ccy USD] [--company NAME] [--portable] [--chart SYM TF]\n" +
                                "       mt5stub chart LOGIN SYMBOL TF | blur | price LOGIN SYMBOL BID ASK [POINT [VPP]] | stop LOGIN");
        return 2;
    }

    static string Opt(string[] a, string name, string def)
    {
        int i = Array.IndexOf(a, name);
        return i > 0 && i + 1 < a.Length ? a[i + 1] : def;
    }

    internal static int? ReadPid(string login)
    {
        try
        {
            int pid = int.Parse(File.ReadAllText(Path.Combine(TermDir(login), "pid")).Trim());
            return Process.GetProcessById(pid).HasExited ? null : pid;
        }
        catch { return null; }
    }

    static int Start(string[] a)
    {
        string login = a[1], broker = a[2];
        bool portable = a.Contains("--portable");
        string install = Path.Combine(Dir, "install", broker + " MetaTrader 5");
        Directory.CreateDirectory(install);
        string exe = Path.Combine(install, "terminal64");
        string src = Environment.GetEnvironmentVariable("MT5STUB_TERMINAL64") ?? Path.Combine(AppContext.BaseDirectory, "terminal64");
        File.Copy(src, exe, true);

        // A portable terminal keeps MQL5\Files beside the exe; an installed one gets a data folder
        // named by a hash of its install folder, holding origin.txt (UTF-16) that names the folder.
        string files;
        if (portable) files = Path.Combine(install, "MQL5", "Files");
        else
        {
            string id = Convert.ToHexString(MD5.HashData(Encoding.Unicode.GetBytes(install.ToUpperInvariant())));
            string data = Path.Combine(AppData, "MetaQuotes", "Terminal", id);
            files = Path.Combine(data, "MQL5", "Files");
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(data, "origin.txt"), install, Encoding.Unicode);
        }
        Directory.CreateDirectory(Path.Combine(files, "CybeNo", "in"));

        var term = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
        string td = TermDir(login);
        Directory.CreateDirectory(td);
        File.WriteAllText(Path.Combine(td, "pid"), term.Id.ToString(Inv));
        File.WriteAllText(Path.Combine(td, "files"), files);
        File.WriteAllText(Path.Combine(td, "broker"), broker);
        if (!File.Exists(Path.Combine(td, "symbols.txt"))) File.WriteAllText(Path.Combine(td, "symbols.txt"), "");
        int ci = Array.IndexOf(a, "--chart");
        SetChart(login, term.Id, ci > 0 ? a[ci + 1] : "EURUSD", ci > 0 ? a[ci + 2] : "H1", focus: ci > 0);

        var ea = new Ea(long.Parse(login, Inv), Path.Combine(files, "CybeNo"), files, td,
                        double.Parse(Opt(a, "--balance", "10000"), Inv), Opt(a, "--ccy", "USD"), Opt(a, "--company", broker));
        var copier = new Copier(ea);
        Console.WriteLine($"terminal {login} ({broker}) pid {term.Id}, files {files}");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { if (!term.HasExited) term.Kill(); } catch { } };
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; try { term.Kill(); } catch { } };
        // The EA lives inside the terminal: when the terminal is closed (or killed) it stops.
        while (!term.HasExited)
        {
            try { ea.Tick(); copier.Tick(); }
            catch (Exception ex) { Console.Error.WriteLine("[mt5stub] " + ex.Message); }
            Thread.Sleep(100);
        }
        File.Delete(Path.Combine(Dir, "window_" + term.Id));
        Console.WriteLine($"terminal {login} closed");
        return 0;
    }

    static void SetChart(string login, int pid, string sym, string tf, bool focus)
    {
        string broker = File.ReadAllText(Path.Combine(TermDir(login), "broker"));
        WriteAtomic(Path.Combine(Dir, "window_" + pid), $"{sym},{tf} - {broker}-Demo - MetaTrader 5\n");
        if (focus) WriteAtomic(Path.Combine(Dir, "foreground"), pid + "\n");
    }

    static int Chart(string login, string sym, string tf)
    {
        if (ReadPid(login) is not int pid) { Console.Error.WriteLine($"terminal {login} is not running"); return 1; }
        SetChart(login, pid, sym, tf, focus: true);
        return 0;
    }

    // symbols.txt: "SYMBOL BID ASK POINT VALUE_PER_POINT" per line. Point and value per point (of 1
    // lot) keep their earlier values; a new symbol's point is the last digit of the bid as written
    // ("1.08500" → 0.00001), its value per point 1.
    static int Price(string[] a)
    {
        string path = Path.Combine(TermDir(a[1]), "symbols.txt");
        string sym = a[2].ToUpperInvariant(), bid = a[3];
        int dot = bid.IndexOf('.');
        var lines = File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).ToList() : new List<string>();
        string[] old = lines.Select(l => l.Split(' ')).FirstOrDefault(f => f[0] == sym && f.Length >= 5);
        lines.RemoveAll(l => l.Split(' ')[0] == sym);
        string point = a.Length > 5 ? a[5] : old?[3] ?? (dot < 0 ? "1" : (1 / Math.Pow(10, bid.Length - dot - 1)).ToString("0.##########", Inv));
        string vpp = a.Length > 6 ? a[6] : old?[4] ?? "1";
        lines.Add($"{sym} {bid} {a[4]} {point} {vpp}");
        WriteAtomic(path, string.Join("\n", lines) + "\n");
        return 0;
    }
}

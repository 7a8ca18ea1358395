/*
 * Finds running MetaTrader 5 terminals, maps each to its data folder, broker name and login, and
 * loads two risk settings from JSON. ScanRunningTerminals collects process IDs with their
 * executable folders and hands them to TerminalIdentity.MapRunning. GetTerminalCache keeps that
 * map for TerminalCacheLifetime, and the lookup helpers all read through it: focused terminal,
 * default folder, bridge paths, broker label and display names. A terminal started after the last
 * scan is picked up early when GetFocusedTerminal forces a rescan. The per-terminal queue and
 * result paths are built from a terminal's files folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;

partial class MainForm : Form
{
    private NotifyIcon _trayIcon;
    /// <summary>
    /// Marked volatile so a write on one thread is seen by reads on another without a lock.
    /// </summary>
    private volatile bool _armed = false;
    private Panel _accentStrip;
    private Label _lblArmed;
    private Button _btnToggle;

    // ── Tray / auto-start ────────────────────────────────────────────
    private static Bitmap _trayBitmap;
    /// <summary>
    /// Registry path of the Windows Run key, given relative to a hive.
    /// </summary>
    private const string AutoStartRegKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string AppName = "CybeNo";

    // ── Alert state ──────────────────────────────────────────────────
    private Form _riskNotificationPopup;

    // ── Dragging state ───────────────────────────────────────────────
    private Point _dragOrigin;
    private bool _isDragging = false;
    private Panel _titleBarPanel;

    // ── Color palette ────────────────────────────────────────────────
    private static readonly Color Amber;
    private static readonly Color Green;
    private static readonly Color Dim;
    private static readonly Color BgPanel;
    private static readonly Color Blue;
    private static readonly Color Red;

    // ── Risk settings UI controls (live on the MainForm) ────────────
    private NumericUpDown _nudLot;
    private NumericUpDown _nudSL;
    private NumericUpDown _nudTP;
    private RichTextBox  _rtbLog;
    private Button       _btnAutoSize;
    private bool         _clickSlEnabled;

    private Button _btnSymMap;
    private Label  _autoLotOverlay;
    private Label  _autoSLOverlay;

    // ── Dashboard panel ─────────────────────────────────────────────
    private Label _lblLatencyVal;
    private Label _lblTradesVal;
    private Label _lblMt5Status;
    private Label _lblSyncStatus;
    private System.Windows.Forms.Timer _firebaseTimer;
    private System.Windows.Forms.Timer _historySyncTimer;
    private Label _lblDashboardStatus;
    private Label _lblDashboardHeader;
    private Label _lblBrokerStatus;
    private bool _isDevMode;

    // ── MT5 lock state ──────────────────────────────────────────────
    private bool _killMt5TimerStarted = false;
    private bool _stepAwayPending = false;
    private bool _mt5Locked = false;
    private System.Threading.Timer _mt5LockWatcher;

    // ── Hotkey IDs ────────────────────────────────────────────────────
    private const int HK_BUY = 1;
    private const int HK_SELL = 2;
    private const int HK_BREAKEVEN = 3;
    private const int HK_HALF_CLOSE = 4;
    private const int HK_CLOSE_SYMBOL = 5;
    private const int HK_FLATTEN_ALL = 6;
    /// <summary>
    /// Combines MOD_CONTROL, MOD_ALT and MOD_NOREPEAT: 0x0002 | 0x0001 | 0x4000 = 0x4003, so
    /// holding the keys down does not fire the hotkey again.
    /// </summary>
    private const uint MOD_CTRL_ALT = 0x0002 | 0x0001 | 0x4000;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    // ── Version ───────────────────────────────────────────────────────
    internal static readonly string APP_VERSION;

    // ── Auto-updater state ────────────────────────────────────────────
    private Panel _updateBanner;
    private static readonly string UpdateDismissFile;
    internal bool IntegrityFailedNeedsUpdate { get; set; }

    // ── Risk Manager state ────────────────────────────────────────────
    private bool _riskHalted;
    private int _haltClearCount;
    private bool _alertShownForCurrentHalt;
    private Button _btnRisk;
    private Button _btnStepAway;
    private Label _lblRiskLossBar;
    private Label _lblRiskProfitBar;
    private Panel _riskBarsPanel;
    private double _lastKnownPnl;
    private int _lastKnownTrades;
    private int _lastKnownStreak;
    private RiskManagerForm _riskManagerForm;

    // ── Trade Journal ─────────────────────────────────────────────────
    private JournalForm _journalForm;
    private Button _btnJournal;
    private bool _journalBeforeDone;
    private bool _requireJournalBeforeTrade;
    private bool _journalStartupChecked;

    // ── Trial state ─────────────────────────────────────────────────────
    private readonly int _trialDaysLeft;
    private Label _lblTrialBanner;
    private Label _lblTrialWatermark;
    private System.Windows.Forms.Timer _trialFlashTimer;
    private int _tradeCount;
    private bool _mt5Focused;
    private long _currentLogin = 0;
    private bool _suppressSettingsSave = false;
    private Panel _settingsRow;

    // ── Symbol ──────────────────────────────────────────────────────────
    private Label _lblSettingsSymbol;
    private System.Windows.Forms.Timer _symTimer;
    private bool _autoSltpEnabled;
    private Button _btnAutoSltp;
    private string _focusedBrokerName;
    private Panel _terminalsPanel;
    private Button _btnCopier;
    private Label _lblCopierState;
    private FlowLayoutPanel _terminalsFlow;
    private bool _brokerChangedInThisPoll;
    private Panel _headerPanel;

    // ── Terminal detection ─────────────────────────────────────────────
    private static Dictionary<uint, TerminalInfo> _terminalCache;
    private static DateTime _terminalCacheTime;
    private static readonly TimeSpan TerminalCacheLifetime;

    /// <summary>
    /// Only processes named terminal64 are considered. A process whose main module can't be read,
    /// for example because it exited or access is denied, is skipped by the empty catch rather than
    /// failing the scan.
    /// </summary>
    private static Dictionary<uint, TerminalInfo> ScanRunningTerminals() {
        string dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MetaQuotes", "Terminal"
        );
        var live = new List<(uint pid, string exeDir)>();
        foreach (var proc in Process.GetProcessesByName("terminal64")) {
            try {
                string path = proc.MainModule?.FileName;
                if (path == null) continue;
                // A path with no directory part is recorded as an empty string, so every live
                // entry carries a non-null folder.
                live.Add(((uint)proc.Id, Path.GetDirectoryName(path) ?? ""));
            } catch { }
        }
        return TerminalIdentity.MapRunning(dataRoot, live);
    }

    /// <summary>
    /// The map is rebuilt only when it is older than TerminalCacheLifetime. Setting
    /// _terminalCacheTime to DateTime.MinValue makes the next call rescan, which GetFocusedTerminal
    /// relies on.
    /// </summary>
    private static Dictionary<uint, TerminalInfo> GetTerminalCache() {
        if (DateTime.UtcNow - _terminalCacheTime > TerminalCacheLifetime) {
            _terminalCache     = ScanRunningTerminals();
            _terminalCacheTime = DateTime.UtcNow;
        }
        return _terminalCache;
    }

    /// <summary>
    /// The third value is true whenever the foreground process passed the name test, even if no
    /// folder was found. So (null, null, true) means a terminal-named window that could not be
    /// mapped, and (null, null, false) means some other window or a failed lookup.
    /// </summary>
    private static (string filesFolder, string brokerName, bool foundTerminal) GetFocusedTerminal()
    {
        IntPtr hwnd = GetForegroundWindow();
        GetWindowThreadProcessId(hwnd, out uint pid);
        try {
            var proc = Process.GetProcessById((int)pid);
            // Check if it's an MT5 terminal instance first
            if (proc.ProcessName.IndexOf("terminal", StringComparison.OrdinalIgnoreCase) < 0)
                return (null, null, false); // Found nothing
                
            if (GetTerminalCache().TryGetValue(pid, out var info))
                return (info.FilesFolder, info.BrokerName, true);
            // Terminal just opened — PID not yet in cache, force rescan
            _terminalCacheTime = DateTime.MinValue;
            // At most one forced rescan per call, so a process that never maps costs one extra
            // scan each time it is focused.
            if (GetTerminalCache().TryGetValue(pid, out var fresh))
                return (fresh.FilesFolder, fresh.BrokerName, true);
            return (null, null, true); // Found terminal but couldn't index
        } catch {
            return (null, null, false);
        }
    }

    // Login per files folder, cached for 3 seconds.
    private static readonly Dictionary<string, (long Login, DateTime timestamp)> _loginCache =
        new();

    /// <summary>
    /// Each folder's login is re-read once its cached value is three seconds old. Read at t=0,
    /// calls at t=1 and t=2.9 return the cached login, while a call at t=3.2 reads again and
    /// restamps the entry.
    /// </summary>
    private static long GetTerminalLogin(string filesFolder) {
        if (_loginCache.TryGetValue(filesFolder, out var cached)
            && DateTime.UtcNow - cached.timestamp < TimeSpan.FromSeconds(3))
            return cached.Login;

        long login = TerminalIdentity.ReadLogin(filesFolder);
        _loginCache[filesFolder] = (login, DateTime.UtcNow);
        return login;
    }

    // Finds the TerminalInfo whose FilesFolder matches the given path (case-insensitive).
    // Returns null if no MT5 terminal is currently running with that folder.
    private static TerminalInfo FindRunningTerminal(string filesFolder)
    {
        if (string.IsNullOrEmpty(filesFolder)) return null;
        return GetTerminalCache().Values
                 .FirstOrDefault(t => t.FilesFolder.Equals(filesFolder,
                                                          StringComparison.OrdinalIgnoreCase));
    }

    // ── Display name helpers ────────────────────────────────────────────

    private static string TerminalDisplayName(TerminalInfo t) =>
        TerminalIdentity.DisplayName(t, GetTerminalLogin(t.FilesFolder), GetTerminalCache().Values);

    /// <summary>
    /// Compared case-insensitively against the running folders by PickDefaultTerminalFolder.
    /// </summary>
    private static string _lastFocusedFilesFolderStatic;

    // Picks the MT5 files folder to use on startup when no saved pick exists.
    // Exactly one MT5 terminal running → use it. Otherwise the last focused
    // folder if it is still running, else null.
    private static string PickDefaultTerminalFolder() {
        // Folders are deduplicated, so two terminal processes sharing one data folder count as
        // one. With PIDs 100 and 200 both on the same folder, Count is 1 and that folder is
        // returned.
        var folders = GetTerminalCache().Values
            .Select(v => v.FilesFolder).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (folders.Count == 1)
            return folders[0];
        if (_lastFocusedFilesFolderStatic != null &&
            folders.Any(f => f.Equals(_lastFocusedFilesFolderStatic, StringComparison.OrdinalIgnoreCase)))
            return _lastFocusedFilesFolderStatic;
        return null;
    }

    // Returns distinct CybeNo folder paths of the running terminals
    private static List<string> GetAllRunningCybeNoPaths()
    {
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths  = new List<string>();
        foreach (var (_, t) in GetTerminalCache()) {
            // The bridge subfolder is named after the app, so changing AppName also moves the
            // folder every terminal reads from.
            string bridgePath = Path.Combine(t.FilesFolder, AppName);
            if (unique.Add(bridgePath)) paths.Add(bridgePath);
        }
        return paths;
    }

    // Shows the broker of the single running MT5, or all running brokers joined with ", ".
    private void UpdateBrokerLabel()
    {
        if (_lblBrokerStatus == null) return;

        var cache = GetTerminalCache();
        if (cache.Count == 0) {
            _lblBrokerStatus.Text      = "⚙ no MT5 running";
            _lblBrokerStatus.ForeColor = Dim;
        } else if (cache.Count == 1) {
            var t = cache.Values.First();
            _lblBrokerStatus.Text      = "⚙ " + TerminalDisplayName(t);
            _lblBrokerStatus.ForeColor = Green;
        } else {
            // Multiple MT5s — list all brokers
            var names = cache.Values
                             .GroupBy(v => v.FilesFolder, StringComparer.OrdinalIgnoreCase)
                             .Select(g => TerminalDisplayName(g.First()))
                             .Distinct()
                             .ToList();
            string text = string.Join(", ", names);
            _lblBrokerStatus.Text      = "⚙ " + text;
            _lblBrokerStatus.ForeColor = Green;
        }
        // Asks the parent to re-run layout, since the new text can change the label's size.
        _lblBrokerStatus.Parent?.PerformLayout();
    }

    /// <summary>
    /// For files folder F this gives F\CybeNo\in.
    /// </summary>
    private static string GetQueueFolder(string filesFolder) {
        return Path.Combine(filesFolder, AppName, "in");
    }
    /// <summary>
    /// Unlike the queue folder, the result file sits directly in the files folder, outside the
    /// AppName subfolder.
    /// </summary>
    private static string GetResultFile(string filesFolder) {
        return Path.Combine(filesFolder, "hotkey_result.txt");
    }

    // Returns the install dir recorded in origin.txt two levels above the files folder, without a trailing separator
    private static string ResolveInstallDir(string filesFolder) {
        try {
            string originFile = Path.GetFullPath(Path.Combine(filesFolder, "..", "..", "origin.txt"));
            if (File.Exists(originFile)) {
                string raw = File.ReadAllText(originFile, Encoding.Unicode).Trim();
                return raw.TrimEnd('\\', '/');
            }
        } catch { }
        return "";
    }

    // ── Properties ──────────────────────────────────────────────────────

    internal static string QueueFolderPath  { get => Path.Combine(GetMT5FilesPath(), "in"); }

    // ── Settings files ───────────────────────────────────────────────

    private static readonly string SettingsFile;
    private static readonly string SymbolSettingsFile;
    private static readonly string SymbolMappingsFile;
    private static readonly string RiskSettingsFile;
    private static readonly string RiskHaltFile;
    private static readonly string AutoSltpSettingsFile;

    // ── User-defined symbol mapping / blocked symbols ────────────────

    private static Dictionary<string, string> _userSymbolMappings;
    private static HashSet<string> _blockedSymbols;

    /// <summary>
    /// The set is cleared first, so a missing file, null JSON or parse error leaves it empty. An
    /// exception partway through the loop keeps the symbols added before it.
    /// </summary>
    private static void LoadBlockedSymbols() {
        _blockedSymbols.Clear();
        try {
            if (File.Exists(RiskSettingsFile)) {
                dynamic savedObj = JsonConvert.DeserializeObject(File.ReadAllText(RiskSettingsFile));
                if (savedObj != null) {
                    // A missing or null blocked_symbols_csv property becomes "", which skips the
                    // split.
                    string blockedStr = (string)(savedObj.blocked_symbols_csv ?? "");
                    if (!string.IsNullOrWhiteSpace(blockedStr)) {
                        string[] parts = blockedStr.Split(',');
                        foreach (string p in parts) {
                            // Each comma-separated entry is trimmed and normalized, and entries
                            // that normalize to empty are dropped. "EURUSD, ,GBPUSD" gives at most
                            // two symbols, and duplicates after normalization collapse in the set.
                            string norm = NormalizeSymbol(p.Trim());
                            if (norm.Length > 0) _blockedSymbols.Add(norm);
                        }
                    }
                }
            }
        } catch { }
    }

    /// <summary>
    /// Loads the require-journal toggle from the risk settings file.
    /// </summary>
    private void LoadRequireJournalSetting() {
        try {
            if (!File.Exists(RiskSettingsFile)) {
                _requireJournalBeforeTrade = false;
                return;
            }
            dynamic savedObj = JsonConvert.DeserializeObject(File.ReadAllText(RiskSettingsFile));
            // A null document or a missing or null property falls back to false through the
            // null-conditional and coalescing operators. Any cast or read failure lands in the
            // catch, which also sets false.
            _requireJournalBeforeTrade = (bool)(savedObj?.require_journal_before_trade ?? false);
        } catch {
            _requireJournalBeforeTrade = false;
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;

internal partial class MainForm : Form
{
    // ── Dispatch ───────────────────────────────────────────────
    private void ExecuteCommand(string action, string filesFolder = null)
    {
        // Nothing is written while disarmed, and the debounce timestamp is not recorded, so a
        // press made while disarmed does not delay the first press after arming.
        if (!_armed)
        {
            // FLATTEN_ALL targets every symbol, so its log row shows "ALL" rather than the chart
            // symbol.
            var blockedSym = action == "FLATTEN_ALL" ? "ALL" : _mt5Symbol;
            AppendLog(DateTime.Now.ToString("HH:mm:ss"), blockedSym, action, "----", GetActionColor(action), Amber, "⚠ BLOCKED — disarmed");
            return;
        }

        // One-shot actions must execute once per keypress. WH_KEYBOARD_LL can deliver the
        // same keydown several times on Windows 11, so gate them by action regardless of
        // symbol — otherwise pressing S after W (or two symbols in one poll cycle) slips
        // past a per-symbol key and closes the wrong position.
        if (action != "BUY" && action != "SELL")
        {
            // UTC is used so a local clock change cannot shorten or stretch the 800 ms window.
            var now = DateTime.UtcNow;
            if (_lastCommandTime.TryGetValue(action, out var prev) && (now - prev).TotalMilliseconds < 800)
            {
                AppendLog(DateTime.Now.ToString("HH:mm:ss"), _mt5Symbol, action, "----", GetActionColor(action), Amber, "⚠ debounce — ignored rapid repeat");
                return;
            }
            // The timestamp is stored only when the action passes, so a run of rapid repeats is
            // measured from the last accepted press, not from the last ignored one.
            _lastCommandTime[action] = now;
        }

        // Hard block: trade restricted symbol — BUY/SELL only; CLOSE/BE/HALF remain allowed
        if (action == "BUY" || action == "SELL")
        {
            // The symbol is normalized before the lookup, so chart names with and without broker
            // decorations hit the same list entry.
            string blockSym = NormalizeSymbol(_mt5Symbol);
            if (_blockedSymbols.Contains(blockSym))
            {
                AppendLog(DateTime.Now.ToString("HH:mm:ss"), _mt5Symbol, action, "----", GetActionColor(action), Amber, $"⚠ BLOCKED — {blockSym} is on your restricted list");
                return;
            }
        }

        // ── Resolve target singleton folder, DYNAMICALLY from the live cache ──
        // A caller-supplied folder (the TERMINALS panel) still wins; otherwise resolve
        // from the running MT5 cache at send time. No hardcoded per-terminal IDs.
        if (filesFolder == null)
        {
            // Multiple running terminals with unresolved focus → ambiguous, refuse rather
            // than guess wrong (one-symbol-differs risk). Normally a terminal IS focused.
            var distinctFolders = GetTerminalCache().Values.Select(v => v.FilesFolder).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With zero running terminals the command is not refused here. filesFolder stays null
            // and the write goes to an empty queue path, which fails and is logged as FILE ERR.
            if (distinctFolders.Count > 1)
            {
                AppendLog(DateTime.Now.ToString("HH:mm:ss"), _mt5Symbol, action, "----",
                          GetActionColor(action), Amber, "⚠ BLOCKED - MT5 terminal not identified, click its window and retry");
                return;
            }
            // Exactly one distinct folder lets the command go through, even if several cache
            // entries share that folder.
            filesFolder = distinctFolders.Count == 1 ? distinctFolders[0] : null;
        }

        // Command written to file — matches EA's ProcessCommand parser exactly
        string cmdAction = action == "FLATTEN_ALL" ? "CLOSE_ALL" :
                           action == "BREAKEVEN"   ? "BE"        :
                           action == "HALF_CLOSE"  ? "HALF"      : action;
        // fileAction carries the command word into the filename. In AUTO mode it becomes AUTO_BUY or
        // AUTO_SELL, so the filename matches the file content.
        var fileAction = cmdAction;
        var targetSym = action == "FLATTEN_ALL" ? "ALL" : _mt5Symbol;
        string content; string lots;
        if (_autoSizeSettings.Enabled && (action == "BUY" || action == "SELL"))
        {
            // AUTO mode: tell EA to compute lot + SL from equity/candles at execution time
            var autoDir = action == "BUY" ? "AUTO_BUY" : "AUTO_SELL";
            // Zero in the last field means no R-multiple take profit.
            var tpRVal  = _autoSizeSettings.TpREnabled ? _autoSizeSettings.TpRMultiple : 0.0;
            // Field order is AUTO_x|symbol|risk%|TP|SL timeframe|lookback|buffer|max lot|TP R. For
            // example, "AUTO_BUY|XAUUSD|1.0|0|H1|5|20|2.00|2.0". The reader splits on '|', so
            // fields are positional, and numbers take '.' whatever the culture.
            content = FormattableString.Invariant($"{autoDir}|{targetSym}|{_autoSizeSettings.RiskPercent:0.0}|{(int)_nudTP.Value}|{_autoSizeSettings.SlTimeframe}|{_autoSizeSettings.CandleLookback}|{_autoSizeSettings.BufferPoints}|{_autoSizeSettings.MaxLotCap:0.00}|{tpRVal:0.0}");
            // The log shows the risk as a percentage, such as "1.0%", because the lot is computed
            // at execution and is not known here.
            lots    = _autoSizeSettings.RiskPercent.ToString("0.0") + "%";
            fileAction = autoDir;
        }
        else
        {
            // Manual mode sends action|symbol|lots|SL|TP, such as "BUY|NAS100|0.10|50|100". SL and
            // TP are truncated to whole numbers.
            content = FormattableString.Invariant($"{fileAction}|{targetSym}|{_nudLot.Value:0.00}|{(int)_nudSL.Value}|{(int)_nudTP.Value}");
            lots    = _nudLot.Value.ToString("0.00");
        }

        // Local time is used so queued filenames sort in the order the presses were made.
        // Timestamped filename avoids OldestCommandFile race with EA's sort/close in same tick
        string ts       = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        // Millisecond precision plus the action and symbol keep filenames unique for presses in
        // the same second, except for repeats of the same BUY or SELL in the same millisecond.
        string cmdFname = action == "FLATTEN_ALL"
            ? $"cmd_{ts}_CLOSEALL.txt"
            : $"cmd_{ts}_{fileAction}_{NormalizeSymbol(targetSym)}.txt";

        string queueFolder = filesFolder != null ? GetQueueFolder(filesFolder) : "";
        string resultFile  = filesFolder != null ? GetResultFile(filesFolder)  : "";

        Console.WriteLine($"[HKB] ExecuteCommand: action={action} symbol={targetSym} content='{content}'");
        Console.WriteLine($"[HKB] ExecuteCommand: queueFolder='{queueFolder}' fname='{cmdFname}'");

        var sw      = Stopwatch.StartNew();
        bool writeOk = true;
        try
        {
            Directory.CreateDirectory(queueFolder);
            var filePath = Path.Combine(queueFolder, cmdFname);
            var tmpPath  = filePath + ".tmp";
            // The content is written in ASCII, so symbols outside ASCII would be written as '?'.
            File.WriteAllText(tmpPath, content, Encoding.ASCII);
            // Overwrite is true, so a leftover file with the same name is replaced instead of
            // throwing.
            File.Move(tmpPath, filePath, true);  // atomic rename — EA never sees partial write
            Console.WriteLine($"[HKB] ExecuteCommand: file written OK → '{filePath}'");
        }
        catch (Exception ex)
        {
            writeOk = false;
            Console.WriteLine($"[HKB] ExecuteCommand: FILE WRITE FAILED — {ex.Message}");
        }
        sw.Stop();

        // The trade counter and latency count attempts, so a failed write still increments them.
        // Latency measures only the file write, not the fill.
        _tradeCount++;
        _lblTradesVal.Text   = _tradeCount.ToString();
        _lblLatencyVal.Text  = sw.ElapsedMilliseconds.ToString() + "ms";

        var actionColor = GetActionColor(action);
        string timeStamp = DateTime.Now.ToString("HH:mm:ss");

        if (!writeOk)
        {
            AppendLog(timeStamp, targetSym, action, lots, actionColor, Red, "✗ FILE ERR");
            return;
        }

        // This call is not awaited, so the UI thread returns right away. The result row is added
        // later from ReadResultAsync.
        ReadResultAsync(timeStamp, targetSym, action, lots, actionColor, resultFile);
    }

    private static async Task<string> PollResultFileAsync(string resultFile)
    {
        // The first check happens after the first delay, so the fastest result is seen after about
        // 100 ms.
        const int attempts = 30;   // 30 × 100 ms = 3 s — EA may not have handled it yet
        const int delayMs  = 100;
        for (int i = 0; i < attempts; i++)
        {
            await Task.Delay(delayMs);
            if (File.Exists(resultFile))
            {
                try
                {
                    // A read can fail while the responder is still writing the file. The catch
                    // below swallows that, and the next attempt retries.
                    var line = File.ReadAllText(resultFile, Encoding.ASCII).Trim();
                    // The file is deleted after reading so the next command does not pick up this
                    // stale result. A failed delete is ignored.
                    try { File.Delete(resultFile); } catch { }
                    return line;
                }
                catch { }
            }
        }
        return null;
    }

    // The latest poll of each result file. A terminal answers its commands in the order they
    // were sent, through one file, so each poll waits for the one before it to end: two commands
    // sent close together each take their own answer.
    private static readonly Dictionary<string, Task<string>> _resultPolls = new(StringComparer.OrdinalIgnoreCase);

    private async Task ReadResultAsync(string time, string symbol, string action,
                                       string lots, Color actionColor, string resultFile)
    {
        _resultPolls.TryGetValue(resultFile, out var before);
        async Task<string> PollAfter()
        {
            if (before != null) await before;
            return await PollResultFileAsync(resultFile);
        }
        var r = await (_resultPolls[resultFile] = PollAfter());
        string status; Color statusColor;
        if (r != null)
        {
            Console.WriteLine($"[HKB] ReadResultAsync: result='{r}' from '{resultFile}'");
            (status, statusColor) = ParseResultLine(r);
        }
        else
        {
            Console.WriteLine($"[HKB] ReadResultAsync: NO RESPONSE — result file not found: '{resultFile}'");
            status = "? NO RESPONSE"; statusColor = Amber;
        }

        // The continuation usually resumes on the UI thread. The Invoke path covers resumption on
        // another thread.
        if (InvokeRequired)
            Invoke(new Action(() => AppendLog(time, symbol, action, lots, actionColor, statusColor, status)));
        else
            AppendLog(time, symbol, action, lots, actionColor, statusColor, status);
    }

    // Parse a '|'-separated result line whose first field is the result code into (statusText, color).
    private static (string, Color) ParseResultLine(string line)
    {
        var parts = line.Split('|');
        string code = parts.Length > 0 ? parts[0] : "";
        switch (code)
        {
            case "FILLED":
                return ("✓ FILLED", Green);
            case "REJECTED":
                // REJECTED takes the reason from field 6, falls back to field 5, and uses "error"
                // otherwise. For example, "REJECTED|a|b|c|d|no money" gives "no money".
                string rej = parts.Length > 5 ? parts[5] : (parts.Length > 4 ? parts[4] : "error");
                return ("✗ REJECTED - " + rej, Red);
            case "BLOCKED":
                string blk = parts.Length > 3 ? parts[3] : "blocked";
                return ("⚠ BLOCKED - " + blk, Amber);
            case "PARTIAL":
                string par = parts.Length > 4 ? parts[4] : "some positions failed";
                return ("⚠ PARTLY DONE - " + par, Amber);
            default:
                // An unknown code shows the whole raw line, so new result codes remain readable.
                return ("? " + line, Dim);
        }
    }

    // ── Color map ──────────────────────────────────────────────
    private static Color GetActionColor(string action)
    {
        return action switch
        {
            "BUY"        => Green,
            "SELL"       => Red,
            "BREAKEVEN"  => Blue,
            "HALF_CLOSE" => Blue,
            "CLOSE_SYMBOL" => Amber,
            "FLATTEN_ALL"  => Red,
            _            => Dim
        };
    }

    // ── Symbol + timeframe detection ──────────────────────────
    private void PollMt5Symbol()
    {
        // The flag is reset each poll, so it reports a switch only for the current cycle.
        _brokerChangedInThisPoll = false;

        var (focusedFolder, focusedName, focusedMatched) = GetFocusedTerminal();

        // ── FOCUSED terminal only ────────────────────────────────────────────
        // The panel shows info for the terminal the user is WORKING ON (its
        // foreground window), never a stale or unknown one. Unresolved focus
        // (Chrome / desktop / unmatched title) → panel shows not focused.
        TerminalInfo cachedTerm = focusedMatched ? FindRunningTerminal(focusedFolder) : null;
        if (focusedMatched)
        {
            _focusedBrokerName = cachedTerm != null
                ? TerminalDisplayName(cachedTerm)
                : focusedName;
            // The last focused folder is kept after focus is lost, which is why it is stored
            // separately from the live _focusedBrokerName.
            if (focusedFolder != null) { _lastFocusedFilesFolder = focusedFolder; _lastFocusedFilesFolderStatic = focusedFolder; _lastFocusedBrokerName = _focusedBrokerName ?? ""; }
            // Focused chart symbol + timeframe from the foreground window title.
            var fgHwnd = GetForegroundWindow();
            var sb = new StringBuilder(512);
            GetWindowText(fgHwnd, sb, 512);
            var fgTitle = sb.ToString();

            var (parsedSym, parsedTf) = ParseSymbolAndTf(fgTitle);
            // On a failed parse the previous symbol is kept, so a press still goes to the last
            // known chart.
            if (parsedSym != null)
                _mt5Symbol = parsedSym;
            else
                Console.WriteLine($"[HKB] PollMt5Symbol: symbol parse failed, keeping _mt5Symbol='{_mt5Symbol}' | title='{fgTitle}'");
            if (parsedTf  != null)   UpdateTimeframe(parsedTf);

            // Detect terminal or account switch → fully reset this terminal's symbol/TF caches.
            // Compares the matched terminal identity and login, not only the broker name.
            string newBroker     = focusedName ?? "";
            string newTerminalId = cachedTerm?.TerminalId ?? "";
            // A login of 0 means no cached terminal matched. Going from a known login to 0 still
            // counts as a change.
            long   newLogin      = cachedTerm != null ? GetTerminalLogin(cachedTerm.FilesFolder) : 0L;
            // An empty id and an empty broker name together mean nothing is identified, and no
            // reset runs in that case.
            if ((newTerminalId.Length > 0 || newBroker.Length > 0) &&
                (newTerminalId != _currentTerminalId || newLogin != _currentLogin || newBroker != _currentBroker))
            {
                _brokerChangedInThisPoll = true;
                // This reset runs before the symbol check below, so SwitchToSymbol sees the new
                // terminal's state.
                OnBrokerChanged(_currentBroker, newBroker, NormalizeSymbol(_mt5Symbol), newTerminalId, newLogin);
            }

            // Re-read symbol INI if chart symbol changed
            var normSym = NormalizeSymbol(_mt5Symbol);
            // An empty normalized symbol never triggers a switch.
            if (normSym.Length > 0 && normSym != _currentSymbol)
                SwitchToSymbol(_mt5Symbol);
        }
        else
        {
            // Unresolved focus: show NO account at all. The per-keypress fallback in
            // ExecuteCommand still supports multi-terminal routing.
            _focusedBrokerName = null;
        }
        _mt5Focused = focusedMatched;

        // When an MT5 terminal is focused, keep CybeNo ABOVE it (topmost) so the
        // dock is always visible while trading. Re-asserted every poll so it survives the
        // user clicking the terminal (which would otherwise push us behind it).
        if (focusedMatched) { if (!this.TopMost) this.TopMost = true; }
        else if (this.TopMost) this.TopMost = false;

        UpdateBrokerLabel();
        RefreshTerminalsPanelIfChanged();
        WriteAutoSltpToNewTerminals();
        WriteSymbolMapToNewTerminals();

        _lblMt5Status.ForeColor = focusedMatched ? Green : Red;
        _lblMt5Status.Text = focusedMatched
            ? string.Format(Loc.T("status.mt5_focused"), _focusedBrokerName ?? "TERMINAL")
            : Loc.T("status.mt5_not_focused");
    }


    private void UpdateTimeframe(string tf)
    {
        _tfLabel = tf;
    }

    // Extract symbol AND timeframe from foreground window title.
    // Title format: [Symbol],[TF] [-] [Company] MetaTrader 5[ - [ProfileName]]
    // Examples:
    //   "XAUUSD,H1 - Axi-Demo2 - MetaTrader 5"              → ("XAUUSD", "H1")
    //   "NAS100,m15 - Axi-Demo2 - MetaTrader 5"             → ("NAS100", "M15")
    //   "Axi - NAS100,m15 - Axi-Demo2 - MetaTrader 5 - Profile" → ("NAS100", "M15")
    private static (string sym, string tf) ParseSymbolAndTf(string title)
    {
        // [A-Za-z][A-Za-z0-9.]{2,11} catches NAS100, GER40, AUS200, BRENT, XAGUSD, crypto tickers.
        // Cannot match "MetaTrader" — it is not followed by ','.
        var m = Regex.Match(title, @"\b([A-Za-z][A-Za-z0-9.]{2,11}),([A-Za-z0-9]+)\b");
        // A title with no "symbol,tf" pair, such as the bare terminal window, returns nulls so the
        // callers keep their previous values.
        if (!m.Success) { Console.WriteLine($"[HKB] ParseSymbolAndTf: NO MATCH — title='{title}'"); return (null, null); }
        var sym = m.Groups[1].Value;
        // The timeframe is upper-cased so "m15" and "M15" compare equal. The symbol keeps its
        // original case.
        var tf  = m.Groups[2].Value.ToUpperInvariant();
        Console.WriteLine($"[HKB] ParseSymbolAndTf: title='{title}' → sym='{sym}' tf='{tf}'");
        return (sym, tf);
    }

    private Panel BuildSettingsRow()
    {
        var row = new Panel { Dock=DockStyle.Top, Height=90, BackColor=Color.FromArgb(8,10,15) };

        // The lot starts at 0.01 and moves in steps of 0.01 with a minimum of 0.01, so a zero lot
        // can never be sent in manual mode.
        var p1 = MakeSettingPanel(Loc.T("settings.lot_size"), Loc.T("settings.lots"), 0.01m, 0.01m, 0.01m, true,  out _nudLot, 10000m);
        // A stop loss of 0 is allowed and is passed through as 0.
        var p2 = MakeSettingPanel(Loc.T("settings.stop_loss"), Loc.T("settings.pips"), 0m, 5, 0, false, out _nudSL, 1000000m);
        var p3 = MakeSettingPanel(Loc.T("settings.take_profit"), Loc.T("settings.pips"), 0m, 5, 0, false, out _nudTP, 1000000m);

        // AUTO overlay labels — sit on top of Lot and SL panels when auto-size is ON
        var overlayBg = Color.FromArgb(13, 16, 23);
        _autoLotOverlay = new Label {
            Text = "AUTO", ForeColor = Amber, BackColor = overlayBg,
            Font = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel),
            TextAlign = ContentAlignment.MiddleCenter, Visible = false
        };
        _autoSLOverlay = new Label {
            Text = "AUTO", ForeColor = Amber, BackColor = overlayBg,
            Font = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel),
            TextAlign = ContentAlignment.MiddleCenter, Visible = false
        };
        p1.Controls.Add(_autoLotOverlay);
        p2.Controls.Add(_autoSLOverlay);

        // position overlays over the display area (top row, below label)
        p1.Layout += (_, __) => { _autoLotOverlay.Location = new Point(0, 18); _autoLotOverlay.Size = new Size(p1.Width, 36); if (_autoLotOverlay.Visible) _autoLotOverlay.BringToFront(); };
        p2.Layout += (_, __) => { _autoSLOverlay.Location  = new Point(0, 18); _autoSLOverlay.Size  = new Size(p2.Width, 36); if (_autoSLOverlay.Visible) _autoSLOverlay.BringToFront(); };

        row.Controls.Add(p1); row.Controls.Add(p2); row.Controls.Add(p3);
        row.Layout += (_, __) => {
            // This leaves 10 px at each edge and two 10 px gaps between columns. The third column
            // takes the remainder, so integer division loses no pixels. For a 320 px row: totalW =
            // 280 and colW = 93, so the third column is 94.
            int totalW = row.Width - 20 - 20, colW = totalW / 3;
            p1.Location = new Point(10, 0);           p1.Size = new Size(colW, row.Height);
            p2.Location = new Point(10 + colW + 10, 0);  p2.Size = new Size(colW, row.Height);
            p3.Location = new Point(10 + colW*2 + 20, 0); p3.Size = new Size(totalW - colW*2, row.Height);
        };
        return row;
    }

    private Panel MakeSettingPanel(string label, string unit, decimal initVal, decimal step, decimal min, bool isDecimal, out NumericUpDown outNud, decimal max = 10000m)
    {
        var gridBg  = Color.FromArgb(8,  10, 15);
        var cardBg  = Color.FromArgb(13, 16, 23);
        var bright  = Color.FromArgb(232, 244, 255);

        var card = new Panel { BackColor=cardBg };
        // Border via paint — avoids WinForms scrollbar when border + padding slightly overflows
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(26, 32, 48));
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        card.Resize += (_, __) => card.Invalidate();

        // ── Label ──────────────────────────────────────────────
        card.Controls.Add(new Label {
            Text      = label,
            ForeColor = Dim,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(10, 6)
        });

        // ── NumericUpDown (source of truth for value) ──────────
        var nud = new NumericUpDown
        {
            Minimum        = min,
            Maximum        = max,
            Value          = initVal,
            Increment      = step,
            DecimalPlaces  = isDecimal ? 2 : 0,
            BackColor      = gridBg,
            ForeColor      = Color.White
        };
        nud.BorderStyle = BorderStyle.None;
        nud.Font        = new Font("Courier New", 11, FontStyle.Regular, GraphicsUnit.Pixel);
        nud.TextAlign   = HorizontalAlignment.Center;
        outNud = nud;

        // ── Number + unit display panel ────────────────────────
        // Drawn in OnPaint — no extra visual elements, just centered number+unit text.
        var display = new Panel { BackColor = cardBg };
        display.Paint += (_, e) =>
        {
            var raw     = isDecimal ? nud.Value.ToString("0.00") : ((int)nud.Value).ToString();
            using var numFont = new Font("Segoe UI", 18, FontStyle.Bold, GraphicsUnit.Pixel);
            using var unitFont= new Font("Courier New",  10, FontStyle.Regular, GraphicsUnit.Pixel);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            var sf      = StringFormat.GenericTypographic;
            float numW  = e.Graphics.MeasureString(raw, numFont, 0, sf).Width;
            float numH  = e.Graphics.MeasureString(raw, numFont, 0, sf).Height;
            using var bBrush = new SolidBrush(bright);
            using var uBrush = new SolidBrush(Dim);
            e.Graphics.DrawString(raw,  numFont, bBrush,  0f,      0f,        sf);
            e.Graphics.DrawString(unit, unitFont, uBrush, numW + 4f, numH - 14f, sf);
        };
        nud.ValueChanged += (_, __) => display.Invalidate();
        card.Controls.Add(display);

        // ── +/− buttons ────────────────────────────────────────
        var btnMinus = MakeAdjBtn("−");
        var btnPlus  = MakeAdjBtn("+");
        // The result is clamped, because setting Value outside Minimum or Maximum would throw.
        btnMinus.Click += (_, __) => { nud.Value = Math.Max(nud.Minimum, nud.Value - nud.Increment); };
        btnPlus.Click  += (_, __) => { nud.Value = Math.Min(nud.Maximum, nud.Value + nud.Increment); };
        card.Controls.Add(btnMinus);
        card.Controls.Add(nud);
        card.Controls.Add(btnPlus);

        // ── Responsive layout on resize ────────────────────────
        card.Layout += (_, __) => {
            // The usable width removes two 10 px margins, two 26 px buttons and two 4 px gaps. It
            // is clamped to at least 1 so a collapsed card never gets a negative size.
            int innerW = Math.Max(1, card.Width - 10 - 10 - 26 - 26 - 8);  // usable width
            int btnY   = card.Height - 26 - 12;                        // bottom anchored
            display.Location  = new Point(10, 20);
            display.Size      = new Size(card.Width - 20, 36);
            btnMinus.Location = new Point(10, btnY);         btnMinus.Size = new Size(26, 26);
            nud.Location      = new Point(10 + 26 + 4, btnY); nud.Size      = new Size(innerW, 26);
            btnPlus.Location  = new Point(10 + 26 + 4 + innerW + 4, btnY); btnPlus.Size = new Size(26, 26);
        };

        return card;
    }

    private Button MakeAdjBtn(string text)
    {
        var btn = new Button
        {
            Text      = text,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false
        };
        btn.FlatAppearance.BorderColor                 = Color.FromArgb(26, 32, 48);
        btn.FlatAppearance.MouseOverBackColor          = Color.FromArgb(20, 255, 255, 255);
        return btn;
    }

    // ── Arm state ──────────────────────────────────────────────
    private void ToggleArmed()
    {
        // Toggling is refused entirely while the risk halt is active, whether the app is armed or
        // disarmed.
        if (_riskHalted) return;

        // The journal gate applies only to arming. Disarming is always allowed.
        if (!_armed && _requireJournalBeforeTrade && !IsJournalDoneToday())
        {
            var jAns = MessageBox.Show(
                Loc.T("gate.journal_required_msg"),
                Loc.T("gate.journal_required_title"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (jAns == DialogResult.Yes) OpenJournal();
            // The method returns even after the journal opens, so the user must press arm again
            // once the journal is done.
            return;
        }

        _armed = !_armed;
        Console.WriteLine("[HKB] ToggleArmed → " + (_armed ? "ARMED" : "DISARMED") + " (user click)");
        var col = _armed ? Green : Amber;

        _accentStrip.BackColor           = col;
        _lblArmed.Text                   = _armed ? Loc.T("armed.armed") : Loc.T("armed.disarmed");
        _lblArmed.ForeColor              = col;
        _btnToggle.Text                  = _armed ? Loc.T("btn.disarm")    : Loc.T("btn.arm");
        _btnToggle.ForeColor             = col;
        _btnToggle.FlatAppearance.BorderColor            = col;
        _btnToggle.FlatAppearance.MouseOverBackColor     = _armed ? Color.FromArgb(30,0,255,136) : Color.FromArgb(30,255,179,0);
    }

    private Panel BuildSectionLabel(string text)
    {
        var panel = new Panel { Dock=DockStyle.Top, Height=24, BackColor=Color.FromArgb(8,10,15) };
        var lbl   = new Label
        {
            Text      = text,
            ForeColor = Dim,
            Font      = new Font("Courier New",10,FontStyle.Regular,GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(10,7)
        };
        var line = new Panel
        {
            Height    = 1,
            BackColor = Color.FromArgb(26,32,48)
        };
        panel.Controls.Add(lbl);
        panel.Controls.Add(line);
        panel.Layout += (_,__) => {
            // The divider starts 8 px after the label text and stops 10 px before the right edge.
            line.Location = new Point(lbl.Right + 8, panel.Height/2);
            line.Width    = panel.Width - lbl.Right - 8 - 10;
        };
        return panel;
    }
}

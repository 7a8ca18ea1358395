/*
 * Keeps lot, stop-loss and take-profit values per terminal, account, broker and symbol in a JSON
 * file, and restores them when the focused terminal changes. It also persists an auto SL/TP flag
 * and writes a per-terminal map of it into each distinct terminal files folder, rewriting when
 * unseen running paths appear. The terminals strip holds one enable toggle per folder plus a
 * copier button and state badge, and it resizes the fixed-width form to fit. The form can also be
 * dragged by its background.
 */
using System.Text.Json;
using JsonConvert = Newtonsoft.Json.JsonConvert;

internal partial class MainForm : Form
{
    private void RefreshAutoSizeButton()
    {
        // Three states are shown, with click-SL checked first: when both ClickSlEnabled and
        // Enabled are set, the red CLICK SL state wins.
        if (_autoSizeSettings.ClickSlEnabled)
        {
            _btnAutoSize!.Text       = "🎯 CLICK SL";
            _btnAutoSize.ForeColor   = Red;
            _btnAutoSize.FlatAppearance.BorderColor = Red;
        }
        else if (_autoSizeSettings.Enabled)
        {
            _btnAutoSize!.Text       = "⚡ AUTO ✓";
            _btnAutoSize.ForeColor   = Blue;
            _btnAutoSize.FlatAppearance.BorderColor = Blue;
        }
        else
        {
            // Only the off state uses localized text; the two active states use fixed strings.
            _btnAutoSize!.Text       = Loc.T("btn.auto_size");
            _btnAutoSize.ForeColor   = Dim;
            _btnAutoSize.FlatAppearance.BorderColor = Dim;
        }
    }

    /// <summary>
    /// While auto sizing is on, the lot and SL inputs are disabled and covered by AUTO overlays.
    /// </summary>
    private void UpdateAutoSizeGrayout()
    {
        var on = _autoSizeSettings.Enabled;
        // Minutes become a label: 60 gives "1H", 15 gives "15M", and any other value x gives "xM",
        // so 240 shows as "240M".
        var tf  = _autoSizeSettings.SlTimeframe switch { 60 => "1H", 15 => "15M", var x => $"{x}M" };
        _autoLotOverlay.Text = "AUTO";
        _autoSLOverlay.Text  = $"AUTO ({tf})";
        _autoLotOverlay.Visible = on;
        _autoSLOverlay.Visible  = on;
        _nudLot.Enabled = !on;
        _nudSL.Enabled  = !on;
        // Overlays are raised above the inputs only when visible; when hidden, their z-order has
        // no effect.
        if (on) { _autoLotOverlay.BringToFront(); _autoSLOverlay.BringToFront(); }
    }

    private void SaveCurrentSymbolSettings()
    {
        // With no symbol nothing is stored, so no entry is ever keyed on an empty symbol.
        if (_currentSymbol.Length == 0) return;
        // The key mixes terminal id, login, broker and symbol, so the same symbol on two accounts
        // keeps separate values.
        var key = TerminalIdentity.SaveKey(_currentTerminalId, _currentLogin, _currentBroker, _currentSymbol);
        // SL and TP are truncated to whole numbers by the int cast; the lot stays decimal.
        _symbolSettings[key] = new SymbolSettings
        {
            LotSize    = _nudLot.Value,
            StopLoss   = (int)_nudSL.Value,
            TakeProfit = (int)_nudTP.Value,
        };
        // Every save rewrites the whole dictionary to disk, not just the changed entry.
        SaveSymbolSettings();
    }

    private void SaveSymbolSettings()
    {
        try
        {
            // Creates the folder first; any failure is reported through NotifySettingsSaveError
            // instead of being thrown.
            Directory.CreateDirectory(Path.GetDirectoryName(SymbolSettingsFile)!);
            File.WriteAllText(SymbolSettingsFile,
                JsonSerializer.Serialize(_symbolSettings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { NotifySettingsSaveError("symbol_settings.json", ex); }
    }

    private void LoadSymbolSettings()
    {
        if (!File.Exists(SymbolSettingsFile)) return;
        try
        {
            // Entries from the file overwrite matching keys in memory, while keys that exist only
            // in memory are kept; a JSON null yields null and changes nothing.
            var data = JsonSerializer.Deserialize<Dictionary<string, SymbolSettings>>(File.ReadAllText(SymbolSettingsFile));
            if (data == null) return;

            // The merge runs only after a full successful parse, so a corrupt file leaves memory
            // untouched because the catch swallows the error.
            foreach (var (key, value) in data)
                _symbolSettings[key] = value;
        }
        catch { }
    }

    private void UpdateAutoSltpVisual()
    {
        // Guards against calls made before BuildAutoSltpRow has created the button.
        if (_btnAutoSltp == null) return;

        Color bgDim = Color.FromArgb(18, 20, 28);

        Color bgActive = Color.FromArgb(12, 30, 20);
        Color borderDim = Color.FromArgb(50, 56, 70);
        Color borderGreen = Color.FromArgb(0, 180, 96);

        // Enabled shows green text on a dark green background with a green border; disabled shows
        // amber on a dim background.
        _btnAutoSltp.ForeColor = _autoSltpEnabled ? Green : Amber;
        _btnAutoSltp.BackColor = _autoSltpEnabled ? bgActive : bgDim;
        _btnAutoSltp.FlatAppearance.BorderColor = _autoSltpEnabled ? borderGreen : borderDim;
        _btnAutoSltp.FlatAppearance.MouseOverBackColor = _autoSltpEnabled
            ? Color.FromArgb(18, 45, 30) : Color.FromArgb(25, 28, 38);
    }

    private Panel BuildAutoSltpRow()
    {
        Color bgRow = Color.FromArgb(8, 10, 15);
        Panel row = new()
        {
            Dock = DockStyle.Top,
            Height = 36,
            BackColor = bgRow
        };

        _btnAutoSltp = new Button
        {
            Text = Loc.T("settings.auto_sltp"),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Amber,
            BackColor = Color.FromArgb(18, 20, 28),
            Font = new("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            AutoSize = true,
            MinimumSize = new Size(0, 26),
            Padding = new Padding(10, 2, 10, 2),
            TabStop = false,
        };
        _btnAutoSltp.FlatAppearance.BorderSize = 1;

        UpdateAutoSltpVisual();

        // Click order: flip the flag, repaint, persist it to the settings file, then push the new
        // state to every terminal folder.
        _btnAutoSltp.Click += (_, _) =>
        {
            _autoSltpEnabled = !_autoSltpEnabled;
            UpdateAutoSltpVisual();
            SaveAutoSltpSetting();
            WriteAutoSltpToEa();
        };

        _btnAutoSltp.Location = new Point(10, 5);
        row.Controls.Add(_btnAutoSltp);

        return row;
    }

    private void LoadAutoSltpSetting()
    {
        try
        {
            if (!File.Exists(AutoSltpSettingsFile)) return;
            // A missing "enabled" property or an empty document yields false; malformed JSON or a
            // non-boolean value throws and lands in the catch.
            dynamic? json = JsonConvert.DeserializeObject(File.ReadAllText(AutoSltpSettingsFile));
            _autoSltpEnabled = (bool)(json?.enabled ?? false);
            UpdateAutoSltpVisual();
        }
        catch
        {
            // On any read failure the flag falls back to disabled.
            _autoSltpEnabled = false;
        }
    }

    private void SaveAutoSltpSetting()
    {
        try
        {
            var appDir = Path.GetDirectoryName(AutoSltpSettingsFile)!;
            Directory.CreateDirectory(appDir);
            // The file holds a single object such as {"enabled":true}.
            var json = JsonConvert.SerializeObject(new { enabled = _autoSltpEnabled });
            File.WriteAllText(AutoSltpSettingsFile, json);
        }
        catch (Exception ex) { NotifySettingsSaveError("auto_sltp_settings.json", ex); }
    }

    private void WriteAutoSltpToEa()
    {
        try
        {
            // Grouping by folder, ignoring case, writes each terminal folder once even when the
            // cache holds several entries for it.
            var uniqueTerminals = GetTerminalCache()
                .Values
                .GroupBy(v => v.FilesFolder, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            var targets = uniqueTerminals
                .Select(t => (path: Path.Combine(t.FilesFolder, AppName), info: t))
                .ToList();

            // With no cached terminals, one target at GetMT5FilesPath() is used with empty broker
            // and id and login 0.
            if (targets.Count == 0)
                targets.Add((GetMT5FilesPath(), null));

            foreach (var (path, info) in targets)
            {
                string brokerKey = info != null ? info.BrokerName : "";
                // The login is read from the terminal's files folder, not taken from the cache
                // entry.
                long login = info != null ? GetTerminalLogin(info.FilesFolder) : 0;
                string terminalId = info != null ? info.TerminalId : "";
                string json = JsonConvert.SerializeObject(
                    TerminalIdentity.BuildAutoSltpMap(_symbolSettings, _autoSltpEnabled, terminalId, login, brokerKey),
                    Newtonsoft.Json.Formatting.Indented);
                // The path is recorded before the write is attempted, so a failed write still
                // counts as written for WriteAutoSltpToNewTerminals.
                _autoSltpWrittenPaths.Add(path);
                try
                {
                    Directory.CreateDirectory(path);
                    File.WriteAllText(Path.Combine(path, "hkb_auto_sltp.json"), json);
                }
                catch { /* terminal closed — orphaned file, ignore */ }
            }
        }
        catch { /* silent */ }
    }

    private void WriteAutoSltpToNewTerminals()
    {
        // Pruning paths that are no longer running makes a restarted terminal count as new again;
        // if any running path is unrecorded, every target is rewritten, not just the new ones.
        var current = GetAllRunningCybeNoPaths();
        _autoSltpWrittenPaths.IntersectWith(current);

        bool hasNew = current.Any(p => !_autoSltpWrittenPaths.Contains(p));
        if (hasNew)
            WriteAutoSltpToEa();
    }

    private void UpdateSettingsSectionLabel()
    {
        if (_lblSettingsSymbol == null) return;

        // Broker "X" with symbol "EURUSD" gives " — X · EURUSD", preferring _lastFocusedBrokerName
        // when it is non-empty; with no broker it gives " — EURUSD"; with no symbol the label is
        // empty.
        var text = _currentSymbol.Length > 0
            ? (_currentBroker.Length > 0
                ? $" — {(_lastFocusedBrokerName.Length > 0 ? _lastFocusedBrokerName : _currentBroker)} · {_currentSymbol}"
                : $" — {_currentSymbol}")
            : "";
        _lblSettingsSymbol.Text = text;
        // Re-lays out the parent so neighbouring controls follow the label's new width.
        _lblSettingsSymbol.Parent?.PerformLayout();
    }

    private void FlashSettingsPanels()
    {
        if (_settingsRow == null) return;
        var highlight = Color.FromArgb(14, 34, 56);
        var normalCol = Color.FromArgb(13, 16, 23);

        // Only direct Panel children are tinted; the timer below restores a fixed colour, not each
        // panel's earlier one.
        foreach (Control c in _settingsRow.Controls)
            if (c is Panel p) p.BackColor = highlight;

        // One-shot timer that stops and disposes itself on its first tick; each call gets its own
        // timer.
        var t = new System.Windows.Forms.Timer { Interval = 500 };
        t.Tick += (_, _) =>
        {
            foreach (Control c in _settingsRow.Controls)
                if (c is Panel p) p.BackColor = normalCol;
            t.Stop();
            t.Dispose();
        };
        t.Start();
    }

    private static void FlashCard(Panel card, Color? flashColor = null)
    {
        // After 150 ms the card always returns to BgPanel, whatever colour it had before.
        card.BackColor = flashColor ?? Color.FromArgb(28, 44, 62);
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += (_, _) =>
        {
            card.BackColor = BgPanel;
            t.Stop();
            t.Dispose();
        };
        t.Start();
    }

    private Panel BuildTerminalsPanel()
    {
        // Starts collapsed at height 0; RefreshTerminalsPanelIfChanged sets 64 when there is more
        // than one terminal.
        var panel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 0,
            BackColor = Color.FromArgb(10, 12, 18),
        };

        var lblTitle = new Label
        {
            Text = "// terminals",
            ForeColor = Dim,
            Font = new("Courier New", 10f, FontStyle.Regular),
            AutoSize = true,
            Location = new Point(15, 8)
        };
        panel.Controls.Add(lblTitle);

        _terminalsFlow = new FlowLayoutPanel
        {
            AutoSize = false,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            BackColor = Color.Transparent,
            Location = new Point(10, 28),
            Height = 32,
        };
        panel.Controls.Add(_terminalsFlow);

        _btnCopier = new Button
        {
            Text = Loc.T("copier.btn"),
            FlatStyle = FlatStyle.Flat,
            Size = new Size(96, 22),
            ForeColor = Blue,
            BackColor = Color.Transparent,
            Font = new("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TabStop = false,
        };
        _btnCopier.FlatAppearance.BorderColor = Blue;
        _btnCopier.FlatAppearance.BorderSize = 1;
        _btnCopier.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 0, 170, 255);
        _btnCopier.Click += (_, _) => OpenCopierForm();

        _lblCopierState = new Label
        {
            AutoSize = true,
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new("Courier New", 10f, FontStyle.Bold),
        };
        panel.Controls.Add(_btnCopier);
        panel.Controls.Add(_lblCopierState);
        UpdateCopierBadge();

        panel.Layout += (_, _) =>
        {
            // The flow width leaves 20 px of padding, the copier button, and 110 px for the badge:
            // a 760-wide panel with a 96-wide button gives 534.
            _terminalsFlow.Width = panel.Width - 20 - (_btnCopier?.Width ?? 0) - 110;
            if (_btnCopier != null)
            {
                // Right-aligns the button 12 px from the edge and places the badge 8 px to its
                // left.
                _btnCopier.Location = new Point(panel.Width - _btnCopier.Width - 12, 6);
                _lblCopierState.Location = new Point(_btnCopier.Left - _lblCopierState.Width - 8, 10);
            }
        };

        SetPanelDoubleBuffered(panel);
        return panel;
    }

    private void RefreshTerminalsPanelIfChanged()
    {
        if (_terminalsPanel == null) return;

        var cache = GetTerminalCache();

        var uniqueFolders = cache.Values
            .Select(v => v.FilesFolder)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The key pairs each sorted folder with its login, e.g. "a#1|b#2", so a login change also
        // triggers a rebuild.
        string key = string.Join("|", uniqueFolders.Select(f => f + "#" + GetTerminalLogin(f)));
        if (key == _lastTerminalKey) return;
        _lastTerminalKey = key;

        _terminalsFlow!.Controls.Clear();

        // Exactly one terminal hides the strip; zero shows "NO MT5 DETECTED"; two or more show one
        // toggle per folder.
        if (uniqueFolders.Length == 1)
        {
            _terminalsPanel.Height = 0;
            _terminalsPanel.Visible = false;
        }
        else
        {
            if (uniqueFolders.Length == 0)
            {
                var lbl = new Label
                {
                    Text = "NO MT5 DETECTED",
                    ForeColor = Dim,
                    Font = new("Courier New", 11f),
                    AutoSize = true,
                    Margin = new Padding(4, 4, 4, 0)
                };
                _terminalsFlow.Controls.Add(lbl);
            }
            else
            {
                foreach (var folderPath in uniqueFolders)
                {
                    var info = cache.Values.FirstOrDefault(v => v.FilesFolder.Equals(folderPath, StringComparison.OrdinalIgnoreCase));
                    string title = info != null ? TerminalDisplayName(info) : folderPath;
                    // Folders with no stored choice default to enabled.
                    bool isEnabled = !_terminalEnabled.TryGetValue(folderPath, out bool v) || v;
                    _terminalsFlow.Controls.Add(CreateTerminalToggleButton(folderPath, title, isEnabled));
                }
            }

            _terminalsPanel.Height = 64;
            _terminalsPanel.Visible = true;
        }

        // Width is locked at 780 and height to 752 plus the strip: 752 when hidden, 816 when
        // shown.
        var h = 752 + _terminalsPanel.Height;
        MinimumSize = new Size(780, h);
        MaximumSize = new Size(780, h);
        if (Height != h) Height = h;
    }

    private List<(string login, string label)> GetCopierAccounts()
    {
        var list = new List<(string login, string label)>();
        // Yields one entry per folder, skipping logins of 0 or less, sorted by label ignoring
        // case.
        foreach (var group in GetTerminalCache().Values
            .GroupBy(v => v.FilesFolder, StringComparer.OrdinalIgnoreCase))
        {
            var info = group.First();
            var login = GetTerminalLogin(info.FilesFolder);
            if (login <= 0) continue;
            // Deduplicated by login and shown as "Broker #Login".
            var label = TerminalDisplayName(info);
            // Appends "#login" only when the display name has no '#' already.
            if (!label.Contains('#')) label = $"{label} #{login}";
            // When two folders share a login, the first one grouped is kept.
            if (list.Any(x => x.login == login.ToString())) continue;
            list.Add((login.ToString(), label));
        }
        return list.OrderBy(x => x.label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void OpenCopierForm()
    {
        // Shown modally; SettingsChanged refreshes the badge while the dialog is open, and it is
        // refreshed once more after it closes.
        using var form = new CopierForm(GetCopierAccounts());
        form.SettingsChanged += UpdateCopierBadge;
        form.ShowDialog(this);
        UpdateCopierBadge();
    }

    private void UpdateCopierBadge()
    {
        if (_lblCopierState == null) return;

        var settings = CopierConfig.Load();
        // ON requires a loaded config, Enabled set, and at least one account whose role is
        // "FOLLOWER".
        bool enabled = settings?.Enabled == true && settings.Accounts.Values.Any(a => a.Role == "FOLLOWER");
        _lblCopierState.Text = enabled ? Loc.T("copier.on") : Loc.T("copier.off");
        _lblCopierState.ForeColor = enabled ? Green : Dim;
        _terminalsPanel?.PerformLayout();
    }

    private static void PublishCopierConfigAtStartup()
    {
        var config = CopierConfig.Load();
        // A null config means nothing is published.
        if (config == null) return;

        // The config is saved only when ForceOffAtStartup reports a change; save and publish
        // errors are both ignored.
        if (CopierConfig.ForceOffAtStartup(config))
        {
            try { CopierConfig.Save(config); } catch { }
        }

        try { CopierConfig.WriteAll(config); } catch { }
    }

    private Button CreateTerminalToggleButton(string filesFolder, string brokerName, bool enabled)
    {
        var btn = new Button
        {
            FlatStyle = FlatStyle.Flat,
            AutoSize = false,
            Height = 28,
            ForeColor = enabled ? Green : Dim,
            BackColor = Color.Transparent,
            Font = new("Segoe UI", 10f, FontStyle.Regular),
            Cursor = Cursors.Hand,
            TabStop = false,
            Margin = new Padding(0, 2, 6, 2)
        };
        btn.Text = (enabled ? "● " : "○ ") + brokerName;
        // Width is the measured text width plus 20 px, recomputed on toggle because the bullet
        // glyph changes.
        btn.Width = TextRenderer.MeasureText(btn.Text, btn.Font).Width + 20;
        btn.FlatAppearance.BorderColor = enabled ? Green : Dim;
        btn.FlatAppearance.BorderSize = 1;
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 0, 255, 136);

        btn.Click += (_, _) =>
        {
            // Reads the current state with the same enabled default used at build time, so the
            // first click on an untouched folder disables it.
            bool prev = !_terminalEnabled.TryGetValue(filesFolder, out bool v) || v;
            bool newEnabled = !prev;
            _terminalEnabled[filesFolder] = newEnabled;

            // Update UI immediately with the captured title
            btn.Text = (newEnabled ? "● " : "○ ") + brokerName;
            btn.ForeColor = newEnabled ? Green : Dim;
            btn.FlatAppearance.BorderColor = newEnabled ? Green : Dim;
            btn.Width = TextRenderer.MeasureText(btn.Text, btn.Font).Width + 20;
        };

        return btn;
    }

    private void OnBrokerChanged(string oldBroker, string newBroker,
                                 string incomingNormalizedSymbol = "",
                                 string newTerminalId = "",
                                 long newLogin = 0)
    {
        // Logs both the old and new identities before any field changes.
        Console.WriteLine($"[HKB] TerminalChanged: '{oldBroker}'({_currentTerminalId}:{_currentLogin})→'{newBroker}'({newTerminalId}:{newLogin}) | currentSym='{_currentSymbol}' incomingSym='{incomingNormalizedSymbol}'");
        // Save the previous symbol/account settings before the shown identity changes.
        SaveCurrentSymbolSettings();
        // Assignment must follow SaveCurrentSymbolSettings, which builds its key from these
        // fields; swapping the order would file old values under the new identity.
        _currentBroker     = newBroker;
        _currentTerminalId = newTerminalId;
        _currentLogin      = newLogin;

        // The incoming symbol wins; with neither symbol present, the inputs and label are left as
        // they are.
        string symbol = incomingNormalizedSymbol.Length > 0 ? incomingNormalizedSymbol : _currentSymbol;
        if (symbol.Length > 0)
        {
            // Unresolved keys fall back to 0.01 lots with SL and TP of 0; the flash is suppressed
            // for both outcomes.
            bool found = TerminalIdentity.TryResolve(_symbolSettings, _currentTerminalId, _currentLogin, _currentBroker, symbol, out var settings, out var resolvedKey);
            Console.WriteLine($"[HKB] TerminalChanged: key='{resolvedKey}' loaded={found} lots={settings?.LotSize}");
            if (found && settings != null)
                ApplySymbolSettings(settings.LotSize, settings.StopLoss, settings.TakeProfit, flash: false);
            else
                ApplySymbolSettings(0.01m, 0, 0, flash: false);
            UpdateSettingsSectionLabel();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Stores the press point in client coordinates as the drag anchor.
        if (e.Button == MouseButtons.Left)
            _dragOrigin = e.Location;
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Shifts the window by the cursor's offset from the anchor, keeping the grabbed point
        // under the cursor: anchor (100,10) and cursor (110,15) move the window by (10,5).
        if (e.Button == MouseButtons.Left)
            Location = new Point(
                Location.X + e.X - _dragOrigin.X,
                Location.Y + e.Y - _dragOrigin.Y);
        base.OnMouseMove(e);
    }
}

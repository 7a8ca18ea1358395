/*
 * Provides MainForm's dialogs: a blocking update prompt, one-at-a-time journal and risk-manager
 * windows, and the rule that arming waits on today's before-trade journal entry. Journal
 * completion is kept in _journalBeforeDone and _journalBeforeDoneDate. The journal form's callback
 * sets them, and so does a startup lookup of the saved journal document. When either path finds
 * the entry completed, it restyles the journal button and then calls UpdateArmButtonVisual. The
 * flag only counts while its date equals _currentBrokerDate, so a new broker date locks arming
 * again without clearing the flag.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json;

partial class MainForm : Form
{
    /// <summary>
    /// Blocks the app with a mandatory update dialog — the only choices are updating or exiting.
    /// </summary>
    private void ShowMandatoryUpdate(string version, string downloadUrl, string releaseNotes, string installerHash)
    {
        // Borderless with no control box, so there is no title-bar close; the dialog is disposed
        // when ShowDialog returns. Closed any other way than by the update (the system close),
        // it exits the application as the Exit button does.
        using var dlg = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            Size = new Size(420, 270),
            BackColor = BgPanel,
            StartPosition = FormStartPosition.CenterParent,
            ControlBox = false
        };

        // Red glow border
        dlg.Paint += (_, e) =>
        {
            // The rectangle is drawn to Width-1 and Height-1 because DrawRectangle puts the right
            // and bottom edges at x+width; on the 420-pixel-wide dialog the right edge lands on
            // pixel 419, the last visible column.
            using var p = new Pen(Red, 1);
            e.Graphics.DrawRectangle(p, 0, 0, dlg.Width - 1, dlg.Height - 1);
        };

        var title = new Label
        {
            Text = Loc.T("update.required_title"),
            ForeColor = Red,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(20, 22)
        };
        var subtitle = new Label
        {
            Text = string.Format(Loc.T("update.required_msg"), version),
            ForeColor = Color.FromArgb(200, 208, 220),
            Font = new Font("Segoe UI", 11f, FontStyle.Regular),
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(20, 56)
        };
        var notes = new Label
        {
            Text = releaseNotes,
            ForeColor = Dim,
            Font = new Font("Segoe UI", 10f, FontStyle.Regular),
            Size = new Size(380, 50),
            BackColor = Color.Transparent,
            Location = new Point(20, 112)
        };

        var btnUpdate = new Button
        {
            Text = Loc.T("update.btn_now"),
            FlatStyle = FlatStyle.Flat,
            Size = new Size(200, 36),
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TabStop = false,
            Location = new Point(110, 178)
        };
        btnUpdate.FlatAppearance.BorderColor = Green;
        // An alpha of 20 out of 255 gives only a faint green tint on hover.
        btnUpdate.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 0, 255, 136);
        // The dialog closes (with OK) before the download starts, so the modal loop ends first; an
        // exception from the awaited call escapes an async void handler.
        btnUpdate.Click += async (_, __) =>
        {
            dlg.DialogResult = DialogResult.OK;
            await DownloadAndLaunchUpdate(downloadUrl, installerHash, version);
        };

        var btnExit = new Button
        {
            Text = "Exit",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(80, 36),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11f, FontStyle.Regular),
            Cursor = Cursors.Hand,
            TabStop = false,
            Location = new Point(330, 178)
        };
        btnExit.FlatAppearance.BorderSize = 0;
        btnExit.FlatAppearance.MouseOverBackColor = Color.Transparent;
        // Exit ends the application directly without setting a DialogResult.
        btnExit.Click += (_, __) => Application.Exit();

        var hint = new Label
        {
            Text = Loc.T("update.required_hint"),
            ForeColor = Dim,
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(20, 236)
        };

        dlg.Controls.AddRange(new Control[] { title, subtitle, notes, btnUpdate, btnExit, hint });
        // Only the OK result set by the update button lets this method return normally; every
        // other outcome exits the application.
        if (dlg.ShowDialog(this) != DialogResult.OK) Application.Exit();
    }

    // ── Journal ─────────────────────────────────────────────────

    private void OpenJournal()
    {
        // One journal window at a time: a live instance is brought forward instead of opening a
        // second one.
        if (_journalForm != null && !_journalForm.IsDisposed) { _journalForm.BringToFront(); return; }

        // The callback stamps completion with the broker date current when it fires, not when the
        // form opened. A false value clears the flag but leaves the button styling unchanged.
        _journalForm = new JournalForm(_currentBrokerDate, _currentAccountNumber, beforeDone =>
        {
            // Called when before entry is submitted
            _journalBeforeDone = beforeDone;
            _journalBeforeDoneDate = _currentBrokerDate;
            if (beforeDone)
            {
                _btnJournal.Text      = "📓✓ " + Loc.T("btn.journal_short");
                _btnJournal.ForeColor = Green;
                _btnJournal.FlatAppearance.BorderColor = Green;
                UpdateArmButtonVisual();
            }
        });
        // Clearing the field on close lets the next OpenJournal create a new form.
        _journalForm.FormClosed += (_, __) => _journalForm = null;
        _journalForm.Show(this);
    }

    // ── Require Journal Before Trade ────────────────────────────

    private bool IsJournalDoneToday() =>
        _journalBeforeDone && _journalBeforeDoneDate == _currentBrokerDate;

    private void UpdateArmButtonVisual()
    {
        // While armed or halted, the toggle button shows that state, so this refresh leaves it
        // untouched.
        if (_armed || _riskHalted) return;
        // The setting is reloaded on every refresh, so a change saved in the risk manager applies
        // at once.
        LoadRequireJournalSetting();
        // For example, a flag set on the previous broker date makes IsJournalDoneToday false, so
        // the button gets the dim locked look.
        if (_requireJournalBeforeTrade && !IsJournalDoneToday())
        {
            _btnToggle.ForeColor = Dim;
            _btnToggle.FlatAppearance.BorderColor = Dim;
            _btnToggle.Text = "🔒 " + Loc.T("btn.arm");
        }
        else
        {
            _btnToggle.ForeColor = Amber;
            _btnToggle.FlatAppearance.BorderColor = Amber;
            _btnToggle.Text = Loc.T("btn.arm");
        }
    }

    /// Check Firestore to see if before-entry journal already exists for today — call after account info is known.
    private async void CheckTodayJournalOnStartup()
    {
        // The method is async void, so this outer catch keeps lookup or parsing errors from
        // escaping to the caller.
        try
        {
            if (string.IsNullOrEmpty(_currentAccountNumber) ||
                string.IsNullOrEmpty(_currentBrokerDate)) return;
            var raw = await FirebaseService.GetJournalDoc(_currentAccountNumber, _currentBrokerDate);
            if (raw == null) return;
            dynamic? d = JsonConvert.DeserializeObject(raw);

            // A response without a fields object is treated like a missing document.
            if (d?.fields == null) return;

            bool beforeDone = false;
            // Dynamic member access throws if before_completed or booleanValue is absent, so
            // beforeDone stays false in that case.
            try
            {
                beforeDone = (bool)d.fields.before_completed.booleanValue;
            }
            catch
            {
            }

            if (beforeDone)
            {
                _journalBeforeDone = true;
                _journalBeforeDoneDate = _currentBrokerDate;
                // BeginInvoke needs a window handle. Without one the restyle is skipped, but the
                // flag is already set, so later UpdateArmButtonVisual calls still use it.
                if (IsHandleCreated)
                {
                    // The restyle is queued on the form's UI thread rather than run inline after
                    // the await.
                    BeginInvoke(new Action(() =>
                    {
                        _btnJournal.Text      = "📓✓ " + Loc.T("btn.journal_short");
                        _btnJournal.ForeColor = Green;
                        _btnJournal.FlatAppearance.BorderColor = Green;
                        UpdateArmButtonVisual();
                    }));
                }
            }
        }
        catch (Exception ex) { Console.WriteLine("Journal startup check error: " + ex.Message); }
    }

    private void OpenRiskManager()
    {
        // While the risk manager is locked for the current broker date, the method does nothing.
        if (RiskManagerForm.IsCurrentlyLocked(_currentBrokerDate)) return;
        if (_riskManagerForm != null && !_riskManagerForm.IsDisposed)
        {
            _riskManagerForm.BringToFront(); return;
        }

        // The form gets a snapshot of the last known P&L, trades, streak and halt state. Its first
        // callback resets the halt. The second runs after settings change: it pushes them to the
        // EA, reloads the journal requirement and refreshes the arm button.
        _riskManagerForm = new RiskManagerForm(
            _lastKnownPnl, _lastKnownTrades, _lastKnownStreak, _riskHalted,
            () =>
            {
                ResetRiskHalt();
            },
            () =>
            {
                WriteRiskSettingsToEa();
                LoadRequireJournalSetting();
                UpdateArmButtonVisual();
            },
            _currentBrokerDate);
        // On close, the field is cleared so the window can be reopened, and the risk button is
        // refreshed to match.
        _riskManagerForm.FormClosed += (_, __) =>
        {
            _riskManagerForm  = null;
            UpdateRiskButtonState();
        };
        _riskManagerForm.Show(this);
    }
}

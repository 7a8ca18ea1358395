/*
 * Builds the after-session panel of a journal form: a trade grid with add and remove buttons, ten
 * violation checkboxes, net R and valid-trade inputs, four grade buttons, a result and streak
 * line, and a multi-line box for tomorrow's change. Layout runs top to bottom by passing a running
 * y offset through the builders, and each builder or section adds its own height to it. Toggling a
 * violation calls UpdatePassFail, which shows fail if any violation is checked. A grade click
 * calls SelectGrade, which highlights only the chosen button. SwitchTab swaps the before and after
 * panels, and the status updaters do nothing while _loading is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

internal sealed partial class JournalForm : Form
{
    // ════════════════════════════════════════════════════════════════════════
    // AFTER PANEL
    // ════════════════════════════════════════════════════════════════════════
    private void BuildAfterPanel()
    {
        // Running vertical offset inside _pnlAfter; every section adds its height so the next one
        // stacks below it.
        int y = 0;

        // The title sits at y+10 and the subtitle at y+30, and the later y += 48 reserves room for
        // both.
        _pnlAfter.Controls.Add(new Label {
            Text = Loc.T("journal.trades_title"), ForeColor = Blue, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(16, y + 10)
        });
        _pnlAfter.Controls.Add(new Label {
            Text = Loc.T("journal.trades_subtitle"),
            ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(16, y + 30)
        });
        y += 48;

        // ── Trade grid ────────────────────────────────────────────────────────
        BuildTradeGrid(ref y);

        // Add / Remove row buttons
        Button btnAdd = MakeBtn(Loc.T("journal.trade_add"), new Point(20, y), new Size(80, 28),
                                BgBox, Blue, Blue);
        // Replaces the 12px Segoe UI font that MakeBtn sets with a smaller monospace one to fit
        // the 80px button.
        btnAdd.Font = new Font("Courier New", 10f, FontStyle.Bold, GraphicsUnit.Pixel);
        btnAdd.Click += (_,__) => {
            // The grid is capped at 12 rows, so clicks beyond that are ignored.
            if (_grid.Rows.Count >= 12) return;
            // The row number comes from the current count: with 4 rows the new row is numbered
            // "5".
            int n = _grid.Rows.Count + 1;
            // The nine values follow the column order: number, current time as HH:mm, empty
            // thesis, "15M" timeframe, empty R, emotion "3", +2R "N", valid "Y" and an empty note.
            _grid.Rows.Add(n.ToString(), DateTime.Now.ToString("HH:mm"), "", "15M", "", "3", "N", "Y", "");
        };

        Button btnRemove = MakeBtn(Loc.T("journal.trade_remove"), new Point(108, y), new Size(90, 28),
                                   BgBox, Red, Red);
        btnRemove.Font = new Font("Courier New", 10f, FontStyle.Bold, GraphicsUnit.Pixel);
        btnRemove.Click += (_,__) => {
            // Removes the row that holds the current cell, and does nothing when the grid is empty
            // or has no current cell.
            if (_grid.Rows.Count > 0 && _grid.CurrentRow != null)
                _grid.Rows.RemoveAt(_grid.CurrentRow.Index);
        };

        _pnlAfter.Controls.AddRange(new Control[] { btnAdd, btnRemove });
        // 28px button height plus an 8px gap.
        y += 36;

        // ── Divider ───────────────────────────────────────────────────────────
        DividerOn(_pnlAfter, y); y++;
        // DividerOn draws a 1px line, the y++ above steps past it, and this adds an 8px gap.
        y += 8;

        // ── Violations ────────────────────────────────────────────────────────
        _pnlAfter.Controls.Add(new Label {
            Text = Loc.T("journal.violations_title"), ForeColor = Red, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(16, y)
        });
        _pnlAfter.Controls.Add(new Label {
            Text = Loc.T("journal.violations_subtitle"),
            ForeColor = Red, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(16, y + 20)
        });
        y += 40;

        // The key order fixes each checkbox's index in _violations, and the loop bound of 10
        // matches the ten keys.
        string[] vKeys = { "journal.v_no_presession","journal.v_exceeded_risk","journal.v_moved_stop",
                           "journal.v_revenge","journal.v_exceeded_attempts","journal.v_past_hard_stop",
                           "journal.v_outside_plan","journal.v_emotion_7plus","journal.v_added_to_loser",
                           "journal.v_ignored_stop" };
        for (int i = 0; i < 10; i++)
        {
            // MakeCheckbox advances y by 24 per box, so the ten boxes take 240px.
            _violations[i] = MakeCheckbox(_pnlAfter, ref y, Loc.T(vKeys[i]), false, Red);
            // Re-evaluate PASS/FAIL colour on each violation toggle
            int idx = i;
            // idx is a per-iteration copy, so each handler recolours its own box. This handler
            // sets the colour even while _loading is set, unlike the one MakeCheckbox attaches,
            // and UpdatePassFail then returns early in that case.
            _violations[i].CheckedChanged += (_, __) => {
                _violations[idx].ForeColor = _violations[idx].Checked ? Red : Dim;
                UpdatePassFail();
            };
        }
        y += 4;

        // ── Divider ───────────────────────────────────────────────────────────
        DividerOn(_pnlAfter, y); y++;
        y += 8;

        // ── Net R (required) ──────────────────────────────────────────────────
        _pnlAfter.Controls.Add(new Label {
            Text = Loc.T("journal.net_r"), ForeColor = LabelCol, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(20, y + 6)
        });
        // The label is drawn at y+6 to line up with the 36px-tall input, and y += 44 is that
        // height plus an 8px gap.
        _txtNetR = MakeInput(_pnlAfter, new Point(160, y), 100, Green);
        y += 44;

        // ── Valid Trades ──────────────────────────────────────────────────────
        _pnlAfter.Controls.Add(new Label {
            Text = Loc.T("journal.valid_trades"), ForeColor = LabelCol, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(20, y + 6)
        });
        // X and Y inputs: X spans 160 to 210, the "of" label sits at 220, and Y starts at 248.
        _txtValidX = MakeInput(_pnlAfter, new Point(160, y), 50, Blue);
        _pnlAfter.Controls.Add(new Label {
            Text = Loc.T("journal.of"), ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 11f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(220, y + 8)
        });
        _txtValidY = MakeInput(_pnlAfter, new Point(248, y), 50, Blue);
        y += 44;

        // ── Divider ───────────────────────────────────────────────────────────
        DividerOn(_pnlAfter, y); y++;
        y += 8;

        // ── Day Grade ─────────────────────────────────────────────────────────
        _pnlAfter.Controls.Add(new Label {
            Text = Loc.T("journal.grade"), ForeColor = LabelCol, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(20, y + 6)
        });

        // grades and gColors are parallel arrays, and SelectGrade repeats the same colour order,
        // so index gi means the same grade in both places.
        string[] grades = { "A", "B", "C", "F" };
        Color[]  gColors = { Green, Blue, Amber, Red };
        // Each 44px button sits 52px after the previous one, leaving 8px gaps: A at 120, B at 172,
        // C at 224 and F at 276.
        int bx = 120;
        for (int gi = 0; gi < 4; gi++)
        {
            int idx = gi; // captured
            string g = grades[gi];

            var btn = new Button
            {
                Text      = g,
                FlatStyle = FlatStyle.Flat,
                Size      = new Size(44, 32),
                Location  = new Point(bx, y),
                ForeColor = gColors[gi],
                BackColor = Color.Transparent,
                Font      = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel),
                Cursor    = Cursors.Hand,
                TabStop   = false
            };
            btn.FlatAppearance.BorderColor        = gColors[gi];
            btn.FlatAppearance.BorderSize         = 1;
            // Hovering shows the grade colour at alpha 30 over the panel.
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, gColors[gi].R, gColors[gi].G, gColors[gi].B);
            // The click passes both the letter and the index, so SelectGrade knows which button to
            // fill.
            btn.Click += (_,__) => SelectGrade(g, idx);
            // The button is kept in _gradeButtons so SelectGrade can restyle all four together.
            _gradeButtons[gi] = btn;
            _pnlAfter.Controls.Add(btn);
            bx += 52;
        }
        y += 44;

        // ── Divider ───────────────────────────────────────────────────────────
        DividerOn(_pnlAfter, y); y++;
        y += 8;

        // ── Calculated result + streak ────────────────────────────────────────
        _lblResult = new Label {
            Text      = "—", ForeColor = Dim, BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 20f, FontStyle.Bold, GraphicsUnit.Pixel),
            Size      = new Size(240, 36), Location = new Point(20, y),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The streak text is the localized label followed by ": 0".
        _lblStreak = new Label {
            Text = Loc.T("journal.streak") + ": 0", ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 12f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(280, y + 8)
        };
        _pnlAfter.Controls.AddRange(new Control[] { _lblResult, _lblStreak });
        y += 44;

        // ── Divider ───────────────────────────────────────────────────────────
        DividerOn(_pnlAfter, y); y++;
        y += 8;

        // ── Change for tomorrow ───────────────────────────────────────────────
        _pnlAfter.Controls.Add(new Label {
            Text = Loc.T("journal.change_tomorrow"), ForeColor = LabelCol, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(20, y)
        });
        y += 18;

        // Same framing as MakeInput, but larger and multi-line: the 464x70 wrapper shows the
        // border colour, a 3px amber strip covers its left edge, and the inner panel at (3,1)
        // sized 460x68 leaves a 1px border on the top, right and bottom.
        var txtChangeWrapper = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(20, y),
            Size      = new Size(464, 70)
        };
        var txtChangeStrip = new Panel
        {
            BackColor = Amber,
            Location  = new Point(0, 0),
            Size      = new Size(3, 70)
        };
        var txtChangeInnerPanel = new Panel
        {
            BackColor = BgBox,
            Location  = new Point(3, 1),
            Size      = new Size(460, 68)
        };
        // The text box is inset at (8,6) with a 444x56 size, so it stays inside the 460x68 inner
        // panel.
        _txtChangeTomorrow = new TextBox {
            Font        = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor   = Color.White, BackColor = BgBox,
            BorderStyle = BorderStyle.None, Multiline = true,
            Size        = new Size(444, 56),
            Location    = new Point(8, 6),
            ScrollBars  = ScrollBars.Vertical
        };
        // Focus turns the visible 1px border amber, and leaving the box restores it.
        _txtChangeTomorrow.Enter += (_,__) => txtChangeWrapper.BackColor = Amber;
        _txtChangeTomorrow.Leave += (_,__) => txtChangeWrapper.BackColor = BorderCol;

        txtChangeInnerPanel.Controls.Add(_txtChangeTomorrow);
        txtChangeWrapper.Controls.AddRange(new Control[] { txtChangeStrip, txtChangeInnerPanel });
        _pnlAfter.Controls.Add(txtChangeWrapper);
        // 70px box height plus a 10px gap.
        y += 80;
    }

    /// <summary>
    /// Creates the grid at the current y, adds it to _pnlAfter and advances the caller's y past it.
    /// </summary>
    private void BuildTradeGrid(ref int y)
    {
        // Users cannot add or delete rows in the grid itself, so rows change only through the add
        // and remove buttons. Selection is limited to a single cell.
        _grid = new DataGridView
        {
            Location             = new Point(16, y),
            Size                 = new Size(488, 220),
            BackgroundColor      = BgBox,
            GridColor            = BorderCol,
            BorderStyle          = BorderStyle.None,
            CellBorderStyle      = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
            EnableHeadersVisualStyles = false,
            RowHeadersVisible    = false,
            AllowUserToAddRows   = false,
            AllowUserToDeleteRows= false,
            AllowUserToResizeRows= false,
            SelectionMode        = DataGridViewSelectionMode.CellSelect,
            MultiSelect          = false,
            // Show vertical scrollbar only when the trade list outgrows the grid.
            ScrollBars           = ScrollBars.Vertical,
            ColumnHeadersHeight  = 26,
            RowTemplate          = { Height = 24 },
            DefaultCellStyle     = new DataGridViewCellStyle {
                BackColor = BgBox, ForeColor = Color.White,
                SelectionBackColor = Color.FromArgb(30, Blue.R, Blue.G, Blue.B),
                SelectionForeColor = Color.White,
                Font      = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
                Padding   = new Padding(2, 0, 2, 0)
            },
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle {
                BackColor = BgForm, ForeColor = LabelCol,
                SelectionBackColor = BgForm, SelectionForeColor = LabelCol,
                Font      = new Font("Courier New", 9f, FontStyle.Bold, GraphicsUnit.Pixel),
                Alignment = DataGridViewContentAlignment.MiddleCenter
            }
        };
        // Note is a plain text column (no dropdown) so opening a cell never
        // swaps or squeezes any other column.
        _grid.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "num",      HeaderText = "#",     Width = 25,  ReadOnly = true },
            new DataGridViewTextBoxColumn { Name = "time",     HeaderText = "Time",  Width = 46 },
            new DataGridViewTextBoxColumn { Name = "thesis",   HeaderText = "Thesis",Width = 50 },
            new DataGridViewTextBoxColumn { Name = "tf",       HeaderText = "TF",    Width = 36 },
            new DataGridViewTextBoxColumn { Name = "r_result", HeaderText = "R",     Width = 42 },
            new DataGridViewTextBoxColumn { Name = "emotion",  HeaderText = "Emo",   Width = 32 },
            new DataGridViewTextBoxColumn { Name = "plus_2r",  HeaderText = "+2R",   Width = 30 },
            new DataGridViewTextBoxColumn { Name = "valid",    HeaderText = "Vld",   Width = 30 },
            new DataGridViewTextBoxColumn { Name = "note",     HeaderText = "Note",  AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill }  // fills all remaining space
        );
        // The eight fixed columns take 291px, and the note column fills whatever is left of the
        // 488px width.
        _pnlAfter.Controls.Add(_grid);
        // 220px grid height plus an 8px gap.
        y += 228;
    }

    // ════════════════════════════════════════════════════════════════════════
    // TAB SWITCH
    // ════════════════════════════════════════════════════════════════════════
    private void SwitchTab(int tab)
    {
        // 0 shows the before panel and 1 shows the after panel. Any other value hides both, dims
        // both tab buttons and uses the save_close text.
        _activeTab         = tab;
        _pnlBefore.Visible = tab == 0;
        _pnlAfter.Visible  = tab == 1;
        // Forces the shared parent to lay out again after the visibility change. The
        // null-conditional skips this when the panel has no parent.
        _pnlBefore.Parent?.PerformLayout();
        _btnTabBefore.ForeColor = tab == 0 ? Amber : Dim;
        _btnTabAfter.ForeColor  = tab == 1 ? Amber : Dim;
        // Requests a repaint so the new tab colours appear at once.
        _btnTabBefore.Invalidate();
        _btnTabAfter.Invalidate();
        _btnSave.Text = tab == 0 ? Loc.T("journal.save_before") : Loc.T("journal.save_close");
    }

    // ════════════════════════════════════════════════════════════════════════
    // CONTROL BUILDERS
    // ════════════════════════════════════════════════════════════════════════
    private void DividerOn(Panel parent, int y)
    {
        // A 520px-wide, 1px-tall line at x=0 in the border colour.
        parent.Controls.Add(new Panel {
            BackColor = BorderCol,
            Location  = new Point(0, y),
            Size      = new Size(520, 1)
        });
    }

    /// <summary>
    /// Returns the button without adding it to a parent, so the caller must add it. The hover
    /// colour is the foreground colour at alpha 30.
    /// </summary>
    private Button MakeBtn(string text, Point loc, Size size,
                           Color bg, Color fg, Color border)
    {
        var btn = new Button {
            Text      = text, FlatStyle = FlatStyle.Flat,
            Location  = loc,  Size      = size,
            BackColor = bg,   ForeColor = fg,
            Font      = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand, TabStop = false
        };
        btn.FlatAppearance.BorderColor         = border;
        btn.FlatAppearance.BorderSize          = 1;
        btn.FlatAppearance.MouseOverBackColor  = Color.FromArgb(30, fg.R, fg.G, fg.B);
        return btn;
    }

    /// <summary>
    /// Wraps a borderless text box in three panels: the wrapper shows the border colour, a 3px
    /// accent strip sits on its left, and the inner panel at (3,1) sized width-4 by 34 leaves a 1px
    /// border. For width 100 the inner panel spans x 3 to 99.
    /// </summary>
    private TextBox MakeInput(Panel parent, Point loc, int width, Color accent)
    {
        var wrapper = new Panel {
            BackColor = BorderCol,
            Location  = loc,
            Size      = new Size(width, 36)
        };
        var strip = new Panel {
            BackColor = accent,
            Location  = new Point(0, 0),
            Size      = new Size(3, 36)
        };
        var inner = new Panel {
            BackColor = BgBox,
            Location  = new Point(3, 1),
            Size      = new Size(width - 4, 34)
        };
        var txt   = new TextBox {
            Font        = new Font("Courier New", 13f, FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor   = Color.White, BackColor = BgBox,
            BorderStyle = BorderStyle.None,
            PlaceholderText = "0",
            Width       = width - 20
        };
        // The text box height follows its font, so it is re-centred vertically on each layout. A
        // 20px-tall box would sit at (34-20)/2 = 7.
        inner.Layout += (_,__) => txt.Location = new Point(8, (inner.Height - txt.Height) / 2);
        // Focus turns the visible border the accent colour, and leaving restores the border
        // colour.
        txt.Enter += (_,__) => wrapper.BackColor = accent;
        txt.Leave += (_,__) => wrapper.BackColor = BorderCol;

        inner.Controls.Add(txt);
        wrapper.Controls.AddRange(new Control[] { strip, inner });
        // Adds the wrapper to the parent but leaves y unchanged; callers advance their own offset,
        // by 44 in BuildAfterPanel.
        parent.Controls.Add(wrapper);
        return txt;
    }

    /// <summary>
    /// Returns the left box; the right one comes back through the out parameter.
    /// </summary>
    private TextBox InputPair(Panel parent, ref int y,
                              string labelL, string prefixL, Color accentL,
                              string labelR, string prefixR, Color accentR,
                              out TextBox right)
    {
        // The two 230px inputs start at x 20 and x 266, each 16px below its label. y then grows by
        // 58, which is 16 + 36 + 6.
        int inputW = 230;
        int x0 = 20;
        parent.Controls.Add(new Label {
            Text = labelL, ForeColor = LabelCol, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(x0, y)
        });
        var left = MakeInput(parent, new Point(x0, y + 16), inputW, accentL);
        parent.Controls.Add(new Label {
            Text = labelR, ForeColor = LabelCol, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Bold, GraphicsUnit.Pixel), AutoSize = true,
            Location = new Point(x0 + inputW + 16, y)
        });
        right = MakeInput(parent, new Point(x0 + inputW + 16, y + 16), inputW, accentR);
        y += 58;
        return left;
    }

    private CheckBox MakeCheckbox(Panel parent, ref int y, string text, bool def, Color accent)
    {
        // A box that starts checked uses the accent colour, otherwise the dim colour.
        var chk = new CheckBox {
            Text      = text, Checked   = def,
            ForeColor = def ? accent : Dim, BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true, Location  = new Point(24, y), Cursor = Cursors.Hand
        };
        chk.CheckedChanged += (_, __) => {
            // While _loading is set, toggles leave the colour unchanged.
            if (!_loading)
                chk.ForeColor = chk.Checked ? accent : Dim;
        };
        parent.Controls.Add(chk);
        // Each checkbox takes a 24px row.
        y += 24;
        return chk;
    }

    // ════════════════════════════════════════════════════════════════════════
    // INTERACTIONS
    // ════════════════════════════════════════════════════════════════════════
    private void SelectGrade(string grade, int idx)
    {
        // Stores the letter and fills only the button at idx, giving it a BgForm text colour. The
        // others return to transparent with coloured text. gc must keep the same order as gColors
        // in BuildAfterPanel.
        _selectedGrade = grade;
        Color[] gc = { Green, Blue, Amber, Red };
        for (int i = 0; i < 4; i++)
        {
            if (i == idx) { _gradeButtons[i].BackColor = gc[i]; _gradeButtons[i].ForeColor = BgForm; }
            else           { _gradeButtons[i].BackColor = Color.Transparent; _gradeButtons[i].ForeColor = gc[i]; }
        }
    }

    private void UpdatePreStatus()
    {
        // Skipped while _loading is set, so the label keeps its current text during loading.
        if (_loading) return;
        int count      = _preChecks.Count(c => c.Checked);
        bool hasSig    = !string.IsNullOrWhiteSpace(_txtSignature.Text);
        // Complete needs all 8 checks and a non-blank signature. Otherwise the count goes into the
        // format string, so 5 checked boxes show the incomplete text with 5.
        if (count == 8 && hasSig)
        {
            _lblPreStatus.Text = Loc.T("journal.pre_complete");
            _lblPreStatus.ForeColor = Green;
        }
        else
        {
            _lblPreStatus.Text = string.Format(Loc.T("journal.pre_incomplete_fmt"), count);
            _lblPreStatus.ForeColor = Amber;
        }
    }

    private void UpdatePassFail()
    {
        if (_loading) return;
        // Only the violation checkboxes decide the result: one checked box means fail, and none
        // means pass. The grade and the net R do not affect it.
        bool anyViolation = _violations.Any(v => v.Checked);
        if (anyViolation)
        {
            _lblResult.Text      = "✕ " + Loc.T("journal.fail");
            _lblResult.ForeColor = Red;
        }
        else
        {
            _lblResult.Text      = "● " + Loc.T("journal.pass");
            _lblResult.ForeColor = Green;
        }
    }
}

/*
 * Shows a borderless, always-on-top dialog that checks each follower's preflight snapshot every
 * two seconds. For each follower account it lists how master symbols map to follower symbols, with
 * value per point, lot sizing and a status colored by level. RefreshGrid builds header lines and
 * rows, then compares them as one text signature with the last one so an unchanged snapshot skips
 * the rebuild. Editing a follower-symbol cell writes into that account's symbol map, calls the
 * save callback and clears the signature so the next tick redraws. In confirm mode an extra button
 * closes the dialog with OK, while Close always returns Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

internal class PreflightForm : Form
{
    static readonly Color BgForm   = Color.FromArgb(8, 10, 15);
    static readonly Color BgBox    = Color.FromArgb(13, 16, 24);
    static readonly Color BorderCol= Color.FromArgb(26, 32, 48);
    static readonly Color Green    = Color.FromArgb(0, 255, 136);
    static readonly Color Red      = Color.FromArgb(255, 51, 85);
    static readonly Color Amber    = Color.FromArgb(255, 179, 0);
    static readonly Color Dim      = Color.FromArgb(74, 90, 112);
    static readonly Color White    = Color.FromArgb(232, 244, 255);

    readonly CopierSettings _s;
    readonly List<string>   _followers;
    readonly long           _master;
    readonly Action         _save;   // write the settings file and the bridge payload after an edit
    readonly DataGridView   _grid;
    readonly Label          _lblHead, _lblFoot;
    readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Signature of the last drawn content. RefreshGrid's text always contains "#", so resetting
    /// this to "" guarantees the next tick counts as changed.
    /// </summary>
    string _lastText = "";

    /// <summary>
    /// Follower ids arrive as strings and are parsed as longs on each refresh. The master id is
    /// compared with the "master" field each snapshot reports.
    /// </summary>
    public PreflightForm(CopierSettings s, List<string> followers, long master, bool confirmMode, Action saveAndWrite)
    {
        _s = s; _followers = followers; _master = master; _save = saveAndWrite;

        SuspendLayout();
        FormBorderStyle = FormBorderStyle.None;
        ClientSize      = new Size(920, 540);
        BackColor       = BgForm;
        StartPosition   = FormStartPosition.CenterParent;
        TopMost         = true;
        Paint += (_, e) => { using var p = new Pen(BorderCol); e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1); };

        Controls.Add(new Label { Text = Loc.T("copier.pf_title"), ForeColor = Amber, AutoSize = true,
            Location = new Point(16, 12), BackColor = Color.Transparent, Font = new Font("Segoe UI", 12, FontStyle.Bold) });
        Controls.Add(new Label { Text = Loc.T("copier.pf_sub"), ForeColor = Dim, Location = new Point(16, 34),
            Size = new Size(888, 30), BackColor = Color.Transparent, Font = new Font("Segoe UI", 10) });
        _lblHead = new Label { ForeColor = White, Location = new Point(16, 66), Size = new Size(888, 34),
            BackColor = Color.Transparent, Font = new Font("Consolas", 10) };
        Controls.Add(_lblHead);

        _grid = new DataGridView
        {
            Location = new Point(16, 104), Size = new Size(888, 360),
            BackgroundColor = BgBox, BorderStyle = BorderStyle.None, GridColor = BorderCol,
            RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EnableHeadersVisualStyles = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 24, EditMode = DataGridViewEditMode.EditOnEnter,
        };
        _grid.ColumnHeadersDefaultCellStyle.BackColor = BgForm;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Dim;
        _grid.ColumnHeadersDefaultCellStyle.Font      = new Font("Segoe UI", 9, FontStyle.Bold);
        _grid.DefaultCellStyle.BackColor               = BgBox;
        _grid.DefaultCellStyle.ForeColor               = White;
        _grid.DefaultCellStyle.SelectionBackColor      = Color.FromArgb(30, 40, 60);
        _grid.DefaultCellStyle.SelectionForeColor      = White;
        _grid.DefaultCellStyle.Font                    = new Font("Consolas", 10);
        // The terminal column is shown only when there is more than one follower, because with a
        // single account every row would repeat the same id.
        AddCol("acct",   Loc.T("copier.col_terminal"), 70,  followers.Count > 1);
        AddCol("msym",   Loc.T("copier.pf_col_msym"),  90,  true);
        AddCol("fsym",   Loc.T("copier.pf_col_fsym"),  110, true, editable: true);
        AddCol("how",    Loc.T("copier.pf_col_how"),   52,  true);
        AddCol("mvpp",   Loc.T("copier.pf_col_mvpp"),  100, true);
        AddCol("fvpp",   Loc.T("copier.pf_col_fvpp"),  100, true);
        AddCol("lots",   Loc.T("copier.pf_col_lots"),  96,  true);
        AddCol("status", Loc.T("copier.pf_col_status"),230, true);
        _grid.CellEndEdit += OnCellEndEdit;
        // Cell conversion errors from the grid are swallowed instead of raising an exception.
        _grid.DataError   += (_, e) => e.ThrowException = false;
        Controls.Add(_grid);

        _lblFoot = new Label { ForeColor = Dim, Location = new Point(16, 472), Size = new Size(600, 52),
            BackColor = Color.Transparent, Font = new Font("Segoe UI", 10) };
        Controls.Add(_lblFoot);

        var btnClose = MakeButton(Loc.T("copier.close"), 90, Dim); btnClose.Location = new Point(814, 490);
        btnClose.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(btnClose);

        if (confirmMode)
        {
            var btnConfirm = MakeButton(Loc.T("copier.pf_confirm"), 200, Green); btnConfirm.Location = new Point(606, 490);
            btnConfirm.Click += (_, __) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnConfirm);
        }
        ResumeLayout(false);

        _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        // Ticks pass force=false, so a snapshot identical to the last one leaves the grid
        // untouched and keeps the current selection.
        _timer.Tick += (_, __) => RefreshGrid(false);
        _timer.Start();
        // The timer is disposed when the form closes, so no tick runs against a closed form.
        FormClosed += (_, __) => _timer.Dispose();

        // The first draw is forced, so the grid fills immediately instead of waiting two seconds.
        RefreshGrid(true);
    }

    /// <summary>
    /// FillWeight values are relative widths under Fill mode, not pixels. Only columns passed with
    /// editable=true accept input, and they are underlined as a visual cue.
    /// </summary>
    void AddCol(string name, string header, int weight, bool visible, bool editable = false)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = name, HeaderText = header, FillWeight = weight, Visible = visible,
            ReadOnly = !editable, SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        if (editable)
            c.DefaultCellStyle.Font = new Font("Consolas", 10, FontStyle.Underline);
        _grid.Columns.Add(c);
    }

    /// <summary>
    /// Non-positive values show "-". For example, 1.23456 with "USD" renders as "1.2346 USD" under
    /// invariant culture.
    /// </summary>
    static string Money(double v, string ccy) =>
        v > 0 ? v.ToString("0.####", CultureInfo.InvariantCulture) + " " + ccy : "-";

    // ---- refresh ----------------------------------------------------------
    void RefreshGrid(bool force)
    {
        if (_grid.IsCurrentCellInEditMode) return;   // do not swallow the user's typing

        var head = new List<string>();
        var rows = new List<(string acct, PreflightRow r, Preflight p)>();
        int red = 0, amber = 0;

        foreach (string fid in _followers)
        {
            // A non-numeric id yields a null snapshot and falls into the waiting message below.
            Preflight p = long.TryParse(fid, out long f) ? CopierConfig.LoadPreflight(f, null) : null;
            // A snapshot is treated as not yet valid if its age is negative or older than 15000 ms
            // (15 s), or if it was produced for a different master. For example, an age of 20000
            // shows the waiting line for that follower.
            if (p == null || p.AgeMs is < 0 or > 15000 || p.H("master") != _master.ToString(CultureInfo.InvariantCulture))
            {
                head.Add(string.Format(Loc.T("copier.pf_waiting"), fid));
                continue;
            }
            if (p.H("error").Length > 0) { head.Add($"#{fid}: {p.H("error")}"); continue; }

            // Each valid follower contributes one header line. The fx conversion part is appended
            // only when the master and follower currencies differ.
            head.Add($"{string.Format(Loc.T("copier.pf_header"), fid, p.H("company"), p.H("ccy"), _master, p.H("master_company"), p.H("master_ccy"))}  |  {(p.Cross ? Loc.T("copier.pf_cross") : Loc.T("copier.pf_same"))}  |  {string.Format(Loc.T("copier.pf_riskeq"), p.RiskEq ? Loc.T("copier.riskeq_on") : Loc.T("copier.riskeq_off"))}" +
                        (p.H("master_ccy") != p.H("ccy") ? $"  |  fx {p.H("master_ccy")}->{p.H("ccy")} {p.Fx:0.#####}" : ""));
            foreach (var r in p.Rows) rows.Add((fid, r, p));
        }

        // ---- cheap change test -------------------------------------------
        string text = string.Join("\n", head) + "#" + string.Join("\n", rows.Select(x => x.acct + x.r));
        if (!force && text == _lastText) return;
        _lastText = text;

        // Only the first two header lines are shown, since the label is sized for about two lines.
        // Further followers appear only through the grid rows.
        _lblHead.Text = string.Join(Environment.NewLine, head.Take(2));

        // The scroll position is captured before clearing and restored below only if that row
        // index still exists after the rebuild.
        int top = _grid.FirstDisplayedScrollingRowIndex;
        _grid.Rows.Clear();
        foreach (var x in rows)
        {
            PreflightRow r = x.r; Preflight p = x.p;
            // The level decides both the row color and the red/amber counts used in the footer.
            var lvl = CopierConfig.Level(r, p);
            if (lvl == PreflightLevel.Red) red++; else if (lvl == PreflightLevel.Amber) amber++;

            // Lots are shown only for "OK" and "MARKET CLOSED" rows. For example, LotsPer1 0.5
            // with Ratio 0.25 renders as "0.5  (x0.25)".
            string lots = r.Status is "OK" or "MARKET CLOSED"
                ? r.LotsPer1.ToString("0.##", CultureInfo.InvariantCulture) + "  (x" + r.Ratio.ToString("0.####", CultureInfo.InvariantCulture) + ")"
                : "-";
            string note = r.Status + (r.Note.Length > 0 ? " - " + r.Note : "");
            int i = _grid.Rows.Add(new object[]
            {
                x.acct, r.MasterSym, r.FollowerSym, r.How, Money(r.MasterVpp, p.H("master_ccy")),
                Money(r.FollowerVpp, p.H("ccy")), lots, note,
            });
            var row = _grid.Rows[i];
            // The tag keeps the account id plus the master and follower symbols as they were when
            // drawn. OnCellEndEdit reads it because the edited cell no longer holds the old
            // symbol.
            row.Tag = (x.acct, r.MasterSym, r.FollowerSym);
            Color c = lvl == PreflightLevel.Red ? Red : lvl == PreflightLevel.Amber ? Amber : White;
            foreach (DataGridViewCell cell in row.Cells) cell.Style.ForeColor = c;
            // Full note in a tooltip so nothing is lost to the width.
            row.Cells["status"].ToolTipText = note;
        }
        if (top >= 0 && top < _grid.Rows.Count) _grid.FirstDisplayedScrollingRowIndex = top;

        // The summary is left out when no rows exist, but the edit hint always shows. The footer
        // color takes the worst level present: red, then amber, then dim.
        _lblFoot.Text = (rows.Count == 0 ? "" : string.Format(Loc.T("copier.pf_summary"), rows.Count, red, amber)) + Environment.NewLine + Loc.T("copier.pf_edit_hint");
        _lblFoot.ForeColor = red > 0 ? Red : amber > 0 ? Amber : Dim;
    }

    // ---- editing the map --------------------------------------------------
    void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
    {
        // Only edits to the follower-symbol column matter. A negative row index refers to the
        // header, not a data row.
        if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "fsym") return;
        var row = _grid.Rows[e.RowIndex];
        if (row.Tag is not ValueTuple<string, string, string> tag) return;
        var (fid, master, oldSym) = tag;

        string sym = ((row.Cells["fsym"].Value as string) ?? "").Trim();
        // Edits for an account that is not in the settings are dropped without saving.
        if (!_s.Accounts.TryGetValue(fid, out var t)) return;

        // The symbol map is keyed by the upper-cased master symbol, so "eurusd" and "EURUSD" share
        // one entry.
        string key    = master.ToUpperInvariant();
        bool   hadRow = t.SymbolMap.ContainsKey(key);
        // Clearing the cell removes the override, and does nothing if there was none. Confirming
        // an unchanged symbol that had no entry saves nothing; any other value is stored, even one
        // identical to an existing entry.
        if (sym.Length == 0) { if (!hadRow) return; t.SymbolMap.Remove(key); }
        else                 { if (sym == oldSym && !hadRow) return; t.SymbolMap[key] = sym; }

        // This saved message lasts only until the next tick, because clearing the signature forces
        // a redraw that rewrites the footer.
        _save();
        _lblFoot.Text = string.Format(Loc.T("copier.pf_map_saved"), master, sym.Length == 0 ? "-" : sym);
        _lblFoot.ForeColor = Amber;
        _lastText = "";   // the manifest will be rewritten; re-read rows
    }

    /// <summary>
    /// Flat buttons whose border and text share the given color. Hovering adds a faint, mostly
    /// transparent tint.
    /// </summary>
    Button MakeButton(string text, int width, Color color)
    {
        var b = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat, Size = new Size(width, 30),
            ForeColor = color, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand, TabStop = false,
        };
        b.FlatAppearance.BorderColor         = color;
        b.FlatAppearance.BorderSize          = 1;
        b.FlatAppearance.MouseOverBackColor  = Color.FromArgb(20, 0, 170, 255);
        return b;
    }
}

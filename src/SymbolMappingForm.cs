/*
 * A modal dialog for editing a broker-to-canonical symbol table. The constructor copies the passed
 * dictionary into a two-column grid. Add and Remove edit its rows, and Save reads every row back
 * into a new case-insensitive dictionary held in Mappings. Save sets DialogResult to OK. Cancel
 * and the title-bar ✕ set it to Cancel. BuildTitleBar supplies the close button and the mouse
 * dragging that the borderless window otherwise lacks. Mappings is meaningful only after OK;
 * otherwise it stays the empty dictionary it starts as.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Dialog for editing the mapping from broker-specific symbols (e.g.
/// "#SPX500+", "GOLD", "EURUSD-FX") to canonical symbols (e.g. "US500",
/// "XAUUSD", "EURUSD").
/// </summary>
internal class SymbolMappingForm : Form
{
    /// <summary>
    /// Starts empty and is replaced only by Save. It is never a copy of the dictionary given to the
    /// constructor.
    /// </summary>
    public Dictionary<string, string> Mappings { get; private set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private readonly DataGridView _grid;

    /// <summary>
    /// The current argument is only enumerated to seed rows and is not kept; passing null makes the
    /// foreach throw.
    /// </summary>
    public SymbolMappingForm(Dictionary<string, string> current)
    {
        SuspendLayout();
        FormBorderStyle = FormBorderStyle.None;
        ClientSize      = new Size(480, 430);
        BackColor       = BgForm;
        StartPosition   = FormStartPosition.CenterParent;
        TopMost         = true;

        // Paints the one-pixel frame that stands in for the removed window border.
        Paint += (_, e) => {
            using var p = new Pen(BorderCol);
            e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        };

        // ── Title bar ──────────────────────────────────────────────────
        BuildTitleBar();

        // ── Instruction ────────────────────────────────────────────────
        var lblInstruction = new Label {
            Text      = Loc.T("symmap.instruction"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            Location  = new Point(16, 44),
            Size      = new Size(448, 30),
        };

        // ── DataGrid ────────────────────────────────────────────────────
        _grid = new DataGridView {
            Location               = new Point(16, 78),
            Size                   = new Size(448, 260),
            BackgroundColor        = BgBox,
            ForeColor              = White,
            GridColor              = BorderCol,
            BorderStyle            = BorderStyle.None,
            CellBorderStyle        = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
            SelectionMode          = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect            = false,
            RowHeadersVisible      = false,
            AllowUserToAddRows     = false,
            AllowUserToDeleteRows  = false,
            AutoSizeColumnsMode    = DataGridViewAutoSizeColumnsMode.Fill,
            Font                   = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            EnableHeadersVisualStyles = false,
        };
        _grid.DefaultCellStyle.BackColor          = BgBox;
        _grid.DefaultCellStyle.ForeColor          = White;
        // An alpha of 30 gives a translucent blue tint for the selected row.
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(30, 0, 170, 255);
        _grid.DefaultCellStyle.SelectionForeColor = White;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = BgBox;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Dim;
        _grid.ColumnHeadersDefaultCellStyle.Font =
            new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Pixel);
        // Column order matters because Save reads Cells[0] as the broker symbol and Cells[1] as
        // the canonical one. Equal FillWeight values split the width in half.
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = "BrokerSymbol", HeaderText = Loc.T("symmap.col_broker"), FillWeight = 50,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = "Canonical", HeaderText = Loc.T("symmap.col_canonical"), FillWeight = 50,
        });

        // Rows appear in the dictionary's enumeration order.
        foreach (var kv in current)
            _grid.Rows.Add(kv.Key, kv.Value);

        // ── Add / Remove buttons ───────────────────────────────────────
        var btnAdd = new Button {
            Text      = Loc.T("symmap.btn_add"),
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(80, 30),
            Location  = new Point(16, 348),
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnAdd.FlatAppearance.BorderColor         = Green;
        btnAdd.FlatAppearance.MouseOverBackColor  = Color.FromArgb(20, 0, 255, 136);
        // Because AllowUserToAddRows is false, this is the only way to create a row. It appends a
        // blank row, selects it and opens its first cell for editing, with the text selected.
        btnAdd.Click += (_, __) => {
            int idx = _grid.Rows.Add("", "");
            _grid.ClearSelection();
            _grid.Rows[idx].Selected = true;
            _grid.CurrentCell = _grid.Rows[idx].Cells[0];
            _grid.BeginEdit(true);
        };

        var btnRemove = new Button {
            Text      = Loc.T("symmap.btn_remove"),
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(90, 30),
            Location  = new Point(104, 348),
            ForeColor = Red,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnRemove.FlatAppearance.BorderColor         = Red;
        btnRemove.FlatAppearance.MouseOverBackColor  = Color.FromArgb(20, 255, 51, 85);
        // MultiSelect is off, so at most one row is selected. With no selection the click does
        // nothing.
        btnRemove.Click += (_, __) => {
            if (_grid.SelectedRows.Count > 0)
                _grid.Rows.RemoveAt(_grid.SelectedRows[0].Index);
        };

        // ── Save button ───────────────────────────────────────────────
        var btnSave = new Button {
            Text      = Loc.T("symmap.btn_save"),
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(210, 44),
            Location  = new Point(16, 386),
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 13f, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnSave.FlatAppearance.BorderColor         = Green;
        btnSave.FlatAppearance.MouseOverBackColor  = Color.FromArgb(25, 0, 255, 136);
        btnSave.Click += (_, __) => {
            // Commits an edit still in progress, so text typed into the active cell is included in
            // the result.
            _grid.EndEdit();
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _grid.Rows) {
                // Nulls become empty strings, and values are trimmed and upper-cased, so " gold "
                // becomes "GOLD".
                string broker = (row.Cells[0].Value?.ToString() ?? "").Trim().ToUpperInvariant();
                string canon  = (row.Cells[1].Value?.ToString() ?? "").Trim().ToUpperInvariant();
                // Rows with either side blank are skipped. For duplicate broker symbols the later
                // row overwrites the earlier one, so rows "gold"→"xauusd" then "GOLD"→"XAU" give
                // GOLD→XAU.
                if (broker.Length > 0 && canon.Length > 0)
                    result[broker] = canon;
            }
            // Mappings is assigned before DialogResult, so it is already filled in when the modal
            // call returns OK.
            Mappings = result;
            DialogResult = DialogResult.OK;
        };

        // ── Cancel button ──────────────────────────────────────────────
        var btnCancel = new Button {
            Text      = Loc.T("symmap.btn_cancel"),
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(210, 44),
            Location  = new Point(254, 386),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 13f, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnCancel.FlatAppearance.BorderColor         = BorderCol;
        btnCancel.FlatAppearance.MouseOverBackColor  = Color.FromArgb(18, 26, 30);
        // Leaves Mappings untouched, so callers that ignore DialogResult would see an empty table.
        btnCancel.Click += (_, __) => DialogResult = DialogResult.Cancel;

        Controls.AddRange(new Control[] {
            lblInstruction, _grid, btnAdd, btnRemove, btnSave, btnCancel,
        });
        ResumeLayout(false);
    }

    /// <summary>
    /// These static palette fields are initialised before any instance is built, so the constructor
    /// above can use them.
    /// </summary>
    private static readonly Color BgForm    = Color.FromArgb(8, 10, 15);
    private static readonly Color BgBox     = Color.FromArgb(13, 16, 24);
    private static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    private static readonly Color Blue      = Color.FromArgb(0, 170, 255);
    private static readonly Color Green     = Color.FromArgb(0, 255, 136);
    private static readonly Color Red       = Color.FromArgb(255, 51, 85);
    private static readonly Color Dim       = Color.FromArgb(74, 90, 112);
    private static readonly Color White     = Color.FromArgb(232, 244, 255);

    /// <summary>
    /// Builds a 32 px strip across the full 480 px width. It holds the title on the left and the
    /// close button flush right (436 + 44 = 480).
    /// </summary>
    private void BuildTitleBar()
    {
        var titleBar = new Panel {
            BackColor = BgForm,
            Location  = new Point(0, 0),
            Size      = new Size(480, 32),
        };
        var lblTitle = new Label {
            Text      = Loc.T("symmap.title"),
            ForeColor = Blue,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11f, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        var btnClose = new Button {
            Text      = "✕",
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(44, 32),
            Location  = new Point(436, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnClose.FlatAppearance.BorderSize        = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Red;
        // Switches to white text while the button shows its red hover background.
        btnClose.MouseEnter += (_, __) => btnClose.ForeColor = Color.White;
        btnClose.MouseLeave += (_, __) => btnClose.ForeColor = Dim;
        btnClose.Click      += (_, __) => DialogResult = DialogResult.Cancel;

        // Centres the title vertically; a 13 px tall label gets y = (32 - 13) / 2 = 9.
        titleBar.Layout += (_, __) =>
            lblTitle.Location = new Point(12, (32 - lblTitle.Height) / 2);

        // Drag state is captured by the three handlers below and shared between the panel and the
        // label.
        Point dragPt = Point.Empty;
        bool  dragging = false;
        // Only the left button starts a drag. The anchor is stored in screen coordinates so the
        // panel and the label, whose client origins differ, share one reference.
        MouseEventHandler onDown = (s, e) => { if (e.Button == MouseButtons.Left) { dragging = true; dragPt = ((Control)s!).PointToScreen(e.Location); } };
        MouseEventHandler onMove = (s, e) => {
            if (!dragging) return;
            var cur = ((Control)s!).PointToScreen(e.Location);
            // Moves the form by the cursor's delta and then resets the anchor, so each move is
            // incremental. With anchor (100,50) and cursor (104,47), the form shifts by +4, -3.
            Location = new Point(Left + cur.X - dragPt.X, Top + cur.Y - dragPt.Y);
            dragPt = cur;
        };
        MouseEventHandler onUp = (_, __) => dragging = false;
        // The label gets the handlers too, so pressing on the title text also drags. The close
        // button is left out so its clicks still close the dialog.
        foreach (var c in new Control[] { titleBar, lblTitle }) {
            c.MouseDown += onDown; c.MouseMove += onMove; c.MouseUp += onUp;
        }

        titleBar.Controls.AddRange(new Control[] { lblTitle, btnClose });
        Controls.Add(titleBar);
    }
}

/*
 * Builds a fixed-size, borderless, always-on-top dialog that offers a seven-day trial or the entry
 * of an existing license. Every control is created in the constructor, and Layout handlers on the
 * title bar, the trial box and the form center the auto-sized labels once their sizes are known.
 * Both main buttons close a modally shown dialog with DialogResult.Cancel, so the caller tells
 * them apart only through WantsToEnterKey. The trial button also tries to open a signup page in
 * the default browser. The close glyph instead calls Application.Exit, and dragging is handled by
 * hand because the window has no system caption.
 */
using System.Drawing;
using System.Windows.Forms;

internal class TrialScreen : Form
{
    /// <summary>
    /// Shared palette, read by the constructor and by the hover and paint handlers it attaches.
    /// </summary>
    private static readonly Color BgForm = Color.FromArgb(8, 10, 15);
    private static readonly Color BgBox = Color.FromArgb(13, 16, 23);
    private static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    private static readonly Color Green = Color.FromArgb(0, 255, 136);
    private static readonly Color Dim = Color.FromArgb(74, 90, 112);
    private static readonly Color Blue = Color.FromArgb(0, 170, 255);
    private static readonly Color Red = Color.FromArgb(255, 51, 85);
    private static readonly Color TitleWhite = Color.FromArgb(232, 244, 255);

    /// <summary>
    /// Both buttons return Cancel, so this flag is the only way to tell them apart: true only after
    /// the license button, and false after the trial button or any other close.
    /// </summary>
    public bool WantsToEnterKey { get; private set; } = false;

    public TrialScreen()
    {
        // Paired with ResumeLayout(false) and PerformLayout at the end, so the Layout handlers run
        // after every control has been added, not once per addition.
        SuspendLayout();
        // With no system border there is no caption to drag and no close box, so the custom title
        // bar supplies both.
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(500, 480);
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = BgForm;
        // Draws a one-pixel frame; the minus one is needed because DrawRectangle covers width plus
        // one pixels, so full Width would fall outside the client area.
        Paint += (_, e) => { using var pen = new Pen(BorderCol); e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); };

        // ── Title bar ────────────────────────────────────────────────────────
        var titleBar = new Panel { BackColor = BgForm, Location = new Point(0, 0), Size = new Size(500, 32) };

        var lblTitleIcon = new Label
        {
            Text = "■", ForeColor = Green, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10, GraphicsUnit.Pixel),
            AutoSize = true,
        };

        var lblTitleBarText = new Label
        {
            Text = "CYBENO", ForeColor = Color.FromArgb(42, 53, 69), BackColor = Color.Transparent,
            Font = new Font("Courier New", 11, GraphicsUnit.Pixel),
            AutoSize = true,
        };

        var btnClose = new Button
        {
            Text = "✕",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(44, 32),
            Location = new Point(456, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font = new Font("Segoe UI", 14, GraphicsUnit.Pixel),
            Cursor = Cursors.Hand,
            TabStop = false,
        };
        btnClose.FlatAppearance.BorderSize = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Red;
        btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 30, 60);
        // Ends the whole application instead of setting a DialogResult, so neither button's result
        // path is taken.
        btnClose.Click += (_, __) => Application.Exit();

        // Vertical centering needs the auto-sized heights, so it runs on layout: with a 32 px bar
        // and a 15 px label, Y = (32 - 15) / 2 = 8.
        titleBar.Layout += (_, __) =>
        {
            lblTitleIcon.Location    = new Point(12, (titleBar.Height - lblTitleIcon.Height) / 2);
            lblTitleBarText.Location = new Point(lblTitleIcon.Right + 4, (titleBar.Height - lblTitleBarText.Height) / 2);
        };

        // ── Title bar drag ───────────────────────────────────────────────
        Point dragStart = Point.Empty;
        bool isDragging = false;

        // The press point is stored in screen coordinates because the sender may be the panel or
        // either label, each with its own client origin.
        MouseEventHandler onDown  = (s, e) => { if (e.Button == MouseButtons.Left) { isDragging = true; dragStart = ((Control)s!).PointToScreen(e.Location); } };
        // Moves the window by the delta since the last event, then resets dragStart, so each move
        // is incremental: from (300,200) to (310,195) shifts the form by +10, -5.
        MouseEventHandler onMove  = (s, e) => { if (isDragging && e.Button == MouseButtons.Left) { var cur = ((Control)s!).PointToScreen(e.Location); Location = new Point(Left + cur.X - dragStart.X, Top + cur.Y - dragStart.Y); dragStart = cur; } };
        MouseEventHandler onUp    = (_, __) => isDragging = false;

        // The labels receive their own mouse events, so they get the same handlers; otherwise
        // dragging would fail over the text, and the close button is left out so clicks on it
        // never drag.
        titleBar.MouseDown   += onDown;  titleBar.MouseMove   += onMove;  titleBar.MouseUp   += onUp;
        lblTitleIcon.MouseDown   += onDown;  lblTitleIcon.MouseMove   += onMove;  lblTitleIcon.MouseUp   += onUp;
        lblTitleBarText.MouseDown   += onDown;  lblTitleBarText.MouseMove   += onMove;  lblTitleBarText.MouseUp   += onUp;

        titleBar.Controls.AddRange([lblTitleIcon, lblTitleBarText, btnClose]);

        // ── Header ───────────────────────────────────────────────────────────
        var brandFont = new Font("Arial", 28, FontStyle.Bold, GraphicsUnit.Pixel);
        var brandName = new BrandTitle(brandFont, TitleWhite, Green);

        var lblSubheader = new Label
        {
            Text = Loc.T("trial.execution_system"), ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10, GraphicsUnit.Pixel),
            AutoSize = true
        };

        var divider     = new Panel { BackColor = BorderCol, Location = new Point(0, 112), Size = new Size(500, 1) };

        // ── Free Trial Box ───────────────────────────────────────────────────
        var box = new Panel
        {
            BackColor = BgBox, Location = new Point(90, 120), Size = new Size(320, 136)
        };
        box.Paint  += (_, e) => {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1);
        };
        // Repaints on resize so the frame is redrawn at the new edges.
        box.Resize += (_, __) => box.Invalidate();

        var lbl7 = new Label
        {
            Text = "7", ForeColor = Green, BackColor = Color.Transparent,
            Font = new Font("Arial", 64, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize = true
        };
        var lblDayFree = new Label
        {
            Text = Loc.T("trial.day_free_trial"), ForeColor = TitleWhite, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize = true
        };
        var lblNoCard = new Label
        {
            Text = Loc.T("trial.no_card_start"), ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10, GraphicsUnit.Pixel),
            AutoSize = true
        };

        box.Controls.AddRange([lbl7, lblDayFree, lblNoCard]);

        box.Layout += (_, __) =>
        {
            // The stack height includes 2 px and 4 px gaps. With heights 74, 19 and 13 the total
            // is 112, so startY = (136 - 112) / 2 = 12.
            int totalH = lbl7.Height + 2 + lblDayFree.Height + 4 + lblNoCard.Height;
            int startY = (box.Height - totalH) / 2;
            lbl7.Location      = new Point((box.Width - lbl7.Width) / 2, startY);
            lblDayFree.Location= new Point((box.Width - lblDayFree.Width) / 2, lbl7.Bottom + 2);
            lblNoCard.Location = new Point((box.Width - lblNoCard.Width) / 2, lblDayFree.Bottom + 4);
        };

        // ── Features List ────────────────────────────────────────────────────
        var chkFont = new Font("Segoe UI", 12, GraphicsUnit.Pixel);
        // A local helper, so all four feature lines share one font and the same prefix and color.
        Label MakeCheck(string text) => new Label
        {
            Text = "✓  " + text, ForeColor = Green, BackColor = Color.Transparent,
            Font = chkFont,
            AutoSize = true
        };

        var chk1 = MakeCheck(Loc.T("trial.feat_execution"));
        var chk2 = MakeCheck(Loc.T("trial.feat_commands"));
        var chk3 = MakeCheck(Loc.T("trial.feat_per_instrument"));
        var chk4 = MakeCheck(Loc.T("trial.feat_candle_timer"));

        // Fixed rows 22 px apart, left-aligned, unlike the centered header labels.
        chk1.Location = new Point(30, 268);
        chk2.Location = new Point(30, 290);
        chk3.Location = new Point(30, 312);
        chk4.Location = new Point(30, 334);

        // ── Buttons ──────────────────────────────────────────────────────────
        var btnStart = new Button
        {
            Text = Loc.T("trial.btn_start_7day"),
            FlatStyle = FlatStyle.Flat,
            Location = new Point(20, 350),
            Size = new Size(460, 50),
            BackColor = Green,
            ForeColor = BgForm, // Using BgForm for dark text on green button
            Font = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btnStart.FlatAppearance.BorderSize = 0;
        btnStart.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 220, 115);
        btnStart.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 190, 95);
        btnStart.Click += (_, __) => {
            try {
                // UseShellExecute is needed for the URL to open in the default browser. The empty
                // catch lets the dialog still close when no browser can be started.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://product-site.example/signup.html") { UseShellExecute = true });
            } catch {}
            // Set explicitly before DialogResult, which closes the modal dialog, so the caller
            // reads false.
            WantsToEnterKey = false;
            DialogResult = DialogResult.Cancel;
        };

        var btnLicense = new Button
        {
            Text = Loc.T("trial.btn_have_license"),
            FlatStyle = FlatStyle.Flat,
            Location = new Point(20, 408),
            Size = new Size(460, 40),
            BackColor = BgForm,
            ForeColor = Dim,
            Font = new Font("Segoe UI", 12, GraphicsUnit.Pixel),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btnLicense.FlatAppearance.BorderSize = 1;
        btnLicense.FlatAppearance.BorderColor = BorderCol;
        // Hover background equals the normal one, so hover feedback comes only from the border and
        // text color swap below.
        btnLicense.FlatAppearance.MouseOverBackColor = BgForm;
        btnLicense.FlatAppearance.MouseDownBackColor = Color.FromArgb(10, 14, 20);
        btnLicense.MouseEnter += (_, __) => { btnLicense.FlatAppearance.BorderColor = Blue; btnLicense.ForeColor = Blue; };
        btnLicense.MouseLeave += (_, __) => { btnLicense.FlatAppearance.BorderColor = BorderCol; btnLicense.ForeColor = Dim; };
        btnLicense.Click += (_, __) =>
        {
            // Set before DialogResult so the flag is in place when ShowDialog returns to the
            // caller.
            WantsToEnterKey = true;
            DialogResult = DialogResult.Cancel;
        };

        // ── Footer ───────────────────────────────────────────────────────────
        var footDivider = new Panel { BackColor = BorderCol, Location = new Point(0, 458), Size = new Size(500, 1) };
        var lblPrice = new Label
        {
            Text = Loc.T("trial.price_cancel"), ForeColor = Dim, BackColor = Color.Transparent,
            Font = new Font("Courier New", 10, GraphicsUnit.Pixel),
            AutoSize = true
        };
        var lblSite = new Label
        {
            Text = "product-site.example", ForeColor = Green, BackColor = Color.Transparent,
            Font = new Font("Courier New", 11, GraphicsUnit.Pixel),
            AutoSize = true,
            Cursor = Cursors.Hand,
        };
        // Same launch pattern as the trial button, but the dialog stays open.
        lblSite.Click += (_, __) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://product-site.example") { UseShellExecute = true }); } catch { } };

        // ── Format and Arrange ───────────────────────────────────────────────
        var sideBar = new Panel { BackColor = Green, Location = new Point(0, 0), Size = new Size(3, 480) };

        // Earlier entries are drawn above later ones, so the green sidebar, added last, sits
        // behind the title bar where they overlap.
        Controls.AddRange([titleBar, brandName, lblSubheader, divider, box, chk1, chk2, chk3, chk4, btnStart, btnLicense, footDivider, lblPrice, lblSite, sideBar]);
        Layout += (_, __) =>
        {
            // Centers the auto-sized header and footer items horizontally at fixed Y values: a 200
            // px label in the 500 px client area gets X = 150. The site label sits 2 px below the
            // price line.
            int bW  = brandName.Width;
            int bX  = (ClientSize.Width - bW) / 2;
            brandName.Location = new Point(bX, 50);

            lblSubheader.Location = new Point((ClientSize.Width - lblSubheader.Width) / 2, 84);
            lblPrice.Location = new Point((ClientSize.Width - lblPrice.Width) / 2, 464);
            lblSite.Location = new Point((ClientSize.Width - lblSite.Width) / 2, 466 + lblPrice.Height);
        };

        // Re-runs the centering once the form is visible, so positions use the controls' sizes at
        // that point.
        Shown += (_, __) => PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

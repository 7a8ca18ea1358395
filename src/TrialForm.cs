/*
 * Builds a borderless, always-on-top 500×460 trial offer window entirely in the constructor, using
 * fixed coordinates plus a few Layout handlers that center auto-sized labels once their sizes are
 * known. The caller reads the outcome from DialogResult: OK from the start button, Retry from the
 * license button. The close glyph instead ends the whole application through Application.Exit.
 * With no system caption, dragging is done by hand through state shared by the title bar and its
 * labels. Layout is suspended while controls are built, then forced once at the end and again when
 * the form is first shown.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

// =============================================================================
// TrialForm.cs  v1.0  2026-05-31
// =============================================================================
// Shown when the trial is available and the user hasn't used it yet.
// Lets them start a full-access 7-day trial or go to the license screen.
// =============================================================================

class TrialForm : Form
{
    /// <summary>
    /// Palette shared by every control; BorderCol alone colors the outer frame, the trial box
    /// outline, both dividers and the license button border, so changing it recolors all of them.
    /// </summary>
    static readonly Color BgForm    = Color.FromArgb(8, 10, 15);
    static readonly Color BgBox     = Color.FromArgb(13, 16, 23);
    static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    static readonly Color Green     = Color.FromArgb(0, 255, 136);
    static readonly Color Dim       = Color.FromArgb(74, 90, 112);
    static readonly Color Red       = Color.FromArgb(255, 51, 85);
    static readonly Color TitleWhite = Color.FromArgb(232, 244, 255);

    public TrialForm()
    {
        // Keeps layout from running against a half-built control tree; it is paired with
        // ResumeLayout(false) and an explicit PerformLayout at the end of the constructor.
        SuspendLayout();

        // ---- Form shell -----------------------------------------------
        FormBorderStyle = FormBorderStyle.None;
        // Every hard-coded Location and Size below assumes this 500×460 client area, so changing
        // it means revisiting them all.
        ClientSize      = new Size(500, 460);
        StartPosition   = FormStartPosition.CenterScreen;
        // With no border style the window has no caption or frame, which is why the paint handler,
        // the custom title bar and the drag handlers exist.
        TopMost         = true;
        BackColor       = BgForm;

        // Draws a one-pixel frame; because a rectangle of width W covers W+1 pixels, Width - 1 and
        // Height - 1 keep the right and bottom edges visible.
        Paint += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        // ---- Title bar -------------------------------------------------
        var titleBar = new Panel
        {
            BackColor = BgForm,
            Location  = new Point(0, 0),
            Size      = new Size(500, 32),
        };

        // The icon and caption labels get no Location here; the titleBar Layout handler places
        // them.
        var lblTitleIcon = new Label
        {
            Text      = "■",
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        var lblTitleBarText = new Label
        {
            Text      = "CYBENO",
            ForeColor = Color.FromArgb(42, 53, 69),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        // At x=456 and 44 pixels wide, the button ends exactly at the 500-pixel right edge.
        var closeBtn = new Button
        {
            Text      = "✕",
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(44, 32),
            Location  = new Point(456, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 14, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        closeBtn.FlatAppearance.BorderSize = 0;
        closeBtn.FlatAppearance.MouseOverBackColor = Red;
        closeBtn.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 30, 60);
        // Ends the application instead of closing this form, so this path never hands a
        // DialogResult back to the caller.
        closeBtn.Click += (_, __) => Application.Exit();

        // Place the icon + text at the left of the title bar; close button stays right
        titleBar.Layout += (_, __) =>
        {
            // Centers vertically with integer division; for a label 13 pixels tall in the 32-pixel
            // bar, y = (32 - 13) / 2 = 9.
            lblTitleIcon.Location = new Point(12, (titleBar.Height - lblTitleIcon.Height) / 2);
            // Positioned from the icon's Right, so the caption follows whatever width the
            // auto-sized icon ends up with.
            lblTitleBarText.Location = new Point(lblTitleIcon.Right + 4, (titleBar.Height - lblTitleBarText.Height) / 2);
        };

        // Drag support
        bool  isDragging = false;
        // isDragging and dragStart are captured by all nine mouse handlers below, so pressing on
        // the bar or on either label drives the same drag.
        Point dragStart  = Point.Empty;
        // The start point is kept in screen coordinates because the form moves under the cursor,
        // which would shift client coordinates.
        titleBar.MouseDown       += (s, e) => { if (e.Button == MouseButtons.Left) { isDragging = true; dragStart = ((Control)s!).PointToScreen(e.Location); } };
        // Moves the form by the screen-space delta since the last event, then resets dragStart so
        // deltas don't pile up; going from (100,100) to (105,98) moves the form 5 right and 2 up.
        titleBar.MouseMove       += (s, e) => { if (isDragging && e.Button == MouseButtons.Left) { Point cur = ((Control)s!).PointToScreen(e.Location); Location = new Point(Left + cur.X - dragStart.X, Top + cur.Y - dragStart.Y); dragStart = cur; } };
        titleBar.MouseUp         += (_, __) => { isDragging = false; };
        // The labels sit on top of the bar and receive their own mouse events, so without these
        // copies the drag would only start on bare areas of the bar.
        lblTitleIcon.MouseDown   += (s, e) => { if (e.Button == MouseButtons.Left) { isDragging = true; dragStart = ((Control)s!).PointToScreen(e.Location); } };
        lblTitleIcon.MouseMove   += (s, e) => { if (isDragging && e.Button == MouseButtons.Left) { Point cur = ((Control)s!).PointToScreen(e.Location); Location = new Point(Left + cur.X - dragStart.X, Top + cur.Y - dragStart.Y); dragStart = cur; } };
        lblTitleIcon.MouseUp     += (_, __) => { isDragging = false; };
        lblTitleBarText.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { isDragging = true; dragStart = ((Control)s!).PointToScreen(e.Location); } };
        lblTitleBarText.MouseMove += (s, e) => { if (isDragging && e.Button == MouseButtons.Left) { Point cur = ((Control)s!).PointToScreen(e.Location); Location = new Point(Left + cur.X - dragStart.X, Top + cur.Y - dragStart.Y); dragStart = cur; } };
        lblTitleBarText.MouseUp   += (_, __) => { isDragging = false; };

        // The bar's Layout handler only moves the two labels; closeBtn keeps its fixed Location.
        titleBar.Controls.AddRange(new Control[] { lblTitleIcon, lblTitleBarText, closeBtn });

        // ---- Brand ----------------------------------------------------
        var brandFont = new Font("Arial", 28, FontStyle.Bold, GraphicsUnit.Pixel);
        // BrandTitle gets the font and the two colors; the form Layout handler centers it from its
        // Width at y=50.
        var brandName = new BrandTitle(brandFont, TitleWhite, Green);

        // Auto-sized so its width follows the text; the form Layout handler centers it at y=84.
        var lblSubheader = new Label
        {
            Text      = Loc.T("trial.subheader"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 12, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        // ---- Divider --------------------------------------------------
        var divTop = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(0, 112),
            Size      = new Size(500, 1),
        };

        // ---- Trial box ------------------------------------------------
        var box = new Panel
        {
            BackColor = BgBox,
            Location  = new Point(20, 120),
            Size      = new Size(460, 110),
        };
        // Outlines the box with the same one-pixel inset rule as the form frame.
        box.Paint += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1);
        };

        // Repaint border on resize
        box.Resize += (_, __) => box.Invalidate();

        // Inside box: "7" + "day Free Trial"
        var lbl7 = new Label
        {
            Text      = "7",
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Arial", 60, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        // None of the three box labels get a Location; their positions come only from the box
        // Layout handler.
        var lblDay = new Label
        {
            Text      = Loc.T("trial.day_free_trial"),
            ForeColor = TitleWhite,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        var lblNoCard = new Label
        {
            Text      = Loc.T("trial.no_card"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        box.Controls.AddRange(new Control[] { lbl7, lblDay, lblNoCard });

        // Center content inside box after layout
        box.Layout += (_, __) =>
        {
            // Stack height with 2 pixels after the digit and 4 after the day line; heights of 69,
            // 21 and 13 give 69 + 2 + 21 + 4 + 13 = 109, so in the 110-pixel box topY = (110 -
            // 109) / 2 = 0.
            int totalH = lbl7.Height + 2 + lblDay.Height + 4 + lblNoCard.Height;
            // If the stack is taller than the box, topY goes negative and the content is clipped
            // at top and bottom.
            int topY   = (box.Height - totalH) / 2;

            // Each line is centered on its own width, so lines of different lengths share one
            // vertical axis.
            lbl7.Location   = new Point((box.Width  - lbl7.Width)   / 2, topY);
            lblDay.Location = new Point((box.Width  - lblDay.Width) / 2, lbl7.Bottom + 2);
            lblNoCard.Location = new Point((box.Width - lblNoCard.Width) / 2, lblDay.Bottom + 4);
        };

        // ---- Feature checklist ----------------------------------------
        var chkFont = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel);

        // Local factory keeps the four checklist rows identical apart from their text; all of them
        // share chkFont.
        Label CheckLabel(string text) => new Label
        {
            Text      = "✓  " + text,
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = chkFont,
            AutoSize  = true,
        };

        var chk1 = CheckLabel(Loc.T("trial.feat_full_access"));
        var chk2 = CheckLabel(Loc.T("trial.feat_hotkeys"));
        var chk3 = CheckLabel(Loc.T("trial.feat_mt5"));
        var chk4 = CheckLabel(Loc.T("trial.feat_no_commit"));

        // Rows are 22 pixels apart, starting below the box, which ends at y=230.
        chk1.Location = new Point(30, 242);
        chk2.Location = new Point(30, 264);
        chk3.Location = new Point(30, 286);
        chk4.Location = new Point(30, 308);

        // ---- Buttons --------------------------------------------------
        var btnStart = new Button
        {
            Text      = Loc.T("trial.btn_start"),
            FlatStyle = FlatStyle.Flat,
            Location  = new Point(20, 324),
            Size      = new Size(460, 50),
            BackColor = Green,
            ForeColor = BgForm,
            Font      = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnStart.FlatAppearance.BorderSize = 0;
        btnStart.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 220, 115);
        btnStart.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 190, 95);
        // When the form is shown with ShowDialog, assigning DialogResult closes it; OK is the
        // caller's signal to start the trial.
        btnStart.Click += (_, __) => DialogResult = DialogResult.OK;

        var btnLicense = new Button
        {
            Text      = Loc.T("trial.btn_license"),
            FlatStyle = FlatStyle.Flat,
            Location  = new Point(20, 380),
            Size      = new Size(460, 40),
            BackColor = BgForm,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 13, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnLicense.FlatAppearance.BorderSize = 1;
        btnLicense.FlatAppearance.BorderColor = BorderCol;
        btnLicense.FlatAppearance.MouseOverBackColor = Color.FromArgb(16, 20, 30);
        // Retry serves as the signal to go to the license screen, distinct from OK and from the
        // exit on close.
        btnLicense.Click += (_, __) => DialogResult = DialogResult.Retry;

        // ---- Bottom divider -------------------------------------------
        var divBot = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(0, 430),
            Size      = new Size(500, 1),
        };

        // ---- Footer ---------------------------------------------------
        var lblPrice = new Label
        {
            Text      = Loc.T("trial.price_info"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        // Clickable footer label whose click handler opens a fixed web address.
        var lblSite = new Label
        {
            Text      = "vendor-site.example",
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Cursor    = Cursors.Hand,
        };
        lblSite.Click += (_, __) =>
        {
            // UseShellExecute lets the OS open the address with its default handler; any failure
            // is swallowed so the click can't raise an error in the dialog.
            try { Process.Start(new ProcessStartInfo("https://vendor-site.example") { UseShellExecute = true }); }
            catch { }
        };

        // ---- Left edge bar -------------------------------------------
        var bar = new Panel
        {
            BackColor = Green,
            Location  = new Point(0, 0),
            Size      = new Size(3, 460),
        };

        // The first control added ends up on top of the z-order, so the green edge bar, added
        // last, lies beneath anything it overlaps.
        Controls.AddRange(new Control[]
        {
            titleBar, brandName, lblSubheader, divTop,
            box, chk1, chk2, chk3, chk4,
            btnStart, btnLicense, divBot,
            lblPrice, lblSite, bar
        });

        // Center brand, subheader and footer after layout
        Layout += (_, __) =>
        {
            // Centers from the measured width; a 300-pixel brand gives x = (500 - 300) / 2 = 100.
            int brandX = (ClientSize.Width - brandName.Width) / 2;
            brandName.Location = new Point(brandX, 50);
            lblSubheader.Location = new Point((ClientSize.Width - lblSubheader.Width) / 2, 84);
            lblPrice.Location     = new Point((ClientSize.Width - lblPrice.Width)     / 2, 438);
            // Price at y=438 and site at y=448 both sit between the bottom divider at 430 and the
            // 460-pixel bottom edge.
            lblSite.Location      = new Point((ClientSize.Width - lblSite.Width)      / 2, 448);
        };

        // Second layout pass after form is shown (actual sizes known then)
        Shown += (_, __) => PerformLayout();

        // Passing false defers the layout pass to the explicit PerformLayout, so the Layout
        // handlers run after every control is in place.
        ResumeLayout(false);
        PerformLayout();
    }
}

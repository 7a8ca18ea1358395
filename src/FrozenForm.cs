/*
 * Builds a borderless, always-on-top dialog entirely in its constructor from the caller's heading,
 * body text and a target for the action button. The action button opens url through the shell and
 * leaves the dialog open, while the ✕ button, the close label and Escape each close it. The title
 * bar and its two labels share one drag handler that moves the form by the mouse's movement in
 * screen coordinates. Two Layout handlers place the AutoSize labels once their sizes are known.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

// =============================================================================
// FrozenForm.cs
// =============================================================================
// Shown when an account cannot be used (disabled, no subscription, revoked,
// trial or subscription ended). One button opens the page or mail address
// that resolves it; the other just closes the dialog.
// =============================================================================

class FrozenForm : Form
{
    static readonly Color BgForm    = Color.FromArgb(8, 10, 15);
    static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    static readonly Color Green     = Color.FromArgb(0, 255, 136);
    static readonly Color Dim       = Color.FromArgb(74, 90, 112);
    static readonly Color Red       = Color.FromArgb(255, 51, 85);
    static readonly Color TitleWhite = Color.FromArgb(232, 244, 255);

    /// <summary>A null buttonText shows the subscribe caption.</summary>
    public FrozenForm(string heading, string body, string url, string buttonText)
    {
        // Layout is suspended while controls are added and resumed at the end with a single
        // PerformLayout.
        SuspendLayout();

        // ---- Form shell -----------------------------------------------
        FormBorderStyle = FormBorderStyle.None;
        ClientSize      = new Size(420, 300);
        // CenterParent takes effect when the dialog is shown with an owner.
        StartPosition   = FormStartPosition.CenterParent;
        TopMost         = true;
        ShowInTaskbar   = false;
        BackColor       = BgForm;
        // KeyPreview lets the form see Escape before the focused control does.
        KeyPreview      = true;
        KeyDown        += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        Paint += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            // Width - 1 and Height - 1 keep the one-pixel outline inside the form, because
            // DrawRectangle includes its right and bottom edges.
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        // ---- Title bar -------------------------------------------------
        var titleBar = new Panel { BackColor = BgForm, Location = new Point(0, 0), Size = new Size(420, 32) };

        var lblTitleIcon = new Label
        {
            Text      = "■",
            ForeColor = Red,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
        };

        var lblTitleBarText = new Label
        {
            Text      = "CYBENO",
            ForeColor = Color.FromArgb(42, 53, 69),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
        };

        var closeBtn = new Button
        {
            Text      = "✕",
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(44, 32),
            Location  = new Point(376, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Point),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        closeBtn.FlatAppearance.BorderSize = 0;
        closeBtn.FlatAppearance.MouseOverBackColor = Red;
        closeBtn.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 30, 60);
        closeBtn.Click += (_, __) => Close();

        titleBar.Layout += (_, __) =>
        {
            // Centres both labels vertically in the 32-pixel bar and places the text 4 pixels
            // right of the icon; this runs in Layout because the AutoSize heights are final only
            // then.
            lblTitleIcon.Location    = new Point(12, (titleBar.Height - lblTitleIcon.Height) / 2);
            lblTitleBarText.Location = new Point(lblTitleIcon.Right + 4, (titleBar.Height - lblTitleBarText.Height) / 2);
        };

        // Drag support on the title bar and its labels
        bool  isDragging = false;
        Point dragStart  = Point.Empty;
        foreach (var ctrl in new Control[] { titleBar, lblTitleIcon, lblTitleBarText })
        {
            // The start point is kept in screen coordinates, so moving from the bar onto a label
            // during a drag causes no jump.
            ctrl.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { isDragging = true; dragStart = ((Control)s).PointToScreen(e.Location); } };
            // Each move shifts the form by the change since the last point and makes that point
            // the new start, so dragging 5 pixels right moves the form 5 pixels right.
            ctrl.MouseMove += (s, e) => { if (isDragging && e.Button == MouseButtons.Left) { Point cur = ((Control)s).PointToScreen(e.Location); Location = new Point(Left + cur.X - dragStart.X, Top + cur.Y - dragStart.Y); dragStart = cur; } };
            // Releasing any mouse button ends the drag.
            ctrl.MouseUp   += (_, __) => isDragging = false;
        }
        titleBar.Controls.AddRange(new Control[] { lblTitleIcon, lblTitleBarText, closeBtn });

        // A one-pixel divider sits directly under the 32-pixel title bar.
        var divTop = new Panel { BackColor = BorderCol, Location = new Point(0, 32), Size = new Size(420, 1) };

        // ---- Heading and body -----------------------------------------
        var lblHeading = new Label
        {
            Text      = heading,
            ForeColor = Red,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 16f, FontStyle.Bold, GraphicsUnit.Point),
            AutoSize  = false,
            Size      = new Size(380, 34),
            Location  = new Point(20, 50),
        };

        // With AutoSize off and a fixed size, the text wraps within 380 by 110 pixels and anything
        // longer is cut off; the heading above behaves the same way in its 34-pixel height.
        var lblBody = new Label
        {
            Text      = body,
            ForeColor = TitleWhite,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = false,
            Size      = new Size(380, 110),
            Location  = new Point(20, 92),
        };

        // ---- Buttons --------------------------------------------------
        var btnAction = new Button
        {
            Text      = buttonText ?? Loc.T("login.frozen_subscribe"),
            FlatStyle = FlatStyle.Flat,
            Location  = new Point(20, 212),
            Size      = new Size(380, 44),
            BackColor = Green,
            ForeColor = BgForm,
            Font      = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Point),
            Cursor    = Cursors.Hand,
            TabStop   = false,
        };
        btnAction.FlatAppearance.BorderSize = 0;
        btnAction.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 220, 115);
        btnAction.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 190, 95);
        btnAction.Click += (_, __) =>
        {
            // UseShellExecute hands url to the handler registered for its scheme, so both a web
            // page and a mail address open. A failure is ignored and the dialog stays open.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        };

        var lblClose = new Label
        {
            Text      = Loc.T("login.hw_close"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize  = true,
            Cursor    = Cursors.Hand,
        };
        lblClose.Click      += (_, __) => Close();
        // The label brightens while the pointer is over it and dims again when it leaves.
        lblClose.MouseEnter += (_, __) => lblClose.ForeColor = TitleWhite;
        lblClose.MouseLeave += (_, __) => lblClose.ForeColor = Dim;

        // ---- Left edge bar -------------------------------------------
        var bar = new Panel { BackColor = Red, Location = new Point(0, 0), Size = new Size(3, 300) };

        // The order sets the z-order: earlier controls lie in front, so the left edge bar, added
        // last, lies behind all the others.
        Controls.AddRange(new Control[] { titleBar, divTop, lblHeading, lblBody, btnAction, lblClose, bar });

        // Centres the AutoSize close label horizontally at y 268; the Shown handler forces another
        // layout pass so the label's final width is used.
        Layout += (_, __) => lblClose.Location = new Point((ClientSize.Width - lblClose.Width) / 2, 268);
        Shown  += (_, __) => PerformLayout();

        ResumeLayout(false);
        // Runs the Layout handlers once now, before the form is shown.
        PerformLayout();
    }
}

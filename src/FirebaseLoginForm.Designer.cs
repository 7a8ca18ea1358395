using System;
using System.Drawing;
using System.Windows.Forms;

partial class FirebaseLoginForm
{
    private void InitializeComponent()
    {
        this.SuspendLayout();

        // Form
        this.FormBorderStyle = FormBorderStyle.None;
        this.ClientSize = new Size(420, 430);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.TopMost = true;
        this.BackColor = BgForm;
        this.Paint += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            e.Graphics.DrawRectangle(pen, 0, 0, this.Width - 1, this.Height - 1);
        };

        // ── Title bar ──────────────────────────────────────────────
        var titleBar = new Panel
        {
            BackColor = BgForm,
            Location  = new Point(0, 0),
            Size      = new Size(420, 32)
        };

        var lblTitleIcon = new Label
        {
            Text      = "■",
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true
        };

        var lblTitleBarText = new Label
        {
            Text      = "CYBENO",
            ForeColor = Color.FromArgb(42, 53, 69),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true
        };

        var btnClose = new Button
        {
            Text      = "✕",
            FlatStyle = FlatStyle.Flat,
            Size      = new Size(44, 32),
            Location  = new Point(376, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font      = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false
        };
        btnClose.FlatAppearance.BorderSize            = 0;
        btnClose.FlatAppearance.MouseOverBackColor    = Red;
        btnClose.FlatAppearance.MouseDownBackColor    = Color.FromArgb(200, 30, 60);
        btnClose.Click += (_, __) => Close();

        titleBar.Layout += (_, __) =>
        {
            lblTitleIcon.Location    = new Point(12, (titleBar.Height - lblTitleIcon.Height)    / 2);
            lblTitleBarText.Location = new Point(lblTitleIcon.Right + 4, (titleBar.Height - lblTitleBarText.Height) / 2);
        };

        // drag-move
        Point dragStart = Point.Empty;
        bool  isDragging = false;
        MouseEventHandler onDown = (s, e) => { if (e.Button == MouseButtons.Left) { isDragging = true; dragStart = ((Control)s).PointToScreen(e.Location); } };
        MouseEventHandler onMove = (s, e) =>
        {
            if (!isDragging || e.Button != MouseButtons.Left) return;
            Point cur = ((Control)s).PointToScreen(e.Location);
            this.Location = new Point(Left + cur.X - dragStart.X, Top + cur.Y - dragStart.Y);
            dragStart = cur;
        };
        MouseEventHandler onUp = (_, __) => isDragging = false;

        titleBar.MouseDown       += onDown; titleBar.MouseMove       += onMove; titleBar.MouseUp       += onUp;
        lblTitleIcon.MouseDown   += onDown; lblTitleIcon.MouseMove   += onMove; lblTitleIcon.MouseUp   += onUp;
        lblTitleBarText.MouseDown+= onDown; lblTitleBarText.MouseMove+= onMove; lblTitleBarText.MouseUp+= onUp;

        titleBar.Controls.AddRange(new Control[] { lblTitleIcon, lblTitleBarText, btnClose });

        // ── Brand name ─────────────────────────────────────────────
        var brandFont  = new Font("Arial", 26f, FontStyle.Bold, GraphicsUnit.Pixel);
        var brandName  = new BrandTitle(brandFont, TitleWhite, Green);

        // ── Subtitle ───────────────────────────────────────────────
        var lblSubheader = new Label
        {
            Text      = Loc.T("dash.title"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        var divider1 = new Panel { BackColor = BorderCol, Location = new Point(0, 96), Size = new Size(420, 1) };

        // ── Info box ───────────────────────────────────────────────
        var infoBorder = new Panel { BackColor = BgBox, Location = new Point(20, 106), Size = new Size(380, 56) };
        var infoAccent = new Panel { BackColor = Blue,  Location = new Point(0, 0),   Size = new Size(3, 56)  };
        var infoLabel  = new Label
        {
            Text      = Loc.T("dash.info"),
            ForeColor = InfoText,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = false,
            Size      = new Size(357, 44),
            Location  = new Point(15, 6),
            TextAlign = ContentAlignment.MiddleLeft
        };
        infoBorder.Controls.Add(infoAccent);
        infoBorder.Controls.Add(infoLabel);

        // ── Email field ────────────────────────────────────────────
        var lblEmail = new Label
        {
            Text      = Loc.T("dash.email"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(20, 174)
        };
        var (txtEmailWrapper, txtEmail) = MakeInput(20, 188, 380, false, "your@email.com");

        // ── Password field ─────────────────────────────────────────
        var lblPassword = new Label
        {
            Text      = Loc.T("dash.password"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Location  = new Point(20, 236)
        };
        var (txtPasswordWrapper, txtPassword) = MakeInput(20, 250, 380, true, "");

        // ── Connect button ─────────────────────────────────────────
        var btnConnect = new Button
        {
            Text      = Loc.T("dash.title"),
            FlatStyle = FlatStyle.Flat,
            Location  = new Point(20, 300),
            Size      = new Size(380, 48),
            BackColor = Green,
            ForeColor = BgForm,
            Font      = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel),
            Cursor    = Cursors.Hand,
            TabStop   = false
        };
        btnConnect.FlatAppearance.BorderSize           = 0;
        btnConnect.FlatAppearance.MouseOverBackColor   = Color.FromArgb(0, 204, 106);
        btnConnect.FlatAppearance.MouseDownBackColor   = Color.FromArgb(0, 170, 85);

        // ── Status label ───────────────────────────────────────────
        var lblStatus = new Label
        {
            Text      = "",
            ForeColor = Red,
            BackColor = Color.Transparent,
            Font      = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = false,
            Size      = new Size(380, 18),
            Location  = new Point(20, 354),
            Visible   = false
        };

        // ── Divider 2 ──────────────────────────────────────────────
        var divider2 = new Panel { BackColor = BorderCol, Location = new Point(0, 376), Size = new Size(420, 1) };

        // ── Skip link ──────────────────────────────────────────────
        var lblSkip = new Label
        {
            Text      = Loc.T("dash.skip"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Cursor    = Cursors.Hand
        };
        lblSkip.Click += (_, __) => Close();

        // ── Register link ──────────────────────────────────────────
        var lblRegister = new Label
        {
            Text      = Loc.T("dash.register"),
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
            Cursor    = Cursors.Hand
        };
        lblRegister.Click += (_, __) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://signup.example/signup.html") { UseShellExecute = true }); }
            catch { }
        };

        // ── Left accent bar ────────────────────────────────────────
        var leftAccent = new Panel { BackColor = Green, Location = new Point(0, 0), Size = new Size(3, 430) };

        // ── Wire up ENTER key to connect ───────────────────────────
        txtEmail.KeyDown    += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnConnectClick(txtEmail, txtPassword, lblStatus, btnConnect); } };
        txtPassword.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnConnectClick(txtEmail, txtPassword, lblStatus, btnConnect); } };
        btnConnect.Click    += (_, __) => OnConnectClick(txtEmail, txtPassword, lblStatus, btnConnect);

        // ── Add controls ───────────────────────────────────────────
        this.Controls.AddRange(new Control[]
        {
            titleBar,
            brandName, lblSubheader, divider1,
            infoBorder,
            lblEmail, txtEmailWrapper,
            lblPassword, txtPasswordWrapper,
            btnConnect,
            lblStatus,
            divider2,
            lblSkip, lblRegister,
            leftAccent
        });

        // Center labels after form layout is known
        this.Layout += (_, __) =>
        {
            brandName.Location    = new Point((this.ClientSize.Width - brandName.Width) / 2, 40);
            lblSubheader.Location = new Point((this.ClientSize.Width - lblSubheader.Width) / 2, 74);
            lblSkip.Location      = new Point((this.ClientSize.Width - lblSkip.Width) / 2, 386);
            lblRegister.Location  = new Point((this.ClientSize.Width - lblRegister.Width) / 2, 404);
        };

        this.Shown += (_, __) =>
        {
            this.PerformLayout();
            txtEmail.Focus();
        };

        this.ResumeLayout(false);
        this.PerformLayout();
    }

    // ── Custom input field ─────────────────────────────────────────
    private static (Panel wrapper, TextBox textbox) MakeInput(
        int x, int y, int w, bool isPassword, string placeholder)
    {
        var wrapper = new Panel
        {
            BackColor = BorderCol,
            Location  = new Point(x, y),
            Size      = new Size(w, 40)
        };

        // Inner panel with inset from border
        var inner = new Panel
        {
            BackColor = BgBox,
            Location  = new Point(1, 1),
            Size      = new Size(w - 2, 38)
        };

        var txt = new TextBox
        {
            Font          = new Font("Courier New", 13f, FontStyle.Regular, GraphicsUnit.Pixel),
            ForeColor     = Color.White,
            BackColor     = BgBox,
            BorderStyle   = BorderStyle.None,
            PlaceholderText = placeholder,
        };
        if (isPassword) txt.UseSystemPasswordChar = true;

        // Focus color
        txt.Enter += (_, __) => wrapper.BackColor = Blue;
        txt.Leave += (_, __) => wrapper.BackColor = BorderCol;

        inner.Layout += (_, __) =>
        {
            // Reserve a little left padding (9 px) so cursor doesn't hug the edge
            txt.Width    = inner.ClientSize.Width - 18;
            txt.Location = new Point(9, Math.Max(0, (inner.ClientSize.Height - txt.Height) / 2));
        };
        inner.Controls.Add(txt);
        wrapper.Controls.Add(inner);

        return (wrapper, txt);
    }
}

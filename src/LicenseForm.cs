/*
 * Builds a borderless, always-on-top license window and supplies a hardware identifier hashed from
 * machine properties. GetHardwareId queries WMI for the processor ID and baseboard serial, using
 * the registry MachineGuid when the board serial is blank. It retries up to three times, then
 * falls back to a hash of machine and user names and records that in a shared static flag. The
 * constructor creates the controls, wires one drag handler to the title bar and its labels, and
 * centers variable-width labels in a Layout handler. Label text comes from Loc.T, so labels show
 * raw keys unless Loc.Init ran first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Management;

partial class LicenseForm : Form
{
    public static readonly string LicenseFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CybeNo", "license.dat");

    /// <summary>
    /// Set by GetHardwareId on each call: true when the legacy fallback produced the ID, false
    /// after a WMI-based success. It starts false, so it reads false before the first call.
    /// </summary>
    static bool _wmiFailed = false;

    public static bool WmiFailed => _wmiFailed;

    public static string GetHardwareId()
    {
        // Up to three attempts. An exception, a blank processor ID or a blank board value (with no
        // MachineGuid either) just moves on to the next attempt.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                string cpu = GetWmiValue("Win32_Processor", "ProcessorId");
                if (!string.IsNullOrWhiteSpace(cpu))
                {
                    string board = GetWmiValue("Win32_BaseBoard", "SerialNumber");
                    if (string.IsNullOrWhiteSpace(board))
                        board = GetMachineGuid();

                    if (!string.IsNullOrWhiteSpace(cpu) && !string.IsNullOrWhiteSpace(board))
                    {
                        // No separator is used. The UTF-8 bytes are hashed with SHA-256 and only
                        // the first 32 of the 64 uppercase hex characters are kept, i.e. 128 bits.
                        string combined = cpu + board;
                        _wmiFailed = false;
                        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(combined))).Substring(0, 32);
                    }
                }
            }
            catch (Exception) { }

            // Waits 500 ms after the first attempt and 1000 ms after the second, with no wait
            // after the third, so a total failure costs about 1.5 s plus query time.
            if (attempt < 3)
                Thread.Sleep(500 * attempt);
        }

        // Recorded before returning so callers can tell through WmiFailed that the ID came from
        // the fallback.
        _wmiFailed = true;
        return GetHardwareIdLegacy();
    }

    internal static string GetHardwareIdLegacy()
    {
        // Keeps only 16 hex characters, half the length of the WMI-based ID. The value changes if
        // the machine is renamed or another user runs the program.
        string raw = Environment.MachineName + Environment.UserName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 16);
    }

    /// <summary>
    /// First non-empty value of one property across the instances of a WMI class. Where WMI is
    /// missing the query throws, and GetHardwareId falls back.
    /// </summary>
    private static string GetWmiValue(string wmiClass, string property)
    {
        using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
        foreach (ManagementObject obj in searcher.Get())
        {
            // A null property or a whitespace-only value is treated as empty, and the next
            // instance is tried.
            string value = obj[property]?.ToString()?.Trim() ?? "";
            if (value.Length > 0) return value;
        }
        return "";
    }

    private static string GetMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography", false);
            // Returns an empty string when the key or value is absent or the read throws, which
            // makes the current GetHardwareId attempt fail.
            return key?.GetValue("MachineGuid")?.ToString()?.Trim() ?? "";
        }
        catch { return ""; }
    }

    static readonly Color BgForm = Color.FromArgb(8, 10, 15);
    static readonly Color BgBox = Color.FromArgb(13, 16, 23);
    static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
    static readonly Color Green = Color.FromArgb(0, 255, 136);
    static readonly Color Dim = Color.FromArgb(74, 90, 112);
    static readonly Color Amber = Color.FromArgb(255, 179, 0);
    static readonly Color Red = Color.FromArgb(255, 51, 85);
    static readonly Color TitleWhite = Color.FromArgb(232, 244, 255);

    public LicenseForm()
    {
        // Window setup — fixed size, centered, topmost
        SuspendLayout();
        // Without the system border the window has no caption, so the title bar panel below
        // provides dragging and closing.
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(500, 300);
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = BgForm;

        // Paint subtle border around the entire window
        Paint += (_, e) =>
        {
            using var pen = new Pen(BorderCol);
            // Width - 1 and Height - 1 keep the one-pixel outline inside the form, because
            // DrawRectangle's outline covers one pixel past the given size.
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        // Custom title bar — drawn into the form client area
        var titleBar = new Panel
        {
            BackColor = BgForm,
            Location = new Point(0, 0),
            Size = new Size(500, 32)
        };
        var lblTitleIcon = new Label
        {
            Text = "■",
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true
        };
        var lblTitleBarText = new Label
        {
            Text = "CYBENO",
            ForeColor = Color.FromArgb(42, 53, 69),
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true
        };
        // Placed at x 456 with width 44, so its right edge meets the 500-pixel form edge.
        var btnClose = new Button
        {
            Text = "✕",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(44, 32),
            Location = new Point(456, 0),
            BackColor = BgForm,
            ForeColor = Dim,
            Font = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Point),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btnClose.FlatAppearance.BorderSize = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Red;
        btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 30, 60);
        // Exits the whole application rather than closing only this form.
        btnClose.Click += (_, __) => Application.Exit();

        // The labels are AutoSize, so their heights are known only at layout time. Both are
        // centered vertically in the 32-pixel bar, with the text starting 4 pixels right of the
        // icon.
        titleBar.Layout += (_, __) =>
        {
            lblTitleIcon.Location = new Point(12, (titleBar.Height - lblTitleIcon.Height) / 2);
            lblTitleBarText.Location = new Point(lblTitleIcon.Right + 4, (titleBar.Height - lblTitleBarText.Height) / 2);
        };

        // Drag support on the title bar
        Point dragStart = Point.Empty;
        // Both locals are captured by the three handlers below. dragStart holds the last cursor
        // position in screen coordinates.
        bool isDragging = false;

        MouseEventHandler titleDown = (s, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                isDragging = true;
                // Screen coordinates are used because the same handlers serve three controls whose
                // client origins differ.
                dragStart = ((Control)s).PointToScreen(e.Location);
            }
        };
        MouseEventHandler titleMove = (s, e) =>
        {
            if (isDragging && e.Button == MouseButtons.Left)
            {
                var pos = ((Control)s).PointToScreen(e.Location);
                // Moves the form by the cursor's change since the last event, e.g. from (300,200)
                // to (310,195) shifts it 10 right and 5 up. dragStart is then reset so the changes
                // are not counted twice.
                Location = new Point(
                    Location.X + pos.X - dragStart.X,
                    Location.Y + pos.Y - dragStart.Y);
                dragStart = pos;
            }
        };
        MouseEventHandler titleUp = (_, __) => isDragging = false;

        // The labels get the handlers too, since mouse events over a label go to the label and not
        // to the panel beneath it.
        titleBar.MouseDown += titleDown; titleBar.MouseMove += titleMove; titleBar.MouseUp += titleUp;
        lblTitleIcon.MouseDown += titleDown; lblTitleIcon.MouseMove += titleMove; lblTitleIcon.MouseUp += titleUp;
        lblTitleBarText.MouseDown += titleDown; lblTitleBarText.MouseMove += titleMove; lblTitleBarText.MouseUp += titleUp;

        titleBar.Controls.AddRange(new Control[] { lblTitleIcon, lblTitleBarText, btnClose });

        // Brand title
        var brandFont = new Font("Arial", 28f, FontStyle.Bold, GraphicsUnit.Point);
        var brandName = new BrandTitle(brandFont, TitleWhite, Green);

        // Subheader
        var lblSubheader = new Label
        {
            Text = Loc.T("license.subheader"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true
        };

        // Top divider
        var divider1 = new Panel
        {
            BackColor = BorderCol,
            Location = new Point(0, 112),
            Size = new Size(500, 1)
        };

        // Bottom divider
        var divider2 = new Panel
        {
            BackColor = BorderCol,
            Location = new Point(0, 218),
            Size = new Size(500, 1)
        };

        // Purchase / contact links

        var lblPurchase = new Label
        {
            Text = Loc.T("license.subscribe"),
            ForeColor = Green,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true,
            Cursor = Cursors.Hand
        };
        lblPurchase.Click += (_, __) =>
        {
            // Opens through the shell's default handler. Any failure is swallowed, so a click
            // never throws.
            try { System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("https://vendor.example") { UseShellExecute = true });
            } catch { }
        };

        var lblContact = new Label
        {
            Text = Loc.T("license.contact"),
            ForeColor = Dim,
            BackColor = Color.Transparent,
            Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
            AutoSize = true,
            Cursor = Cursors.Hand
        };
        lblContact.Click += (_, __) =>
        {
            try { System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("mailto:contact@vendor.example") { UseShellExecute = true });
            } catch { }
        };

        // Left accent strip
        var accent = new Panel { BackColor = Green, Location = new Point(0, 0), Size = new Size(3, 300) };

        // Add everything
        Controls.AddRange(new Control[] { titleBar, brandName, lblSubheader, divider1, divider2, lblPurchase, lblContact, accent });

        // Centers each variable-width control horizontally on every layout pass, e.g. a 200-pixel
        // label in the 500-pixel client area goes to x 150. Vertical positions are fixed around
        // the dividers at 112 and 218.
        Layout += (_, __) =>
        {
            brandName.Location = new Point((ClientSize.Width - brandName.Width) / 2, 50);

            lblSubheader.Location = new Point((ClientSize.Width - lblSubheader.Width) / 2, 84);
            lblPurchase.Location = new Point((ClientSize.Width - lblPurchase.Width) / 2, 234);
            lblContact.Location = new Point((ClientSize.Width - lblContact.Width) / 2, 258);
        };

        // Runs the Layout handler again once the window is visible, so centering is recomputed
        // with the sizes the controls have then.
        Shown += (_, __) => { PerformLayout(); };

        // Layout is suspended during construction and resumed here. The explicit PerformLayout
        // then runs the Layout handler once.
        ResumeLayout(false);
        PerformLayout();
    }
}

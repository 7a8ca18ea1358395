/*
 * Shows a borderless, always-on-top splash window with centred labels, a brand title and a thin
 * progress bar drawn as a fill panel inside a track panel. Once the form is shown, a 20 ms timer
 * widens the fill on each tick until it spans the track, then stops and sets IsAnimationComplete.
 * The Layout handler keeps every control's position derived from the form size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class SplashScreen : Form
{
    public bool IsAnimationComplete { get; private set; }

    private readonly Panel _fill;
    private readonly System.Windows.Forms.Timer _loadTimer;
    /// <summary>
    /// Float accumulator, so the fractional 2.72 px step is not lost when the integer Width
    /// truncates it.
    /// </summary>
    private float _fillWidth = 0;
    private const int TrackWidth = 340;

    public SplashScreen()
    {
        SuspendLayout();
        FormBorderStyle = FormBorderStyle.None;
        ClientSize      = new Size(500, 280);
        StartPosition   = FormStartPosition.CenterScreen;
        TopMost         = true;
        BackColor       = Color.FromArgb(8, 10, 15);
        // Draws a one-pixel border; Width - 1 and Height - 1 are used because DrawRectangle covers
        // one pixel beyond the given size.
        Paint += (_, e) => {
            using var pen = new Pen(Color.FromArgb(0, 255, 136));
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        // Static "INITIALIZING..." label at top
        var lblInit = new Label {
            Text      = Loc.T("splash.initializing"),
            ForeColor = Color.FromArgb(74, 90, 112),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        // Brand logo
        var brandFont = new Font("Arial", 38f, FontStyle.Bold, GraphicsUnit.Pixel);
        var brandName = new BrandTitle(brandFont,
            Color.FromArgb(232, 244, 255), Color.FromArgb(0, 255, 136));

        var lblSubtitle = new Label {
            Text      = Loc.T("splash.subtitle") + " v" + MainForm.APP_VERSION,
            ForeColor = Color.FromArgb(74, 90, 112),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        // Progress bar track + fill
        var track = new Panel {
            BackColor = Color.FromArgb(26, 32, 48),
            Size      = new Size(TrackWidth, 3),
        };
        _fill = new Panel {
            BackColor = Color.FromArgb(0, 255, 136),
            Size      = new Size(0, 3),
            Location  = Point.Empty,
        };
        track.Controls.Add(_fill);

        var lblVersion = new Label {
            Text      = "v" + MainForm.APP_VERSION + " · desktool.example",
            ForeColor = Color.FromArgb(74, 90, 112),
            BackColor = Color.Transparent,
            Font      = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Pixel),
            AutoSize  = true,
        };

        Controls.AddRange(new Control[] { lblInit, brandName, lblSubtitle, track, lblVersion });

        // Centres each control horizontally with (Width - w) / 2. The track, for example, sits at
        // x = (500 - 340) / 2 = 80, 28 px above the bottom edge. The subtitle follows the brand
        // title's bottom edge.
        Layout += (_, __) => {
            lblInit.Location     = new Point((Width - lblInit.Width) / 2, 18);
            brandName.Location   = new Point((Width - brandName.Width) / 2, 90);
            lblSubtitle.Location = new Point((Width - lblSubtitle.Width) / 2, brandName.Bottom + 10);
            track.Location       = new Point((Width - TrackWidth) / 2, Height - 28 - track.Height);
            lblVersion.Location  = new Point(
                                         (Width - lblVersion.Width) / 2,
                                         Height - 10 - lblVersion.Height);
        };

        _loadTimer = new System.Windows.Forms.Timer { Interval = 20 };
        _loadTimer.Tick += OnLoadTick;
        // The timer starts only once the window is visible, so the fill grows on screen rather
        // than during construction.
        Shown += (_, __) => { PerformLayout(); _loadTimer.Start(); };
        ResumeLayout(false);
        PerformLayout();
    }

    private void OnLoadTick(object? sender, EventArgs e)
    {
        // Each tick adds 340 / 125 = 2.72 px, so the bar fills after about 125 ticks, roughly 2.5
        // s at 20 ms. Tick 1 gives a width of 2.
        _fillWidth += TrackWidth / 125.0f;
        // Clamps the last step so the fill never overshoots the track, and stops the timer so no
        // further ticks arrive.
        if (_fillWidth >= TrackWidth) {
            _fillWidth = TrackWidth;
            _fill.Width = TrackWidth;
            IsAnimationComplete = true;
            _loadTimer.Stop();
        } else {
            _fill.Width = (int)_fillWidth;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is a component rather than a child control, so it is disposed here explicitly.
        if (disposing) _loadTimer?.Dispose();
        base.Dispose(disposing);
    }
}

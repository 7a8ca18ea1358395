using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

/// <summary>
/// Members of newer .NET that the code calls and .NET Framework 4.8 lacks; the Polyfill package
/// covers the rest. Same names and meaning as the framework's own.
/// </summary>
static class FrameworkCompat
{
    static readonly ConditionalWeakTable<TextBox, Label> _placeholders = new ConditionalWeakTable<TextBox, Label>();

    extension(Environment)
    {
        /// <summary>
        /// Milliseconds since the machine started: the monotonic clock every process shares.
        /// </summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }

    extension(TextBox box)
    {
        /// <summary>
        /// Grey hint shown inside the box while it is empty and has no focus.
        /// </summary>
        public string PlaceholderText
        {
            get => _placeholders.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                if (!_placeholders.TryGetValue(box, out var hint))
                {
                    hint = new Label { AutoSize = true, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    hint.Click += (_, __) => box.Focus();
                    void Sync(object s, EventArgs e) => hint.Visible = box.TextLength == 0 && !box.Focused;
                    box.TextChanged += Sync;
                    box.GotFocus   += Sync;
                    box.LostFocus  += Sync;
                    box.FontChanged += (_, __) => hint.Font = box.Font;
                    box.BackColorChanged += (_, __) => hint.BackColor = box.BackColor;
                    box.Controls.Add(hint);
                    _placeholders.Add(box, hint);
                }
                hint.Text      = value;
                hint.Font      = box.Font;
                hint.ForeColor = SystemColors.GrayText;
                hint.BackColor = box.BackColor;
                hint.Visible   = box.TextLength == 0 && !box.Focused;
            }
        }
    }
}

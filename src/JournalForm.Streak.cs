using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;

    /// <summary>
    /// Journal — Daily checklist + streak tracker
    /// </summary>
    internal sealed partial class JournalForm : Form
    {
        // Async helper for streak computation
        private async Task<int> ComputeStreak(bool todayPass)
        {
            // A failed today always resets the streak to 0 without reading any stored entry.
            if (!todayPass)
            {
                _lblStreak.Text = Loc.T("journal.streak") + ": 0";
                _lblStreak.ForeColor = Red;
                return 0;
            }

            try
            {
                for (int i = 1; i <= 7; i++)
                {
                    var checkDate = DateTime.Parse(_brokerDate).AddDays(-i);
                    string dateStr = checkDate.ToString("yyyy-MM-dd");
                    string json = await FirebaseService.GetJournalDoc(_accountId, dateStr);
                    if (json != null)
                    {
                        dynamic doc = JsonConvert.DeserializeObject(json);
                        if (doc != null && doc.fields != null)
                        {
                            bool prevPass = GetBool(doc.fields.verdict_pass);
                            int streak = GetInt(doc.fields.streak_count);
                            // Walks back one day at a time and only the nearest stored entry
                            // within 7 days counts; older entries are never read. A passing entry
                            // extends its stored streak (streak_count 4 gives 5); a failing one
                            // restarts at 1, today being the clean day.
                            int newStreak = prevPass ? streak + 1 : 1;
                            _lblStreak.Text = Loc.T("journal.streak") + ": " + newStreak;
                            _lblStreak.ForeColor = Green;
                            return newStreak;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A day that could not be read (a failed request, an unparseable _brokerDate)
                // leaves the streak as it stands rather than restarting it.
                Console.WriteLine("Journal streak error: " + ex.Message);
                _lblStreak.Text = Loc.T("journal.streak") + ": " + _streakValue;
                _lblStreak.ForeColor = Green;
                return _streakValue;
            }

            // No entry found in the past week, or a document without fields, falls through to a
            // streak of 1.
            _lblStreak.Text = Loc.T("journal.streak") + ": 1";
            _lblStreak.ForeColor = Green;
            return 1;
        }

        private static readonly Color BgForm = Color.FromArgb(8, 10, 15);
        private static readonly Color BgBox = Color.FromArgb(13, 16, 23);
        private static readonly Color BorderCol = Color.FromArgb(26, 32, 48);
        private static readonly Color Green = Color.FromArgb(0, 255, 136);
        private static readonly Color Dim = Color.FromArgb(74, 90, 112);
        private static readonly Color Amber = Color.FromArgb(255, 179, 0);
        private static readonly Color Red = Color.FromArgb(255, 51, 85);
        private static readonly Color Blue = Color.FromArgb(0, 170, 255);
        private static readonly Color LabelCol = Color.FromArgb(130, 150, 180);

        // Firebase REST API value parsers — return primitives
        private static double GetDbl(dynamic field)
        {
            // Each Get* parser returns its type's default (0, false or empty string) when the
            // field is null, missing or of the wrong type, instead of throwing.
            try { return (double)(field?.doubleValue ?? 0d); }
            catch { return 0; }
        }

        private static int GetInt(dynamic field)
        {
            // The REST value carries integerValue as a string, so it is parsed; absent,
            // non-numeric or out-of-range text gives 0.
            try { string s = (string)(field?.integerValue); return s != null && int.TryParse(s, out int v) ? v : 0; }
            catch { return 0; }
        }

        private static bool GetBool(dynamic field)
        {
            try { return (bool)(field?.booleanValue ?? false); }
            catch { return false; }
        }

        private static string GetStr(dynamic field)
        {
            try { return (string)(field?.stringValue ?? ""); }
            catch { return ""; }
        }

        private static void SetChk(CheckBox chk, bool value)
        {
            chk.Checked = value;
        }

        private static double ParseDbl(string text)
        {
            // Parse failure yields 0, so blank and invalid input cannot be told apart from an
            // entered zero.
            return double.TryParse(text, out double v) ? v : 0;
        }

        private static int ParseInt(string text)
        {
            return int.TryParse(text, out int v) ? v : 0;
        }
    }

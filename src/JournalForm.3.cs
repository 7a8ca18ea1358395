using CybeNo;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

internal sealed partial class JournalForm : Form
{
    /// <summary>
    /// Fills the form from the stored journal for _accountId and _brokerDate. A missing document or
    /// one without fields leaves every control as it was. Any exception is written to the console
    /// and never reaches the caller.
    /// </summary>
    private async System.Threading.Tasks.Task LoadJournal()
    {
        try
        {
            var rawJson = await FirebaseService.GetJournalDoc(_accountId, _brokerDate);
            if (rawJson == null) return;

            // The document is parsed without a schema, so each value is read through a member
            // name, and a name that is absent reads as null rather than failing.
            dynamic doc = JsonConvert.DeserializeObject(rawJson);
            if (doc == null || doc.fields == null) return;

            _txt1R.Text = GetDbl(doc.fields.one_r_value).ToString("0.##");
            _txtMaxRisk.Text = GetDbl(doc.fields.max_risk_trade).ToString("0.##");
            _txtSoftStop.Text = GetDbl(doc.fields.soft_stop).ToString("0.##");
            _txtHardStop.Text = GetDbl(doc.fields.hard_stop).ToString("0.##");
            _txtMaxAttempts.Text = GetInt(doc.fields.max_attempts).ToString();
            _txtEmotion.Text = GetInt(doc.fields.no_trade_emotion).ToString();

            SetChk(_preChecks[0], GetBool(doc.fields.pre_slept));
            SetChk(_preChecks[1], GetBool(doc.fields.pre_calm));
            SetChk(_preChecks[2], GetBool(doc.fields.pre_not_recovering));
            SetChk(_preChecks[3], GetBool(doc.fields.pre_no_pressure));
            SetChk(_preChecks[4], GetBool(doc.fields.pre_clear_plan));
            SetChk(_preChecks[5], GetBool(doc.fields.pre_know_stops));
            SetChk(_preChecks[6], GetBool(doc.fields.pre_accept_red));
            SetChk(_preChecks[7], GetBool(doc.fields.pre_accept_zero));
            _txtSignature.Text = GetStr(doc.fields.pre_signature);

            if (doc.fields.trades != null && doc.fields.trades.arrayValue != null && doc.fields.trades.arrayValue.values != null)
            {
                // Rows are cleared only when a trades array is present, so a document without one
                // keeps whatever rows the grid already holds.
                _grid.Rows.Clear();
                foreach (var tradeWrapper in doc.fields.trades.arrayValue.values)
                {
                    // Entries that are not map values are skipped, so the grid can end up with
                    // fewer rows than the stored array.
                    var trade = tradeWrapper?.mapValue?.fields;
                    if (trade == null) continue;
                    // Cells are added in column order, so this argument order has to follow the
                    // grid's column layout.
                    _grid.Rows.Add(
                        GetStr(trade.num),
                        GetStr(trade.time),
                        GetStr(trade.thesis),
                        GetStr(trade.timeframe),
                        GetStr(trade.r_result),
                        GetStr(trade.emotion),
                        GetStr(trade.plus_2r),
                        GetStr(trade.valid),
                        GetStr(trade.note)
                    );
                }
            }

            SetChk(_violations[0], GetBool(doc.fields.v_no_presession));
            SetChk(_violations[1], GetBool(doc.fields.v_exceeded_risk));
            SetChk(_violations[2], GetBool(doc.fields.v_moved_stop));
            SetChk(_violations[3], GetBool(doc.fields.v_revenge_trade));
            SetChk(_violations[4], GetBool(doc.fields.v_exceeded_attempts));
            SetChk(_violations[5], GetBool(doc.fields.v_past_hard_stop));
            SetChk(_violations[6], GetBool(doc.fields.v_outside_plan));
            SetChk(_violations[7], GetBool(doc.fields.v_emotion_7plus));
            SetChk(_violations[8], GetBool(doc.fields.v_added_to_loser));
            SetChk(_violations[9], GetBool(doc.fields.v_ignored_stop));
            _txtNetR.Text = GetDbl(doc.fields.net_r).ToString("0.##");
            _txtValidX.Text = GetInt(doc.fields.valid_trades).ToString();
            _txtValidY.Text = GetInt(doc.fields.total_trades).ToString();
            _txtChangeTomorrow.Text = GetStr(doc.fields.change_tomorrow);
            _streakValue = GetInt(doc.fields.clean_streak);
            string g = GetStr(doc.fields.grade);
            if (!string.IsNullOrEmpty(g))
            {
                string[] letters = { "A", "B", "C", "F" };
                // Matching ignores case, so "b" selects B. Any letter outside A, B, C or F leaves
                // the current grade selection unchanged.
                int idx = Array.IndexOf(letters, g.ToUpperInvariant());
                if (idx >= 0) SelectGrade(letters[idx], idx);
            }
            _beforeCompleted = GetBool(doc.fields.before_completed);
            _afterCompleted = GetBool(doc.fields.after_completed);

            // Runs after the checklist, violations, grade and completion flags are set, so the
            // status displays reflect the loaded values.
            UpdatePreStatus();
            UpdatePassFail();
            _lblStreak.Text = Loc.T("journal.streak") + ": " + _streakValue;

            Console.WriteLine("Journal >> Loaded for date: " + _brokerDate);
        }
        catch (Exception ex) { Console.WriteLine("Journal load error: " + ex.Message); }
    }
}

/*
 * Loads the saved journal for _accountId and _brokerDate through FirebaseService.GetJournalDoc,
 * parses it as dynamic JSON, and copies each field into the form's text boxes, checkboxes, trade
 * grid, grade selection and completion flags. Values are read from doc.fields through GetDbl,
 * GetInt, GetBool and GetStr, and trade rows are unwrapped from nested arrayValue and mapValue
 * objects. After all fields are set, _loading is cleared and the status displays are refreshed.
 */
using Newtonsoft.Json;
using System;
using System.Windows.Forms;

internal sealed partial class JournalForm : Form
{
    private async Task LoadJournal()
    {
        try
        {
            var rawJson = await FirebaseService.GetJournalDoc(_accountId, _brokerDate);
            // A missing document or one without fields returns before any control or _loading is
            // touched.
            if (rawJson == null) return;

            dynamic doc = JsonConvert.DeserializeObject(rawJson);
            if (doc == null || doc.fields == null) return;

            // "0.##" keeps at most two decimals, so 2.0 shows as "2" and 1.456 as "1.46".
            _txt1R.Text = GetDbl(doc.fields.plan_1r).ToString("0.##");
            _txtMaxRisk.Text = GetDbl(doc.fields.max_risk_at_risk).ToString("0.##");
            _txtSoftStop.Text = GetDbl(doc.fields.soft_stop).ToString("0.##");
            _txtHardStop.Text = GetDbl(doc.fields.hard_stop).ToString("0.##");
            _txtMaxAttempts.Text = GetInt(doc.fields.max_attempts).ToString();
            _txtEmotion.Text = GetInt(doc.fields.emotion_score).ToString();

            // Each index is tied to one stored flag, so reordering _preChecks changes which box
            // each flag lands in.
            SetChk(_preChecks[0], GetBool(doc.fields.ack_r_signed));
            SetChk(_preChecks[1], GetBool(doc.fields.ack_every_struggle));
            SetChk(_preChecks[2], GetBool(doc.fields.ack_theses_limited));
            SetChk(_preChecks[3], GetBool(doc.fields.ack_journaling_saved));
            SetChk(_preChecks[4], GetBool(doc.fields.ack_3am_abstain));
            SetChk(_preChecks[5], GetBool(doc.fields.ack_high_impact));
            SetChk(_preChecks[6], GetBool(doc.fields.ack_nfp_mnfp));
            SetChk(_preChecks[7], GetBool(doc.fields.ack_tokyo_lnch));
            _txtSignature.Text = GetStr(doc.fields.signature);

            if (doc.fields.ladder_entries != null && doc.fields.ladder_entries.arrayValue != null && doc.fields.ladder_entries.arrayValue.values != null)
            {
                // Rows are cleared only when a ladder_entries array is present, so a document
                // without one keeps whatever rows the grid already holds.
                _grid.Rows.Clear();
                foreach (var tradeWrapper in doc.fields.ladder_entries.arrayValue.values)
                {
                    // Entries without mapValue.fields are skipped instead of adding an empty row.
                    var trade = tradeWrapper?.mapValue?.fields;
                    if (trade == null) continue;
                    // Cells are passed by position, so this order must match the grid's column
                    // order; only num is converted through GetInt, and the other cells are kept as
                    // strings.
                    _grid.Rows.Add(
                        GetInt(trade.num).ToString(),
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

            // As with _preChecks, each _violations index maps to one fixed stored field.
            SetChk(_violations[0], GetBool(doc.fields.v_no_break));
            SetChk(_violations[1], GetBool(doc.fields.v_no_logged_plus2r));
            SetChk(_violations[2], GetBool(doc.fields.v_no_extra_theses));
            SetChk(_violations[3], GetBool(doc.fields.v_no_guessing));
            SetChk(_violations[4], GetBool(doc.fields.v_no_impulse));
            SetChk(_violations[5], GetBool(doc.fields.v_no_skip_rihanna));
            SetChk(_violations[6], GetBool(doc.fields.v_no_skip_journal));
            SetChk(_violations[7], GetBool(doc.fields.v_no_report_missed));
            SetChk(_violations[8], GetBool(doc.fields.v_no_dump));
            SetChk(_violations[9], GetBool(doc.fields.v_no_tilt));
            _txtNetR.Text = GetDbl(doc.fields.net_r).ToString("0.##");
            _txtValidX.Text = GetInt(doc.fields.valid_setups_x).ToString();
            _txtValidY.Text = GetInt(doc.fields.valid_setups_y).ToString();
            _txtChangeTomorrow.Text = GetStr(doc.fields.tomorrow_change);
            // Stored here and shown in the streak label only after the status updates below.
            _streakValue = GetInt(doc.fields.streak_count);
            string g = GetStr(doc.fields.session_grade);
            if (!string.IsNullOrEmpty(g))
            {
                string[] letters = { "A", "B", "C", "F" };
                // Matching ignores case, so "b" finds "B" at index 1 and calls SelectGrade("B",
                // 1); a value such as "D" gives -1 and leaves the grade unselected.
                int idx = Array.IndexOf(letters, g.ToUpperInvariant());
                if (idx >= 0) SelectGrade(letters[idx], idx);
            }
            _beforeCompleted = GetBool(doc.fields.before_completed);
            _afterCompleted = GetBool(doc.fields.after_completed);

            // Runs after the checklist, violations, grade and completion flags are set, so the
            // status displays reflect the loaded values; _loading is cleared first, or both return.
            _loading = false;
            UpdatePreStatus();
            UpdatePassFail();
            _lblStreak.Text = Loc.T("journal.streak") + ": " + _streakValue;

            Console.WriteLine("Journal >> Loaded for date: " + _brokerDate);
        }
        catch (Exception ex) { Console.WriteLine("Journal load error: " + ex.Message); }
    }
}

/*
 * Saves the journal form's current state. It reads check boxes, text fields and grid rows, and
 * wraps each value in a typed-value object (stringValue, integerValue, doubleValue, booleanValue,
 * arrayValue, mapValue). It then serialises the result with Newtonsoft.Json and sends it through
 * FirebaseService.PatchJournalDoc, keyed by account and broker date. The save button stays
 * disabled for the whole call, while the status label moves from amber to green or red. Tab index
 * 1 gets extra steps: the streak is computed first, the after flag is set, and the form closes
 * after a successful save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

internal sealed partial class JournalForm : Form
{
    private async Task SaveJournal()
    {
        // Disabling the button first keeps a second click from starting a parallel save while the
        // awaits below are pending; the finally block turns it back on along every path.
        _btnSave.Enabled = false; _lblStatus.Text = Loc.T("journal.saving"); _lblStatus.ForeColor = Amber;
        try
        {
            // The verdict passes only when no violation box is checked: with all of them unchecked
            // pass is true, and with any one checked it is false. The same value feeds
            // ComputeStreak, verdict_pass and streak.
            bool pass = !_violations.Any(v => v.Checked);
            if (_activeTab == 1)
            {
                // Only tab 1 recomputes the streak; on other tabs _streakValue keeps whatever
                // value it already held and is sent unchanged as streak_count.
                _streakValue = await ComputeStreak(pass);
            }

            // Ladder rides an array field on the journal doc.
            var entries = new JArray();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Each grid row becomes one map entry in column order. A null cell becomes an
                // empty string, so a row with an empty num cell sends integerValue "".
                var entry = new JObject
                {
                    ["mapValue"] = new JObject
                    {
                        ["fields"] = new JObject
                        {
                            ["num"]       = new JObject { ["integerValue"] = (row.Cells["num"].Value ?? "").ToString() },
                            ["time"]      = new JObject { ["stringValue"]  = (row.Cells["time"].Value ?? "").ToString() },
                            ["thesis"]    = new JObject { ["stringValue"]  = (row.Cells["thesis"].Value ?? "").ToString() },
                            ["timeframe"] = new JObject { ["stringValue"]  = (row.Cells["tf"].Value ?? "").ToString() },
                            ["r_result"]  = new JObject { ["stringValue"]  = (row.Cells["r_result"].Value ?? "").ToString() },
                            ["emotion"]   = new JObject { ["stringValue"]  = (row.Cells["emotion"].Value ?? "").ToString() },
                            ["plus_2r"]   = new JObject { ["stringValue"]  = (row.Cells["plus_2r"].Value ?? "").ToString() },
                            ["valid"]     = new JObject { ["stringValue"]  = (row.Cells["valid"].Value ?? "").ToString() },
                            ["note"]      = new JObject { ["stringValue"]  = (row.Cells["note"].Value ?? "").ToString() },
                        }
                    }
                };
                entries.Add(entry);
            }

            // The before section counts as done when every pre-check is ticked and the signature
            // holds non-blank text.
            bool allBeforeDone = _preChecks.All(c => c.Checked) && !string.IsNullOrWhiteSpace(_txtSignature.Text);
            if (allBeforeDone)
            {
                // Neither completion flag is cleared in this method, so once true it stays true
                // for later saves from the same form.
                _beforeCompleted = true;
            }

            if (_activeTab == 1)
            {
                _afterCompleted = true;
            }

            // Integer fields are sent as strings; for example, a max-attempts text of "3" becomes
            // integerValue "3". The fixed indexes assume at least eight pre-checks and ten
            // violation boxes; fewer would throw and land in the catch block. saved_at and
            // updated_at read the clock separately in round-trip "o" format.
            var body = new
            {
                fields = new Dictionary<string, object>
                {
                    ["trading_date"]            = new { stringValue  = _brokerDate },
                    ["saved_at"]                = new { stringValue  = DateTime.UtcNow.ToString("o") },
                    ["updated_at"]              = new { stringValue  = DateTime.UtcNow.ToString("o") },
                    ["before_completed"]        = new { booleanValue = _beforeCompleted },
                    ["after_completed"]         = new { booleanValue = _afterCompleted },
                    ["plan_1r"]                 = new { doubleValue  = ParseDbl(_txt1R.Text) },
                    ["max_risk_at_risk"]        = new { doubleValue  = ParseDbl(_txtMaxRisk.Text) },
                    ["soft_stop"]               = new { doubleValue  = ParseDbl(_txtSoftStop.Text) },
                    ["hard_stop"]               = new { doubleValue  = ParseDbl(_txtHardStop.Text) },
                    ["max_attempts"]            = new { integerValue = ParseInt(_txtMaxAttempts.Text).ToString() },
                    ["emotion_score"]           = new { integerValue = ParseInt(_txtEmotion.Text).ToString() },
                    ["ack_r_signed"]            = new { booleanValue = _preChecks[0].Checked },
                    ["ack_every_struggle"]      = new { booleanValue = _preChecks[1].Checked },
                    ["ack_theses_limited"]      = new { booleanValue = _preChecks[2].Checked },
                    ["ack_journaling_saved"]    = new { booleanValue = _preChecks[3].Checked },
                    ["ack_3am_abstain"]         = new { booleanValue = _preChecks[4].Checked },
                    ["ack_high_impact"]         = new { booleanValue = _preChecks[5].Checked },
                    ["ack_nfp_mnfp"]            = new { booleanValue = _preChecks[6].Checked },
                    ["ack_tokyo_lnch"]          = new { booleanValue = _preChecks[7].Checked },
                    ["signature"]               = new { stringValue  = _txtSignature.Text.Trim() },
                    ["ladder_entries"]          = new { arrayValue = new { values = entries } },
                    ["v_no_break"]              = new { booleanValue = _violations[0].Checked },
                    ["v_no_logged_plus2r"]      = new { booleanValue = _violations[1].Checked },
                    ["v_no_extra_theses"]       = new { booleanValue = _violations[2].Checked },
                    ["v_no_guessing"]           = new { booleanValue = _violations[3].Checked },
                    ["v_no_impulse"]            = new { booleanValue = _violations[4].Checked },
                    ["v_no_skip_rihanna"]       = new { booleanValue = _violations[5].Checked },
                    ["v_no_skip_journal"]       = new { booleanValue = _violations[6].Checked },
                    ["v_no_report_missed"]      = new { booleanValue = _violations[7].Checked },
                    ["v_no_dump"]               = new { booleanValue = _violations[8].Checked },
                    ["v_no_tilt"]               = new { booleanValue = _violations[9].Checked },
                    ["verdict_pass"]            = new { booleanValue = pass },
                    ["net_r"]                   = new { doubleValue  = ParseDbl(_txtNetR.Text) },
                    ["valid_setups_x"]          = new { integerValue = ParseInt(_txtValidX.Text).ToString() },
                    ["valid_setups_y"]          = new { integerValue = ParseInt(_txtValidY.Text).ToString() },
                    ["session_grade"]           = new { stringValue  = _selectedGrade },
                    ["streak"]                  = new { booleanValue = pass },
                    ["streak_count"]            = new { integerValue = _streakValue.ToString() },
                    ["tomorrow_change"]         = new { stringValue  = _txtChangeTomorrow.Text.Trim() },
                }
            };

            string json = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            // The outcome comes back as a bool, while thrown errors are handled by the catch
            // below.
            bool ok = await FirebaseService.PatchJournalDoc(_accountId, _brokerDate, json);
            if (ok)
            {
                _lblStatus.Text = "✓ " + Loc.T("journal.saved");
                _lblStatus.ForeColor = Green;
                // The callback fires whenever the before flag is set, including when an earlier
                // save set it.
                if (_beforeCompleted) _onBeforeSaved?.Invoke(true);
                // On tab 1 the green status stays visible for 600 ms before the form closes.
                if (_activeTab == 1) { await Task.Delay(600); Close(); }
                Console.WriteLine($"Journal >> Saved for date: {_brokerDate}");
            }
            else
            {
                // A false result is reported as not signed in when IsSignedIn is false, and
                // otherwise as a save failure.
                _lblStatus.Text = FirebaseService.IsSignedIn ? Loc.T("journal.save_failed") : Loc.T("journal.not_signed_in");
                _lblStatus.ForeColor = Red;
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the serialiser or the patch call, shows its
            // message in red instead of leaving the async method.
            _lblStatus.Text = "✗ " + ex.Message; _lblStatus.ForeColor = Red;
            Console.WriteLine($"Journal save error: {ex.Message}");
        }
        finally { _btnSave.Enabled = true; }
    }
}

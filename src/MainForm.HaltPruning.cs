using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

    internal partial class MainForm
    {
        /// <summary>
        /// Drop expired halted-account entries.
        /// 
        /// risk_halt.json can carry a `halted_accounts` list whose entries are
        /// stamped with `halted_at`. Entries from a previous day are removed;
        /// if none are left the file itself is deleted, otherwise it is
        /// rewritten holding only the remaining entries.
        /// </summary>
        private void PruneStaleHalts(DateTime? today = null)
        {
            // today, not yesterday — entries from the current day stay
            var cutoff = (today ?? DateTime.Today).Date;
            try
            {
                // A missing file means there is nothing to prune.
                if (!File.Exists(RiskHaltFile)) return;

                dynamic root = JsonConvert.DeserializeObject(File.ReadAllText(RiskHaltFile), KeepDateText);
                // With no halted_accounts list the file is left untouched.
                if (root?.halted_accounts == null) return;

                var kept = new JArray();
                foreach (var entry in root.halted_accounts)
                {
                    // An entry whose halted_at is missing or fails to parse is kept, so only a
                    // readable stamp from an earlier day removes it.
                    if (DateTime.TryParse((string)(entry.halted_at ?? ""), out var when) && when.Date < cutoff)
                        continue; // from a previous day — nothing alive down there
                    kept.Add(JToken.FromObject(entry));
                }

                // An empty halted_accounts list also ends here and deletes the file.
                if (kept.Count == 0)
                {
                    // every entry was an old day: the blocker itself is stale too.
                    File.Delete(RiskHaltFile);
                    return;
                }

                // Only halted_accounts is written back, so any other top-level keys in the file
                // are dropped.
                var rewritten = new JObject { ["halted_accounts"] = kept };
                File.WriteAllText(RiskHaltFile, rewritten.ToString(Formatting.Indented));
            }
            catch { /* an unreadable halt file must not throw */ }
        }
    }

/*
 * Builds the main form's card sections: the trade-settings header row with dashboard and broker
 * status labels, the BUY/SELL and management hotkey cards with their key badges, and the
 * command-history log panel. Each builder returns a top-docked Panel and places its children in a
 * Layout handler, so every resize recomputes positions from the current width. Each card stores
 * its panel, badge and key list in _hotkeyCards and hands its clicks to WireCardClick and
 * WireCardRightClick. Dashboard state comes from FirebaseService and is pushed into the labels by
 * RefreshDashboardStatus. GetFreshestBrokerDate reads a date out of the MetaQuotes terminal
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

    internal partial class MainForm : Form
    {
        // ── Trade settings label and dashboard status ────────────────────
        private Panel BuildSettingsSectionLabel(out Label symbolLabel)
        {
            // panelBg matches the other rows' background; lineColor colours the 1px rule drawn
            // between the section title and the status labels.
            Color panelBg = Color.FromArgb(8, 10, 15);
            Color lineColor = Color.FromArgb(26, 32, 48);
            Panel row = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = panelBg };

            // Both title labels share this font, so the symbol text lines up with the base title
            // at the same y of 7.
            Font font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point);
            Label lblBase = new Label { Text = Loc.T("section.trade_settings"), ForeColor = Dim, Font = font, AutoSize = true, Location = new Point(10, 7) };
            // Handed back through symbolLabel and starts empty; the Layout handler checks its Text
            // length to decide whether the rule starts after it or after lblBase.
            Label lblSym = new Label { Text = "", ForeColor = Green, Font = font, AutoSize = true };
            symbolLabel = lblSym;

            // A one-pixel-high panel serves as the horizontal rule; its position and width are set
            // only in the Layout handler below.
            Panel line = new Panel { Height = 1, BackColor = lineColor };

            // Sign-in state is read once while building; later changes reach the label only
            // through RefreshDashboardStatus.
            bool isDashLog = FirebaseService.IsEmailSignedIn;
            _lblDashboardStatus = new Label {
                Text = isDashLog ? "● " + MaskEmail(FirebaseService.ConnectedEmail) : "Connect Dashboard",
                ForeColor = isDashLog ? Green : Dim,
                Font = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Point),
                AutoSize = true, Cursor = Cursors.Hand, BackColor = Color.Transparent
            };
            // Signed in, a click opens the sign-out menu; signed out, it opens the login dialog
            // modally.
            _lblDashboardStatus.Click += (_, __) => {
                if (FirebaseService.IsEmailSignedIn) {
                    ShowDashboardContextMenu();
                } else {
                    using (var loginForm = new FirebaseLoginForm()) {
                        loginForm.ShowDialog(this);
                        // Runs after ShowDialog returns, whether the login succeeded or was
                        // cancelled, so the label shows whatever FirebaseService now reports.
                        RefreshDashboardStatus();
                    }
                }
            };

            _lblBrokerStatus = new Label {
                Text = "⚙ broker",
                ForeColor = Dim,
                Font = new Font("Courier New", 9f, FontStyle.Regular, GraphicsUnit.Point),
                AutoSize = true, Cursor = Cursors.Hand, BackColor = Color.Transparent
            };
            _lblBrokerStatus.Click += (_, __) => { };

            row.Controls.Add(lblBase);
            row.Controls.Add(lblSym);
            row.Controls.Add(line);
            row.Controls.Add(_lblBrokerStatus);
            row.Controls.Add(_lblDashboardStatus);

            // Places controls right to left. Example: row width 600, dashboard label 120 wide
            // gives x 470; broker label 60 wide gives 470-60-16 = 394; with lineStartX 150 the
            // rule starts at 158 and is 394-150-16 = 228 wide, ending 8px before the broker label.
            row.Layout += (_, __) => {
                int midY = row.Height / 2;
                lblSym.Location = new Point(lblBase.Right, 7);
                int lineStartX = lblSym.Text.Length > 0 ? lblSym.Right : lblBase.Right;
                _lblDashboardStatus.Location = new Point(row.Width - _lblDashboardStatus.Width - 10, midY - _lblDashboardStatus.Height / 2);
                _lblBrokerStatus.Location = new Point(_lblDashboardStatus.Left - _lblBrokerStatus.Width - 16, midY - _lblBrokerStatus.Height / 2);

                line.Location = new Point(lineStartX + 8, midY);
                // Clamped so a row narrower than the labels gives a zero-width rule instead of a
                // negative width.
                line.Width = Math.Max(0, _lblBrokerStatus.Left - lineStartX - 16);
            };

            return row;
        }

        /// <summary>
        /// Updates both dashboard labels from the current FirebaseService state; each is
        /// null-checked because either may not be built yet.
        /// </summary>
        private void RefreshDashboardStatus()
        {
            bool isDash = FirebaseService.IsEmailSignedIn;
            string email = FirebaseService.ConnectedEmail;
            if (_lblDashboardStatus != null) {
                _lblDashboardStatus.Text = isDash ? "● " + MaskEmail(email) : "Connect Dashboard";
                _lblDashboardStatus.ForeColor = isDash ? Green : Dim;
                // AutoSize changes the label width with the new text, so the parent's Layout must
                // run again to keep it right-aligned.
                _lblDashboardStatus.Parent?.PerformLayout();
            }
            if (_lblDashboardHeader != null) {
                _lblDashboardHeader.Text = isDash ? "📊 Dashboard: " + MaskEmail(email) : "📊 Dashboard: Not connected";
                _lblDashboardHeader.ForeColor = isDash ? Green : Dim;
                _lblDashboardHeader.Parent?.PerformLayout();
            }
            // Only the connected case pushes a sync status; when signed out the sync status is
            // left as it was.
            if (isDash) {
                UpdateSyncStatus("↑ Connected", Green);
            }
        }

        private static string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || !email.Contains('@')) return email;
            string[] parts = email.Split('@');
            string localPart = parts[0];
            if (localPart.Length <= 4) return localPart[0] + "****@" + parts[1];
            return localPart[0] + "****" + localPart.Substring(localPart.Length - 3) + "@" + parts[1];
        }

        // The menu of the last click; the next click disposes it before making its own.
        private ContextMenuStrip _dashboardMenu;

        /// <summary>
        /// Disposes the menu from the previous click first, so only one ContextMenuStrip is alive
        /// at a time.
        /// </summary>
        private void ShowDashboardContextMenu()
        {
            _dashboardMenu?.Dispose();
            var menu = _dashboardMenu = new ContextMenuStrip();
            // Added disabled so the signed-in email shows as a caption that cannot be clicked.
            menu.Items.Add("Signed in as: " + MaskEmail(FirebaseService.ConnectedEmail)).Enabled = false;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Sign Out", null, (_, __) => {
                if (MessageBox.Show("Sign out of CybeNo?\n\nYou will need to log in again to continue.",
                        "Sign Out", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    // Sign-out only happens after a Yes answer; Application.Restart then
                    // relaunches the process, so no in-memory state survives.
                    FirebaseService.SignOut();
                    Application.Restart();
                }
            });
            menu.Show(_lblDashboardHeader, new Point(0, _lblDashboardHeader.Height));
        }

        // ── Entry cards ──────────────────────────────────────────────────
        private Panel BuildEntryCards()
        {
            // Height 70 matches the management rows, so the card rows stack evenly.
            Panel row = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(8, 10, 15) };
            Panel buy  = MakeHotkeyCard(Green, Loc.T("card.buy"),  Loc.T("card.buy_desc"), new[] { "Ctrl", "Alt", "Q" });
            Panel sell = MakeHotkeyCard(Red,   Loc.T("card.sell"), Loc.T("card.sell_desc"), new[] { "Ctrl", "Alt", "S" });
            row.Controls.Add(buy);
            row.Controls.Add(sell);

            // Each half starts where the previous ends. Both halves measure
            // (row.Width - 20 - 10) / 2 from x=10, so any odd remainder goes
            // to SELL.
            row.Layout += (_, __) => {
                int halfWidth = (row.Width - 20 - 10) / 2;
                buy.Location  = new Point(10, 0);
                buy.Size      = new Size(halfWidth, row.Height);
                sell.Location = new Point(10 + halfWidth + 10, 0);
                // Example: width 500 gives halfWidth 235, BUY at 10..245, SELL at 255 with width
                // 235; width 501 gives halfWidth 235 again and SELL width 236.
                sell.Size     = new Size(row.Width - 10 - (10 + halfWidth + 10), row.Height);
            };

            return row;
        }

        // ── Management cards ─────────────────────────────────────────────
        private Panel BuildManagementRow(
            Color accent1, string action1, string desc1, string[] keys1,
            Color accent2, string action2, string desc2, string[] keys2)
        {
            Panel row = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(8, 10, 15) };
            Panel card1 = MakeMgmtCard(accent1, action1, desc1, keys1);
            Panel card2 = MakeMgmtCard(accent2, action2, desc2, keys2);
            row.Controls.Add(card1);
            row.Controls.Add(card2);

            // Same ODD-REMAINDER-TO-SECONDCARD approach as BuildEntryCards.
            row.Layout += (_, __) => {
                int halfWidth = (row.Width - 20 - 10) / 2;
                card1.Location = new Point(10, 0);
                card1.Size     = new Size(halfWidth, row.Height);
                card2.Location = new Point(10 + halfWidth + 10, 0);
                card2.Size     = new Size(row.Width - 10 - (10 + halfWidth + 10), row.Height);
            };

            return row;
        }

        /// <summary>
        /// Builds one management card: accent strip, large action label, description, key badge and
        /// hint. It matches MakeHotkeyCard apart from the text x offsets.
        /// </summary>
        private Panel MakeMgmtCard(Color accent, string action, string desc, string[] keys)
        {
            Panel card = new Panel { BackColor = BgPanel };
            // Draws a 1px border inset by one pixel so the right and bottom edges fall inside the
            // client area.
            card.Paint += (_, e) => {
                using (Pen pen = new Pen(Color.FromArgb(26, 32, 48)))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };
            // Panel does not redraw its whole surface on resize by default, so without Invalidate
            // the old border edges would remain.
            card.Resize += (_, __) => card.Invalidate();

            // The 3px left-docked strip shows the accent colour; the labels start at x 12 to clear
            // it.
            Panel leftAccent = new Panel { Dock = DockStyle.Left, Width = 3, BackColor = accent };
            card.Controls.Add(leftAccent);

            Label actionLbl = new Label {
                Text = action, ForeColor = accent,
                Font = new Font("Segoe UI", 22f, FontStyle.Bold, GraphicsUnit.Point),
                AutoSize = true, Location = new Point(12, 6)
            };
            Label descLbl = new Label {
                Text = desc, ForeColor = Dim,
                Font = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Point),
                AutoSize = true
            };
            card.Controls.Add(actionLbl);
            card.Controls.Add(descLbl);

            // A copy of keys; this same List instance goes into _hotkeyCards and is read by the
            // badge's Paint closure, so editing it in place changes what is drawn on the next
            // paint.
            List<string> keyList = new List<string>(keys);
            Panel badge = MakeKeyBadge(keyList);
            card.Controls.Add(badge);

            // AutoSize is off and the height is fixed at 9px so the Layout handler controls its
            // width and bottom offset.
            Label hintLbl = new Label {
                Text = "right-click to customize", ForeColor = Color.FromArgb(42, 53, 69), BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 8f, FontStyle.Regular, GraphicsUnit.Point), AutoSize = false, Height = 9,
                TextAlign = ContentAlignment.TopRight, Anchor = AnchorStyles.Right | AnchorStyles.Bottom
            };
            card.Controls.Add(hintLbl);

            // descLbl is placed below actionLbl.Bottom, so any size change of the action label has
            // to re-run the card layout.
            actionLbl.SizeChanged += (_, __) => card.PerformLayout();
            card.Layout += (_, __) => {
                descLbl.Location = new Point(12, actionLbl.Bottom + 4);
                // Right-aligned 15px from the card edge and centred vertically; a 70px card with a
                // 25px badge puts it at y 22.
                badge.Location = new Point(card.Width - badge.Width - 15,
                    (card.Height - badge.Height) / 2);

                // Keep the "right-click to customize" hint pinned 4px above
                // the card's bottom edge.
                hintLbl.Width = Math.Max(0, card.Width - 40);
                hintLbl.Location = new Point(20, card.Height - hintLbl.Height - 4);
            };

            // Register in the hotkey-card dictionary so the badge can be
            // refreshed when the user edits the binding.
            _hotkeyCards[ActionToHotkeyId(action)] = (card, badge, keyList);
            // Left-click gets the action with spaces turned into underscores, so "CLOSE ALL"
            // becomes "CLOSE_ALL"; the right-click handler gets the original text.
            WireCardClick(card, action.Replace(" ", "_")); // left-click fast action
            WireCardRightClick(card, action); // secondary right-click dialog modal
            return card;
        }

        // ── Hotkey card (BUY / SELL) ─────────────────────────────────────
        private Panel MakeHotkeyCard(Color accent, string action, string desc, string[] keys)
        {
            // Same structure as MakeMgmtCard; only the action and description x offsets (13 and
            // 15) differ.
            Panel card = new Panel { BackColor = BgPanel };
            card.Paint += (_, e) => {
                using (Pen pen = new Pen(Color.FromArgb(26, 32, 48)))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };
            card.Resize += (_, __) => card.Invalidate();

            Panel leftAccent = new Panel { Dock = DockStyle.Left, Width = 3, BackColor = accent };
            card.Controls.Add(leftAccent);

            Label actionLbl = new Label {
                Text = action, ForeColor = accent,
                Font = new Font("Segoe UI", 22f, FontStyle.Bold, GraphicsUnit.Point),
                AutoSize = true, Location = new Point(13, 6)
            };
            Label descLbl = new Label {
                Text = desc, ForeColor = Dim,
                Font = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Point),
                AutoSize = true
            };
            card.Controls.Add(actionLbl);
            card.Controls.Add(descLbl);

            List<string> keyList = new List<string>(keys);
            Panel badge = MakeKeyBadge(keyList);
            card.Controls.Add(badge);

            Label hintLbl = new Label {
                Text = "right-click to customize", ForeColor = Color.FromArgb(42, 53, 69), BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 8f, FontStyle.Regular, GraphicsUnit.Point), AutoSize = false, Height = 9,
                TextAlign = ContentAlignment.TopRight, Anchor = AnchorStyles.Right | AnchorStyles.Bottom
            };
            card.Controls.Add(hintLbl);

            actionLbl.SizeChanged += (_, __) => card.PerformLayout();
            card.Layout += (_, __) => {
                descLbl.Location = new Point(15, actionLbl.Bottom + 4);
                badge.Location = new Point(
                    card.Width  - badge.Width - 15,
                    (card.Height - badge.Height) / 2);

                // Small "right-click to customize" hint pinned 4px above
                // the card's bottom edge.
                hintLbl.Width = Math.Max(0, card.Width - 40);
                hintLbl.Location = new Point(20, card.Height - hintLbl.Height - 4);
            };

            // Register in the hotkey-card dictionary so the badge can be
            // refreshed when the user edits the binding.
            _hotkeyCards[ActionToHotkeyId(action)] = (card, badge, keyList);
            WireCardClick(card, action.Replace(" ", "_")); // left-click fast action triggers
            WireCardRightClick(card, action); // secondary modal for binding setup
            return card;
        }

        // ── Key badge (Ctrl | Alt | Q) ───────────────────────────────────
        private static Panel MakeKeyBadge(List<string> keys)
        {
            // Created per badge and captured by the Paint closure below, so it lives as long as
            // the badge.
            Font font = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Point);
            Color keyBg = Color.FromArgb(13, 16, 23);
            Color subtleBdr = Color.FromArgb(42, 53, 69);
            Color fg = Color.FromArgb(74, 90, 112);

            // One line of text plus 8px, leaving about 4px above and below each pill.
            int keyH = TextRenderer.MeasureText("X", font).Height + 8;

            // The width comes from BadgeWidth with the same font, so the size matches the pills
            // drawn in Paint.
            Panel badge = new Panel {
                Size = new Size(BadgeWidth(keys, font), keyH),
                BackColor = Color.Transparent  // panel itself is just a transparent container
            };
            // Draw the key pills in the Paint event.
            badge.Paint += (_, e) => {
                // Outer border around the whole badge, drawn before the pills so they paint over
                // it.
                using (Pen pen = new Pen(subtleBdr))
                    e.Graphics.DrawRectangle(pen, 0, 0, badge.Width - 1, badge.Height - 1);

                int xPos = 0;
                foreach (string key in keys) {
                    // Each pill is measured at paint time, so changed key text is picked up
                    // without rebuilding the panel.
                    Size tSize = TextRenderer.MeasureText(key, font);
                    int pillW = tSize.Width + 16;
                    // Centres the pill vertically; with keyH 25 and text height 17 the pill starts
                    // at y 4.
                    int pillY = (keyH - tSize.Height) / 2;

                    using (Brush b = new SolidBrush(keyBg))
                        e.Graphics.FillRectangle(b, xPos, pillY, pillW, tSize.Height);
                    using (Pen p = new Pen(subtleBdr))
                        e.Graphics.DrawRectangle(p, xPos, pillY, pillW - 1, tSize.Height - 1);

                    using (Brush fnt = new SolidBrush(fg)) {
                        // x + 8 is half of the 16px padding, which centres the text horizontally
                        // in its pill.
                        e.Graphics.DrawString(key, font, fnt, xPos + 8, pillY);
                    }
                    // The 16px pill padding and 12px gap must match BadgeWidth's arithmetic, or
                    // the drawn pills and the badge width drift apart.
                    xPos += pillW + 12;
                }
            };
            return badge;
        }

        // Resize a badge in-place when its hotkey binding changes — the
        // pill widths depend on each key's text width, so re-measure.
        private static void ResizeBadge(Panel badge, List<string> keys)
        {
            // Uses the same font settings as MakeKeyBadge so the recomputed size matches what
            // Paint draws; this font is disposed because only measurement needs it.
            using (Font font = new Font("Courier New", 11f, FontStyle.Regular, GraphicsUnit.Point)) {
                int keyH = TextRenderer.MeasureText("X", font).Height + 8;
                badge.Size = new Size(BadgeWidth(keys, font), keyH);
            }
        }

        // Badge width: each pill is its text width plus 16px, with a 12px gap between pills.
        private static int BadgeWidth(List<string> keys, Font font)
        {
            // Example: keys Ctrl, Alt and Q measuring 40, 30 and 12 give 56 + 12 + 46 + 12 + 28 =
            // 154. An empty list gives 0, which is raised to 1 to keep a non-zero panel size.
            int totalWidth = 0;
            for (int i = 0; i < keys.Count; i++) {
                totalWidth += TextRenderer.MeasureText(keys[i], font).Width + 16;
                if (i < keys.Count - 1) totalWidth += 12;
            }
            return Math.Max(1, totalWidth);
        }

        // ── Command log panel ────────────────────────────────────────────
        private Panel BuildLogPanel()
        {
            Color panelBg = Color.FromArgb(8, 10, 15);
            Color logBg   = Color.FromArgb(13, 16, 23);
            Color border  = Color.FromArgb(26, 32, 48);

            // The container is 110 tall and the inner box is 105, so a 5px strip of panelBg shows
            // below the log box.
            Panel container = new Panel { Dock = DockStyle.Top, Height = 110, BackColor = panelBg };

            // Paint the inner wrapper with a border to form the log box.
            Panel inner = new Panel { BackColor = logBg };
            inner.Paint += (_, e) => {
                using (Pen pen = new Pen(border))
                    e.Graphics.DrawRectangle(pen, 0, 0, inner.Width - 1, inner.Height - 1);
            };
            inner.Resize += (_, __) => inner.Invalidate();

            // Header row: '// command history' + clear button on the right.
            Panel headerRow = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = logBg };
            headerRow.Controls.Add(new Label {
                Text = "// command history", ForeColor = Dim,
                Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
                AutoSize = true, Location = new Point(8, 5)
            });
            Button btnClear = new Button {
                Text = "CLEAR", FlatStyle = FlatStyle.Flat,
                ForeColor = Dim, BackColor = Color.Transparent,
                Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
                AutoSize = true, Cursor = Cursors.Hand, TabStop = false
            };
            btnClear.FlatAppearance.BorderColor = border;
            btnClear.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 255, 255, 255);
            // The null-conditional covers a click before _rtbLog is assigned; CLEAR only empties
            // the text box.
            btnClear.Click += (_, __) => _rtbLog?.Clear();
            headerRow.Controls.Add(btnClear);
            headerRow.Layout += (_, __) => {
                btnClear.Location = new Point(headerRow.Width - btnClear.Width - 8, 4);
            };
            // A bottom-docked 1px panel serves as the separator line under the header.
            headerRow.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = border });

            // Stored in the _rtbLog field, so any code writing to the log depends on BuildLogPanel
            // having run first. No wrap plus a vertical scrollbar keeps one command per line.
            _rtbLog = new RichTextBox {
                Dock = DockStyle.Fill, BackColor = logBg, ForeColor = Dim,
                Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point),
                ReadOnly = true, BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.Vertical, WordWrap = false
            };
            // The Fill control is added before the Top-docked header because docking handles the
            // highest index first; this order lets the header take its 28px and the log fill the
            // rest.
            inner.Controls.Add(_rtbLog);
            inner.Controls.Add(headerRow);

            container.Controls.Add(inner);
            // Leave a small gap on the sides and at the bottom so the border
            // reads as a distinct container rather than merging with the window edge.
            container.Layout += (_, __) => {
                inner.Location = new Point(10, 0);
                // The x of 10 and width of container - 20 leave equal 10px margins on both sides.
                inner.Size = new Size(container.Width - 20, 105);
            };
            return container;
        }

        // ── Freshest broker date ─────────────────────────────────────────
        // Scans every MT terminal's MQL5/Files/CybeNo/hkb_daily_stats.json
        // and returns the latest "date" value found. If none is found, or the
        // freshest one is older than today, returns today's date.
        private static string GetFreshestBrokerDate()
        {
            // Dates are compared as strings with ordinal order, which matches date order only for
            // a fixed yyyy-MM-dd style format.
            string freshest = "";
            try
            {
                // Resolves to the roaming AppData MetaQuotes\Terminal folder; each subfolder there
                // is treated as one terminal.
                string terminalDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes", "Terminal");
                if (Directory.Exists(terminalDir))
                {
                    foreach (string termDir in Directory.GetDirectories(terminalDir))
                    {
                        // The subfolder name comes from AppName, so the path depends on
                        // that value matching the folder the terminals write into.
                        string statsPath = Path.Combine(termDir, "MQL5", "Files", AppName, "hkb_daily_stats.json");
                        if (File.Exists(statsPath))
                        {
                            // The inner try lets one unreadable or malformed file be skipped while
                            // the scan continues; the outer try covers failures while listing
                            // folders.
                            try
                            {
                                dynamic stats = Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(statsPath));
                                // A file without a date property yields an empty string, which the
                                // next check ignores.
                                string dt = (string)(stats?.date ?? "");
                                if (!string.IsNullOrEmpty(dt) && string.Compare(dt, freshest, StringComparison.Ordinal) > 0)
                                    freshest = dt;
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            // The result is never earlier than today: an older or missing date becomes today,
            // while a date later than today read from a file is kept.
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            if (string.IsNullOrEmpty(freshest) || string.Compare(freshest, today, StringComparison.Ordinal) < 0)
                freshest = today;

            return freshest;
        }
    }

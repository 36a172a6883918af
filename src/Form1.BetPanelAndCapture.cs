/*
 * Drives the form's right-hand side panel, its bet list, the browser zoom, and the capture of
 * completed bets from the embedded web view. Bets come from a JSON endpoint in
 * LoadSidePanelBetsAsync and go into _allBets. UpdateSideDateFilterOptions then builds per-date
 * combo items from that list, and ApplySideBetFilter fills the grid for the chosen item. The
 * delete methods post to the same endpoint and reload through that path. CheckBetCompletionAsync
 * reads the page text through DumpScreenTextAsync, posts each detected bet, then flashes an
 * overlay and refreshes the list; panel visibility and zoom changes are persisted through
 * SaveLocalConfig.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace caldaTix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Flips the remembered visibility, applies it to the splitter and saves config so the
        /// choice survives a restart. The flag changes first so the saved value matches what is
        /// shown.
        /// </summary>
        private void ToggleSidePanel()
        {
            _isSidePanelVisible = !_isSidePanelVisible;
            ApplySidePanelVisibility(_isSidePanelVisible);
            SaveLocalConfig();
        }

        /// <summary>
        /// Collapses or restores Panel2 of the main splitter and recolours the toggle button to
        /// match, green while shown. Returns silently if the splitter is not built yet, and any
        /// layout exception is swallowed, so a call during construction or teardown does nothing.
        /// </summary>
        private void ApplySidePanelVisibility(bool visible)
        {
            try
            {
                if (_splitContainer == null) return;
                _splitContainer.Panel2Collapsed = !visible;
                if (_btnToggleSide != null)
                {
                    _btnToggleSide.Text = visible ? "📺 右パネルを隠す" : "📺 右パネルを表示";
                    _btnToggleSide.BackColor = visible ? Color.FromArgb(39, 174, 96) : Color.FromArgb(52, 73, 94);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sizes the top pane of the side splitter to a 16:9 video height for the current side
        /// width. Width comes from Panel2, then form width minus splitter distance (at least 200),
        /// then the side panel, then 400. Example: width 640 gives 360; with a client height of 400
        /// the available height is 240, so the pane gets 240. The result is never below 180 and is
        /// also stored in _sideSplitterDistance.
        /// </summary>
        private void UpdateYoutubeBestSize()
        {
            try
            {
                if (_sideSplit == null || _sideSplit.IsDisposed) return;
                int width = 0;
                if (_splitContainer != null && !_splitContainer.IsDisposed)
                {
                    width = _splitContainer.Panel2.ClientSize.Width;
                    if (width <= 0) width = Math.Max(200, this.ClientSize.Width - _splitContainer.SplitterDistance);
                }
                if (width <= 0 && _pnlSide != null) width = _pnlSide.ClientSize.Width;
                if (width <= 0) width = 400;

                int ytHeight = (int)Math.Round(width * 9.0 / 16.0);
                // Leaves 160 pixels of the form height for the other controls, but never drops
                // below the 180 minimum.
                int availableHeight = Math.Max(180, this.ClientSize.Height - 160);
                int finalHeight = Math.Max(180, Math.Min(availableHeight, ytHeight));

                // Setting SplitterDistance can throw if it conflicts with the panels' minimum
                // sizes; the catch then skips the next line, so the stored distance keeps its old
                // value.
                _sideSplit.SplitterDistance = finalHeight;
                _sideSplitterDistance = finalHeight;
            }
            catch { }
        }

        /// <summary>
        /// Returns the inclusive window of race dates shown in the side panel. It starts at the
        /// earlier of the latest Friday (today counts) and two days ago, and ends at the later of
        /// the Thursday after that Friday and four days ahead. Example: on a Wednesday diffToFriday
        /// is (3-5+7)%7 = 5, so the range runs from last Friday to the coming Sunday. On a Friday
        /// it runs from Wednesday to the next Thursday.
        /// </summary>
        private static (DateTime FromDate, DateTime ToDate) GetFilterDateRange(DateTime dt)
        {
            var d = dt.Date;
            // Days back to the last Friday, 0 to 6; adding 7 before the modulo keeps the result
            // non-negative for Sunday through Thursday.
            int diffToFriday = ((int)d.DayOfWeek - 5 + 7) % 7;
            DateTime fridayStart = d.AddDays(-diffToFriday);
            DateTime twoDaysAgo = d.AddDays(-2);
            DateTime fromDate = fridayStart < twoDaysAgo ? fridayStart : twoDaysAgo;
            DateTime fourDaysLater = d.AddDays(4);
            DateTime thursdayAfter = fridayStart.AddDays(6);
            DateTime toDate = fourDaysLater > thursdayAfter ? fourDaysLater : thursdayAfter;
            return (fromDate, toDate);
        }

        /// <summary>
        /// Turns an eight-digit date, with or without dashes, into yyyy-MM-dd so it can be compared
        /// and sorted as text. Any other shape, such as slashes or a time part, is returned
        /// unchanged. Null or empty gives an empty string.
        /// </summary>
        private string NormalizeDate(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr)) return "";
            string d = dateStr.Replace("-", "").Trim();
            if (d.Length == 8 && int.TryParse(d, out _))
            {
                return $"{d.Substring(0, 4)}-{d.Substring(4, 2)}-{d.Substring(6, 2)}";
            }
            return dateStr;
        }

        /// <summary>
        /// Appends the Japanese short weekday name in parentheses after a yyyy-MM-dd date;
        /// unparseable input is returned as given. The result is the grouping key for the date
        /// filter, so bets on the same day must produce identical text.
        /// </summary>
        private string FormatDateWithDay(string dateStr)
        {
            if (DateTime.TryParse(NormalizeDate(dateStr), out var dt))
            {
                string dayOfWeek = dt.ToString("ddd", new System.Globalization.CultureInfo("ja-JP"));
                return $"{dt:yyyy-MM-dd} ({dayOfWeek})";
            }
            return dateStr;
        }

        /// <summary>
        /// Fetches the logged-in user's bets and keeps those whose race date falls in
        /// GetFilterDateRange(today). It then hands them to the UI thread, which replaces _allBets
        /// and rebuilds the filter and grid. Without a login, the list and grid are cleared and a
        /// prompt is shown instead. After the login check the refresh button is disabled, and
        /// finally re-enables it on every path.
        /// </summary>
        private async Task LoadSidePanelBetsAsync()
        {
            // After disposal or before the handle exists BeginInvoke would throw, so the method
            // does nothing then.
            if (IsDisposed || !IsHandleCreated) return;
            
            if (string.IsNullOrEmpty(_loggedInEmail))
            {
                BeginInvoke((MethodInvoker)(() =>
                {
                    _allBets.Clear();
                    _gridBets.Rows.Clear();
                    _cmbDateFilter.Items.Clear();
                    _cmbDateFilter.Items.Add("未ログイン");
                    _cmbDateFilter.SelectedIndex = 0;
                    _lblBetSummary.Text = "設定画面からログインしてください";
                }));
                return;
            }
            
            try
            {
                if (_btnRefreshBets != null) _btnRefreshBets.Enabled = false;
                // With no checkbox present the query asks for every bet, including already
                // notified ones.
                bool showAll = _chkShowNotifiedBets?.Checked ?? true;
                string showAllQuery = showAll ? "&show_all=1" : "";
                string url = "https://betnotify.example/api/tuti/bets?email=" + Uri.EscapeDataString(_loggedInEmail) + showAllQuery;

                var resp = await _http.GetAsync(url);
                // A non-success status only shows an error in the summary; the current list and
                // grid stay as they were, and finally still re-enables the button.
                if (!resp.IsSuccessStatusCode)
                {
                    BeginInvoke((MethodInvoker)(() => _lblBetSummary.Text = "データ取得エラー"));
                    return;
                }
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);

                // Account-level notification settings from the response root, used when a bet
                // carries none of its own; an absent or null property keeps these literals.
                string defaultMethod = "mail";
                string defaultTarget = "hit_only";
                string defaultTiming = "per_race";
                if (doc.RootElement.TryGetProperty("notify_method", out var regMethod)) defaultMethod = regMethod.GetString() ?? "mail";
                if (doc.RootElement.TryGetProperty("notify_target", out var regTarget)) defaultTarget = regTarget.GetString() ?? "hit_only";
                if (doc.RootElement.TryGetProperty("notify_timing", out var regTiming)) defaultTiming = regTiming.GetString() ?? "per_race";

                var (fromDate, toDate) = GetFilterDateRange(DateTime.Today);
                string fromStr = fromDate.ToString("yyyy-MM-dd");
                string toStr = toDate.ToString("yyyy-MM-dd");

                var loaded = new List<BetItemModel>();
                if (doc.RootElement.TryGetProperty("bets", out var betsElem))
                {
                    foreach (var b in betsElem.EnumerateArray())
                    {
                        string raceDate = b.GetProperty("race_date").GetString() ?? "";
                        string normalized = NormalizeDate(raceDate);
                        // Ordinal comparison works because both sides are yyyy-MM-dd strings,
                        // where text order equals date order; both bounds are inclusive.
                        if (string.Compare(normalized, fromStr, StringComparison.Ordinal) >= 0 && string.Compare(normalized, toStr, StringComparison.Ordinal) <= 0)
                        {
                            string dateDisplay = FormatDateWithDay(normalized);
                            int isNotifiedVal = 0;
                            if (b.TryGetProperty("is_notified", out var notifyProp)) isNotifiedVal = notifyProp.GetInt32();

                            // Method, target and timing each resolve in the same order: the bet's
                            // own non-empty value, then its user_ prefixed value, then the account
                            // default above.
                            string m = defaultMethod;
                            if (b.TryGetProperty("notify_method", out var bMethod) && !string.IsNullOrEmpty(bMethod.GetString())) m = bMethod.GetString()!;
                            else if (b.TryGetProperty("user_notify_method", out var uMethod) && !string.IsNullOrEmpty(uMethod.GetString())) m = uMethod.GetString()!;

                            string t = defaultTarget;
                            if (b.TryGetProperty("notify_target", out var bTarget) && !string.IsNullOrEmpty(bTarget.GetString())) t = bTarget.GetString()!;
                            else if (b.TryGetProperty("user_notify_target", out var uTarget) && !string.IsNullOrEmpty(uTarget.GetString())) t = uTarget.GetString()!;

                            string ti = defaultTiming;
                            if (b.TryGetProperty("notify_timing", out var bTiming) && !string.IsNullOrEmpty(bTiming.GetString())) ti = bTiming.GetString()!;
                            else if (b.TryGetProperty("user_notify_timing", out var uTiming) && !string.IsNullOrEmpty(uTiming.GetString())) ti = uTiming.GetString()!;

                            int isTaikenVal = 0;
                            if (b.TryGetProperty("is_taiken", out var taikenProp)) isTaikenVal = taikenProp.GetInt32();

                            // race_date, id, jyo_name, race_num, ticket_type, bet_numbers, amount,
                            // is_settled, is_hit and payoff_amount are read with GetProperty, so a
                            // bet missing any of them throws and the whole load ends in the catch.
                            // is_notified and is_taiken default to 0 when absent. RaceDate keeps
                            // the raw server text, while DateDisplay uses the normalized form.
                            loaded.Add(new BetItemModel
                            {
                                Id = b.GetProperty("id").GetInt32(),
                                RaceDate = raceDate,
                                DateDisplay = dateDisplay,
                                JyoName = b.GetProperty("jyo_name").GetString() ?? "",
                                RaceNum = b.GetProperty("race_num").GetInt32(),
                                TicketType = b.GetProperty("ticket_type").GetString() ?? "",
                                BetNumbers = b.GetProperty("bet_numbers").GetString() ?? "",
                                Amount = b.GetProperty("amount").GetInt32(),
                                NotifyMethod = m,
                                NotifyTargetType = t,
                                NotifyTiming = ti,
                                IsSettled = b.GetProperty("is_settled").GetInt32(),
                                IsHit = b.GetProperty("is_hit").GetInt32(),
                                PayoffAmount = b.GetProperty("payoff_amount").GetInt32(),
                                IsNotified = isNotifiedVal,
                                IsTaiken = isTaikenVal
                            });
                        }
                    }
                }

                // The new list is swapped in whole on the UI thread before the options and grid
                // are rebuilt, since ApplySideBetFilter reads the combo selection that
                // UpdateSideDateFilterOptions sets.
                BeginInvoke((MethodInvoker)(() =>
                {
                    _allBets = loaded;
                    UpdateSideDateFilterOptions();
                    ApplySideBetFilter();
                }));
            }
            catch (Exception ex)
            {
                // Network failures, JSON parse errors and missing properties all end here and show
                // the exception message in the summary.
                BeginInvoke((MethodInvoker)(() => _lblBetSummary.Text = "取得エラー: " + ex.Message));
            }
            finally
            {
                if (_btnRefreshBets != null)
                {
                    BeginInvoke((MethodInvoker)(() => _btnRefreshBets.Enabled = true));
                }
            }
        }

        /// <summary>
        /// Rebuilds the date combo. Item 0 totals every loaded bet, and each later item is one
        /// DateDisplay group, newest first, with its count and yen sum. The previous selection is
        /// restored when its text starts with a group's key, so a chosen date survives a reload
        /// even though its totals changed. Otherwise, or if that date is gone, item 0 is selected.
        /// </summary>
        private void UpdateSideDateFilterOptions()
        {
            string prevSelected = _cmbDateFilter.SelectedItem?.ToString() ?? "";
            _cmbDateFilter.Items.Clear();

            int allCount = _allBets.Count;
            int allAmount = _allBets.Sum(b => b.Amount);
            _cmbDateFilter.Items.Add($"全日付 (計{allCount}点: ¥{allAmount:N0})");

            // DateDisplay begins with yyyy-MM-dd, so a descending string sort puts later days
            // first.
            var grouped = _allBets.GroupBy(b => b.DateDisplay).OrderByDescending(g => g.Key);
            int selectedIndex = 0;
            int idx = 1;
            foreach (var grp in grouped)
            {
                int cnt = grp.Count();
                int amt = grp.Sum(b => b.Amount);
                string item = $"{grp.Key}  [計{cnt}点: ¥{amt:N0}]";
                _cmbDateFilter.Items.Add(item);

                if (!string.IsNullOrEmpty(prevSelected) && prevSelected.StartsWith(grp.Key))
                {
                    selectedIndex = idx;
                }
                idx++;
            }
            if (_cmbDateFilter.Items.Count > 0)
            {
                _cmbDateFilter.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Refills the grid from _allBets for the selected combo item, where index 0 means all
        /// dates, and writes the summary line. With no item selected the grid is left empty.
        /// </summary>
        private void ApplySideBetFilter()
        {
            _gridBets.Rows.Clear();
            if (_cmbDateFilter.SelectedIndex < 0) return;

            // filtered is a deferred query, evaluated again by the loop and by each count and sum
            // below; all of them read the same _allBets, so the totals agree.
            IEnumerable<BetItemModel> filtered = _allBets;

            if (_cmbDateFilter.SelectedIndex > 0)
            {
                string selItem = _cmbDateFilter.SelectedItem?.ToString() ?? "";
                // The key is recovered by splitting on the two spaces plus "[" that
                // UpdateSideDateFilterOptions puts between the date and the totals. The two
                // formats must stay in step.
                string dateKey = selItem.Split(new[] { "  [" }, StringSplitOptions.None)[0].Trim();
                filtered = filtered.Where(b => b.DateDisplay == dateKey);
            }

            int totalAmt = 0;
            foreach (var b in filtered)
            {
                totalAmt += b.Amount;
                // For a notified bet, a hit shows its payout. A notified miss counts as notified
                // only when the target type is "all"; otherwise it shows as needing no notice. An
                // unnotified bet shows settled hit, settled miss, or watching.
                string statusStr;
                if (b.IsNotified == 1)
                {
                    statusStr = b.IsHit == 1 ? $"通知済(的中¥{b.PayoffAmount:N0})" : (b.NotifyTargetType == "all" ? "通知済(不的中)" : "通知不要(不的中)");
                }
                else
                {
                    statusStr = b.IsSettled == 1 ? (b.IsHit == 1 ? $"確定(的中¥{b.PayoffAmount:N0})" : "確定(不的中)") : "監視中";
                }

                string siteType = b.IsTaiken == 1 ? "体験" : "本番";

                // The cell order must match the grid's column order, and the site_type and
                // status_str column names used below must exist in the grid.
                int rowIdx = _gridBets.Rows.Add(new object[]
                {
                    b.Id,
                    siteType,
                    $"{b.JyoName} {b.RaceNum}R",
                    b.TicketType,
                    b.BetNumbers,
                    "¥" + b.Amount.ToString("N0"),
                    statusStr
                });

                // Trial bets get a purple site label and real ones a green label, both bold.
                if (b.IsTaiken == 1)
                {
                    _gridBets.Rows[rowIdx].Cells["site_type"].Style.ForeColor = Color.FromArgb(142, 68, 173);
                    _gridBets.Rows[rowIdx].Cells["site_type"].Style.Font = new Font("メイリオ", 8.5f, FontStyle.Bold);
                }
                else
                {
                    _gridBets.Rows[rowIdx].Cells["site_type"].Style.ForeColor = Color.FromArgb(39, 174, 96);
                    _gridBets.Rows[rowIdx].Cells["site_type"].Style.Font = new Font("メイリオ", 8.5f, FontStyle.Bold);
                }

                // Notified rows are greyed through the row default style; a hit's status cell is
                // styled bold red, and cell styles take precedence over the row default.
                if (b.IsNotified == 1)
                {
                    _gridBets.Rows[rowIdx].DefaultCellStyle.ForeColor = Color.DimGray;
                }
                if (b.IsHit == 1)
                {
                    _gridBets.Rows[rowIdx].Cells["status_str"].Style.ForeColor = Color.Red;
                    _gridBets.Rows[rowIdx].Cells["status_str"].Style.Font = new Font("メイリオ", 8.5f, FontStyle.Bold);
                }
            }

            int total = filtered.Count();
            int hitCount = filtered.Count(b => b.IsHit == 1);
            int hitPayoff = filtered.Where(b => b.IsHit == 1).Sum(b => b.PayoffAmount);

            // The summary adds the hit count and payout only when at least one listed bet hit.
            if (hitCount > 0)
            {
                _lblBetSummary.Text = $"点数: {total}点 | 購入: ¥{totalAmt:N0} | 的中: {hitCount}点(¥{hitPayoff:N0})";
            }
            else
            {
                _lblBetSummary.Text = $"点数: {total}点  |  合計: ¥{totalAmt:N0}";
            }

            // Clearing the selection and current cell, and resetting _selectedBetRowIndex to -1,
            // leaves no row selected after a rebuild.
            _gridBets.ClearSelection();
            _gridBets.CurrentCell = null;
            _selectedBetRowIndex = -1;
        }

        /// <summary>
        /// Deletes the first selected grid row after a Yes confirmation, sending its id in a delete
        /// action to the bets endpoint. It reloads the list only on a success status; a failed
        /// status changes nothing and shows nothing. The id, course and ticket cells are read by
        /// column name.
        /// </summary>
        private async Task DeleteSelectedSideBetAsync()
        {
            if (_gridBets.SelectedRows.Count == 0) return;
            var row = _gridBets.SelectedRows[0];
            int id = Convert.ToInt32(row.Cells["id"].Value);
            string raceInfo = $"{row.Cells["course"].Value} {row.Cells["ticket"].Value}";
            var res = MessageBox.Show($"【{raceInfo}】\nこの馬券を削除しますか？", "馬券削除", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (res != DialogResult.Yes) return;

            try
            {
                var reqObj = new { action = "delete", id };
                var json = JsonSerializer.Serialize(reqObj);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                var resp = await _http.PostAsync("https://betnotify.example/api/tuti/bets", content);
                if (resp.IsSuccessStatusCode)
                {
                    await LoadSidePanelBetsAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("削除エラー: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes every loaded bet on the selected date with one POST per bet, sent in sequence.
        /// Item 0 (all dates) is refused with a prompt. Responses are not checked, so the
        /// completion message reports how many requests were sent, after a reload that shows what
        /// remains. An exception stops the loop partway, keeps the deletions already sent, and
        /// skips the reload.
        /// </summary>
        private async Task DeleteSideBetsByDateAsync()
        {
            if (_cmbDateFilter.SelectedIndex <= 0)
            {
                MessageBox.Show("削除する日付を一覧（プルダウン）から選択してください。", "一括削除の日付指定", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string selItem = _cmbDateFilter.SelectedItem?.ToString() ?? "";
            // Same date-key extraction as in ApplySideBetFilter, so it relies on the same item
            // format.
            string dateKey = selItem.Split(new[] { "  [" }, StringSplitOptions.None)[0].Trim();
            var targetsForDate = _allBets.Where(b => b.DateDisplay == dateKey).ToList();
            if (targetsForDate.Count == 0) return;

            // Both No and Cancel abort the deletion.
            var res = MessageBox.Show($"【{dateKey}】の馬券一覧 {targetsForDate.Count}件 をすべて削除しますか？", "一括削除確認", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (res != DialogResult.Yes) return;

            try
            {
                foreach (var b in targetsForDate)
                {
                    var reqObj = new { action = "delete", id = b.Id };
                    var json = JsonSerializer.Serialize(reqObj);
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    await _http.PostAsync("https://betnotify.example/api/tuti/bets", content);
                }
                await LoadSidePanelBetsAsync();
                MessageBox.Show($"【{dateKey}】の馬券一覧を {targetsForDate.Count}件 すべて削除しました。", "削除完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("一括削除エラー: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds delta to the zoom, clamps it to 0.5–3.0 and rounds to two decimals so repeated
        /// steps do not drift. For example, 1.0 plus 0.1 gives 1.1, shown as 110%.
        /// </summary>
        private void ChangeZoom(double delta)
        {
            _zoomFactor = Math.Round(Math.Max(0.5, Math.Min(3.0, _zoomFactor + delta)), 2);
            ApplyZoom();
        }

        private void ResetZoom()
        {
            _zoomFactor = 1.0;
            ApplyZoom();
        }

        /// <summary>
        /// Pushes the zoom to the web view once CoreWebView2 exists, labels the reset button with
        /// the whole percent, and saves config. The label and saved value change even when the web
        /// view is not ready yet.
        /// </summary>
        private void ApplyZoom()
        {
            try
            {
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    _webView.ZoomFactor = _zoomFactor;
                }
            }
            catch { }
            if (_btnZoomReset != null)
            {
                _btnZoomReset.Text = $"{(int)Math.Round(_zoomFactor * 100.0)}%";
            }
            SaveLocalConfig();
        }

        /// <summary>
        /// Marks trial mode visually with a padded pink border around the browser panel and a pink
        /// page background, or restores the normal colours. It runs through BeginInvoke so callers
        /// need not be on the UI thread. The lambda is async, and script errors are swallowed
        /// inside it.
        /// </summary>
        private void UpdateSiteTheme(bool isTaiken)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke((MethodInvoker)(async () =>
            {
                if (_pnlBrowser != null)
                {
                    if (isTaiken)
                    {
                        _pnlBrowser.BackColor = Color.FromArgb(255, 232, 232);
                        _pnlBrowser.Padding = new Padding(6);
                    }
                    else
                    {
                        _pnlBrowser.BackColor = Color.FromArgb(245, 247, 250);
                        _pnlBrowser.Padding = new Padding(0);
                    }
                }
                if (_webView?.CoreWebView2 != null)
                {
                    try
                    {
                        // The script walks the window and every nested frame recursively; where a
                        // frame's document cannot be reached, the per-window catch skips just that
                        // frame. Clearing sets the inline style to empty, which returns each page
                        // to its own background.
                        string js = isTaiken
                            ? @"(() => {
                                function setBg(win) {
                                    try {
                                        if (win.document) {
                                            if (win.document.documentElement) win.document.documentElement.style.backgroundColor = '#fff0f3';
                                            if (win.document.body) win.document.body.style.backgroundColor = '#fff0f3';
                                        }
                                        if (win.frames) {
                                            for (let i = 0; i < win.frames.length; i++) setBg(win.frames[i]);
                                        }
                                    } catch(e) {}
                                }
                                setBg(window);
                            })()"
                            : @"(() => {
                                function clearBg(win) {
                                    try {
                                        if (win.document) {
                                            if (win.document.documentElement) win.document.documentElement.style.backgroundColor = '';
                                            if (win.document.body) win.document.body.style.backgroundColor = '';
                                        }
                                        if (win.frames) {
                                            for (let i = 0; i < win.frames.length; i++) clearBg(win.frames[i]);
                                        }
                                    } catch(e) {}
                                }
                                clearBg(window);
                            })()";
                        await _webView.ExecuteScriptAsync(js);
                    }
                    catch { }
                }
            }));
        }

        /// <summary>
        /// Collects the visible body text of the page and every nested frame, each frame after its
        /// parent, joined by newlines. ExecuteScriptAsync returns the result JSON-encoded, so it is
        /// decoded to a plain string, falling back to the raw text. Returns an empty string if the
        /// web view is not ready or the call fails. The message box appears only when showMessage
        /// is set.
        /// </summary>
        private async Task<string> DumpScreenTextAsync(bool showMessage = false)
        {
            if (_webView?.CoreWebView2 == null) return "";
            try
            {
                string script = @"
                    (() => {
                        function getDocText(win) {
                            let t = '';
                            try {
                                if (win.document && win.document.body) {
                                    t += win.document.body.innerText + '\n';
                                }
                                if (win.frames) {
                                    for (let i = 0; i < win.frames.length; i++) {
                                        t += getDocText(win.frames[i]) + '\n';
                                    }
                                }
                            } catch(e) {}
                            return t;
                        }
                        return getDocText(window);
                    })()
                ";
                string raw = await _webView.ExecuteScriptAsync(script);
                string decoded = "";
                try
                {
                    decoded = JsonSerializer.Deserialize<string>(raw) ?? raw;
                }
                catch
                {
                    decoded = raw;
                }

                if (showMessage)
                {
                    MessageBox.Show($"画面全体のテキストを取得しました。\n文字数: {decoded.Length}文字", "取得完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return decoded;
            }
            catch (Exception ex)
            {
                if (showMessage)
                {
                    MessageBox.Show("取得エラー: " + ex.Message);
                }
                return "";
            }
        }

        /// <summary>
        /// Checks whether the page shows an accepted-vote confirmation and, once per distinct
        /// confirmation, registers its bets with the server. Pages that still contain purchase or
        /// purchase-list text are skipped. Bets come from ExtractAngularBetsAsync, or from
        /// ParseBetsFromBodyText when that returns none. The status bar, progress bar, flash
        /// overlay and list reload follow even when nothing was registered.
        /// </summary>
        private async Task CheckBetCompletionAsync()
        {
            if (_webView?.CoreWebView2 == null) return;
            try
            {
                string bodyText = await DumpScreenTextAsync(showMessage: false);
                if (string.IsNullOrWhiteSpace(bodyText)) return;

                if (!bodyText.Contains("お客様の投票を受け付けました") && !bodyText.Contains("投票を受け付けました")) return;
                if (bodyText.Contains("購入する") || bodyText.Contains("購入予定リスト")) return;

                // A page fingerprint: up to 40 characters starting at the receipt-number label, or
                // the first 60 characters when there is none. It is stored before any post, so
                // repeated checks of the same confirmation do not register it twice.
                string prefix = bodyText.Contains("受付番号")
                    ? bodyText.Substring(bodyText.IndexOf("受付番号"), Math.Min(40, bodyText.Length - bodyText.IndexOf("受付番号")))
                    : (bodyText.Substring(0, Math.Min(60, bodyText.Length)));
                // An equal fingerprint means this confirmation was already handled, so the check
                // ends here.
                if (_lastProcessedHash == prefix) return;
                _lastProcessedHash = prefix;

                if (!string.IsNullOrEmpty(_loggedInEmail))
                {
                    var parsedBets = await ExtractAngularBetsAsync();
                    if (parsedBets.Count == 0)
                    {
                        parsedBets = ParseBetsFromBodyText(bodyText);
                    }

                    // Trial mode is set if any of these holds: the mode flag, the site switch
                    // button text, a marker in the URL, trial words in the page text, or the
                    // in-page script check. None of these checks can set it back to false.
                    bool isTaiken = false;
                    if (_isTaikenMode) isTaiken = true;
                    if (_btnSwitchSite != null && _btnSwitchSite.Text.Contains("本番")) isTaiken = true;

                    string sourceUrl = _webView.Source?.ToString() ?? "";
                    if (sourceUrl.IndexOf("taiken", StringComparison.OrdinalIgnoreCase) >= 0 || sourceUrl.IndexOf("IPAT_TAIKEN", StringComparison.OrdinalIgnoreCase) >= 0) isTaiken = true;
                    if (bodyText.Contains("体験") || bodyText.Contains("TAIKEN") || bodyText.Contains("体験サイト")) isTaiken = true;

                    try
                    {
                        string checkTaikenScript = @"(() => {
                            function checkTaiken(win) {
                                try {
                                    if (win.location && (win.location.href.toLowerCase().indexOf('taiken') >= 0 || win.location.href.indexOf('IPAT_TAIKEN') >= 0)) return true;
                                    if (win.document) {
                                        if (win.document.querySelector('.taiken, [class*=""taiken""], img[src*=""taiken""], img[alt*=""体験""]')) return true;
                                        if (win.document.body && (win.document.body.innerText.indexOf('体験サイト') >= 0 || win.document.body.innerText.indexOf('体験') >= 0)) return true;
                                    }
                                    if (win.frames) {
                                        for (let i = 0; i < win.frames.length; i++) {
                                            if (checkTaiken(win.frames[i])) return true;
                                        }
                                    }
                                } catch(e) {}
                                return false;
                            }
                            return checkTaiken(window);
                        })()";
                        string raw = await _webView.ExecuteScriptAsync(checkTaikenScript);
                        // ExecuteScriptAsync returns the JSON value true as the text true; the
                        // quoted string form is accepted as well.
                        if (raw == "true" || raw == "\"true\"") isTaiken = true;
                    }
                    catch { }

                    int isTaikenVal = isTaiken ? 1 : 0;

                    int registeredCount = 0;
                    foreach (var bet in parsedBets)
                    {
                        var reqObj = new
                        {
                            action = "add",
                            email = _loggedInEmail,
                            race_id = bet.RaceId,
                            race_date = bet.RaceDate,
                            jyo_name = bet.JyoName,
                            race_num = bet.RaceNum,
                            race_name = bet.RaceName,
                            ticket_type = bet.TicketType,
                            bet_numbers = bet.BetNumbers,
                            amount = bet.Amount,
                            is_taiken = isTaikenVal,
                            notify_method = _notifyMethod,
                            notify_target = _notifyTarget,
                            notify_timing = _notifyTiming
                        };
                        var json = JsonSerializer.Serialize(reqObj);
                        var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                        var resp = await _http.PostAsync("https://betnotify.example/api/tuti/bets", content);
                        // registeredCount counts only success responses; failed posts are neither
                        // retried nor reported separately.
                        if (resp.IsSuccessStatusCode) registeredCount++;
                    }

                    // Maps the notify method to its label: "line", "both", and anything else is
                    // treated as mail.
                    string methodStr = _notifyMethod == "line" ? "LINE" : (_notifyMethod == "both" ? "メール＋LINE" : "メール");
                    string bet1Str = parsedBets.Count > 0 ? $"{parsedBets[0].JyoName}{parsedBets[0].RaceNum}R {parsedBets[0].TicketType} (1点¥{parsedBets[0].Amount:N0})" : "";
                    string taikenLabel = isTaikenVal == 1 ? "［体験］" : "［本番］";
                    _txtStatus.Text = $"【馬券登録完了{taikenLabel}】{bet1Str} など {registeredCount}件を自動登録しました（通知先: {methodStr}）";
                    _txtStatus.ForeColor = Color.FromArgb(46, 204, 113);

                    _progressBar.Style = ProgressBarStyle.Continuous;
                    _progressBar.Value = 100;
                    _progressBar.Visible = false;

                    TriggerShutterFlashEffect($"📸 馬券取得・保存完了！ ({registeredCount}件)");
                    // The reload starts without being awaited, so the status update and flash are
                    // not delayed by it.
                    _ = LoadSidePanelBetsAsync();
                }
            }
            // 通信エラーなどで登録できなかったページは、次の確認でもう一度読む
            catch { _lastProcessedHash = ""; }
        }

        /// <summary>
        /// Plays the shutter sound on a worker thread, because playback blocks until it ends, and
        /// covers the whole form with a white panel and a centred message. A 35 ms timer darkens
        /// the panel over three ticks and waits one more. On the fifth tick, about 175 ms in, it
        /// stops itself and removes and disposes the panel.
        /// </summary>
        private void TriggerShutterFlashEffect(string message = "📸 馬券取得・保存完了！")
        {
            if (IsDisposed || !IsHandleCreated) return;

            _ = Task.Run(() =>
            {
                PlayShutterSound();
            });

            BeginInvoke((MethodInvoker)(() =>
            {
                var flashPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White
                };

                var lblMsg = new Label
                {
                    Text = message,
                    Font = new Font("メイリオ", 15f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(44, 62, 80),
                    BackColor = Color.FromArgb(240, 255, 255, 255),
                    AutoSize = true,
                    Padding = new Padding(20, 10, 20, 10),
                    Visible = false
                };

                flashPanel.Controls.Add(lblMsg);
                Controls.Add(flashPanel);
                flashPanel.BringToFront();

                // Centred in the panel, but kept at least 10 pixels from its top and left edges.
                lblMsg.Location = new Point(
                    Math.Max(10, (flashPanel.Width - lblMsg.Width) / 2),
                    Math.Max(10, (flashPanel.Height - lblMsg.Height) / 2)
                );

                var timer = new System.Windows.Forms.Timer();
                timer.Interval = 35;
                int step = 0;

                timer.Tick += (s, e) =>
                {
                    step++;
                    if (step == 1)
                    {
                        lblMsg.Visible = true;
                        flashPanel.BackColor = Color.FromArgb(240, 245, 250);
                    }
                    else if (step == 2)
                    {
                        flashPanel.BackColor = Color.FromArgb(220, 230, 240);
                    }
                    else if (step == 3)
                    {
                        flashPanel.BackColor = Color.FromArgb(195, 210, 225);
                    }
                    else if (step >= 5)
                    {
                        timer.Stop();
                        timer.Dispose();
                        Controls.Remove(flashPanel);
                        flashPanel.Dispose();
                    }
                };

                timer.Start();
            }));
        }

        /// <summary>
        /// Builds the WAV bytes with GenerateShutterSoundWav and plays them synchronously, so the
        /// stream and player are disposed only after playback ends. Any failure is ignored.
        /// </summary>
        private static void PlayShutterSound()
        {
            try
            {
                using (var ms = new MemoryStream(GenerateShutterSoundWav()))
                using (var sp = new System.Media.SoundPlayer(ms))
                {
                    sp.PlaySync();
                }
            }
            catch { }
        }
    }
}

/*
 * Shows the user's registered bets in a grid, fetched as JSON from a server for a date window
 * around today, and lets the user delete one bet or every bet of one date. LoadBetsAsync is the
 * hub: it refills _allBets, then UpdateDateFilterOptions rebuilds the per-date combo with counts
 * and totals, and ApplyFilter redraws the grid and summary. The combo only refilters the cached
 * list. The checkbox, the refresh button and both delete actions go back to the server through
 * LoadBetsAsync. All requests share one HttpClient, and failures are reported in message boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace caldaTix
{
    /// <summary>
    /// Window that lists the bets for one e-mail address and sends delete requests for them.
    /// </summary>
    public class BetListForm : Form
    {
        /// <summary>
        /// Sent in every request and shown in the title; it is set once in the constructor.
        /// </summary>
        private string _userEmail;
        private DataGridView _grid;
        private Button _btnRefresh;
        private Button _btnDelete;
        private Button _btnDeleteByDate; 
        private Button _btnClose;
        private ComboBox _cmbDateFilter;
        private CheckBox _chkShowNotified;
        private Label _lblSummary;

        /// <summary>
        /// One client is reused for every call; a request that runs past 10 seconds throws, and the
        /// calling method's catch block reports it.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private const string ServerUrl = "https://bets-server.example";

        /// <summary>
        /// Bets from the last successful load that fall inside the date window; the combo, the grid
        /// and both delete paths all read from this list.
        /// </summary>
        private List<BetItem> _allBets = new List<BetItem>();

        /// <summary>
        /// Builds the controls synchronously and defers the first fetch to Shown, so the network
        /// call starts only after the window is visible.
        /// </summary>
        public BetListForm(string userEmail)
        {
            _userEmail = userEmail;
            InitializeComponent();
            this.Shown += async (s, e) => await LoadBetsAsync();
        }

        /// <summary>
        /// Returns a window that reaches back to the latest Friday, or two days, whichever is
        /// earlier, and forward to the Thursday after that Friday, or four days, whichever is
        /// later. For a Wednesday: diffFriday = (3-5+7)%7 = 5, so from is the previous Friday,
        /// which is earlier than Monday, and to is Sunday, which is later than Thursday. For a
        /// Friday: diffFriday = 0, so from is Wednesday and to is next Thursday.
        /// </summary>
        private static (DateTime from, DateTime to) GetFilterDateRange(DateTime dt)
        {
            DateTime dtDate = dt.Date;
            int diffFriday = ((int)dtDate.DayOfWeek - (int)DayOfWeek.Friday + 7) % 7;
            DateTime fridayStart = dtDate.AddDays(-diffFriday);
            DateTime twoDaysAgo = dtDate.AddDays(-2);
            DateTime from = fridayStart < twoDaysAgo ? fridayStart : twoDaysAgo;
            DateTime fourDaysLater = dtDate.AddDays(4);
            DateTime thursdayAfter = fridayStart.AddDays(6);
            DateTime to = fourDaysLater > thursdayAfter ? fourDaysLater : thursdayAfter;
            return (from, to);
        }

        /// <summary>
        /// The title shows the date window computed once here, so it does not follow later reloads.
        /// The close button's position is recomputed on every Resize of the top panel to keep it 95
        /// pixels from the right edge. The grid is brought to the front last, so its Fill docking
        /// takes the space left between the top and bottom panels. The hidden "id" column holds the
        /// value that DeleteSelectedBetAsync sends.
        /// </summary>
        private void InitializeComponent()
        {
            var (filterFrom, filterTo) = GetFilterDateRange(DateTime.Today);
            this.Text = $"購入馬券の通知確認 ({filterFrom:M/d}〜{filterTo:M/d}) - [{_userEmail}]";
            this.Size = new Size(1180, 620);
            this.MinimumSize = new Size(1000, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(245, 246, 248);
            this.Font = new Font("メイリオ", 9f);
            AppIconHelper.Apply(this);

            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(44, 62, 80), Padding = new Padding(12, 10, 12, 10) };

            _btnRefresh = new Button { Text = "最新に更新", Size = new Size(100, 32), Location = new Point(12, 10), BackColor = Color.FromArgb(41, 128, 185), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("メイリオ", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnRefresh.FlatAppearance.BorderSize = 0;
            _btnRefresh.Click += async (s, e) => await LoadBetsAsync();

            _btnDelete = new Button { Text = "選択行を削除", Size = new Size(110, 32), Location = new Point(122, 10), BackColor = Color.FromArgb(231, 76, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("メイリオ", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnDelete.FlatAppearance.BorderSize = 0;
            _btnDelete.Click += async (s, e) => await DeleteSelectedBetAsync();

            _btnDeleteByDate = new Button { Text = "選択日を一括削除", Size = new Size(135, 32), Location = new Point(242, 10), BackColor = Color.FromArgb(192, 57, 43), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("メイリオ", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnDeleteByDate.FlatAppearance.BorderSize = 0;
            _btnDeleteByDate.Click += async (s, e) => await DeleteBetsByDateAsync();

            Label lblDate = new Label { Text = "日付別合計:", ForeColor = Color.FromArgb(230, 230, 230), Font = new Font("メイリオ", 9f, FontStyle.Bold), AutoSize = true, Location = new Point(392, 16) };
            _cmbDateFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("メイリオ", 9.5f), Size = new Size(290, 30), Location = new Point(480, 11) };
            _cmbDateFilter.SelectedIndexChanged += (s, e) => ApplyFilter();

            _chkShowNotified = new CheckBox { Text = "通知済も表示", ForeColor = Color.FromArgb(220, 220, 220), Font = new Font("メイリオ", 8.5f), AutoSize = true, Location = new Point(785, 16), Checked = true, Cursor = Cursors.Hand };
            _chkShowNotified.CheckedChanged += async (s, e) => await LoadBetsAsync();

            _btnClose = new Button { Text = "閉じる", Size = new Size(80, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(topPanel.Width - 95, 10), BackColor = Color.FromArgb(231, 76, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("メイリオ", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.Click += (s, e) => this.Close();

            topPanel.Resize += (s, e) => { _btnClose.Location = new Point(topPanel.Width - 95, 10); };
            topPanel.Controls.AddRange(new Control[] { _btnRefresh, _btnDelete, _btnDeleteByDate, lblDate, _cmbDateFilter, _chkShowNotified, _btnClose });
            this.Controls.Add(topPanel);

            Panel summaryPanel = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Color.FromArgb(34, 49, 63), Padding = new Padding(15, 8, 15, 8) };
            _lblSummary = new Label { Dock = DockStyle.Fill, ForeColor = Color.Gold, Font = new Font("メイリオ", 10f, FontStyle.Bold), Text = "集計中...", TextAlign = ContentAlignment.MiddleLeft };
            summaryPanel.Controls.Add(_lblSummary);
            this.Controls.Add(summaryPanel);

            _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false, AllowUserToAddRows = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowTemplate = { Height = 28 } };
            _grid.Columns.Add("id", "ID");
            _grid.Columns.Add("site_type", "区分");
            _grid.Columns.Add("race_date", "日付");
            _grid.Columns.Add("race_info", "レース");
            _grid.Columns.Add("ticket_type", "券種");
            _grid.Columns.Add("bet_numbers", "組番");
            _grid.Columns.Add("amount", "購入金額");
            _grid.Columns.Add("notify_target", "通知先");
            _grid.Columns.Add("notify_cond", "通知条件");
            _grid.Columns.Add("notify_timing", "送信単位");
            _grid.Columns.Add("status_str", "状態・結果");
            _grid.Columns["id"].Visible = false;
            _grid.Columns["site_type"].Width = 70;
            _grid.Columns["race_date"].Width = 140;
            _grid.Columns["race_info"].Width = 120;
            _grid.Columns["ticket_type"].Width = 75;
            _grid.Columns["bet_numbers"].Width = 120;
            _grid.Columns["amount"].Width = 95;
            _grid.Columns["notify_target"].Width = 95;
            _grid.Columns["notify_cond"].Width = 120;
            _grid.Columns["notify_timing"].Width = 110;
            _grid.Columns["status_str"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.Controls.Add(_grid);
            _grid.BringToFront();
        }

        private async Task LoadBetsAsync()
        {
            // Disabled while a load runs and re-enabled in finally, even when the request or
            // parsing fails.
            _btnRefresh.Enabled = false;
            try
            {
                // The e-mail is escaped for the query string, and show_all=1 is added only while
                // the checkbox is ticked.
                string url = $"{ServerUrl}/api/tuti/bets?email={Uri.EscapeDataString(_userEmail)}{(_chkShowNotified.Checked ? "&show_all=1" : "")}";
                string json = await _http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(json);
                // Cleared only after the response has parsed, so a failed request leaves the
                // previous list in place.
                _allBets.Clear();

                // Fallback settings for the whole response; a root-level value replaces them, and
                // a null value keeps the built-in default.
                string globalMethod = "mail";
                string globalTarget = "hit_only";
                string globalTiming = "per_race";
                if (doc.RootElement.TryGetProperty("notify_method", out var mProp)) globalMethod = mProp.GetString() ?? "mail";
                if (doc.RootElement.TryGetProperty("notify_target", out var gtProp)) globalTarget = gtProp.GetString() ?? "hit_only";
                if (doc.RootElement.TryGetProperty("notify_timing", out var gtimProp)) globalTiming = gtimProp.GetString() ?? "per_race";

                // Dates are compared as yyyy-MM-dd strings, where ordinal order equals calendar
                // order, so the window bounds are formatted the same way.
                var (fromDate, toDate) = GetFilterDateRange(DateTime.Today);
                string fromStr = fromDate.ToString("yyyy-MM-dd");
                string toStr = toDate.ToString("yyyy-MM-dd");

                if (doc.RootElement.TryGetProperty("bets", out var arrProp))
                {
                    foreach (JsonElement elem in arrProp.EnumerateArray())
                    {
                        string rdRaw = elem.GetProperty("race_date").GetString() ?? "";
                        // Only the normalized form is compared; the raw string is kept in RaceDate
                        // because the by-date delete sends it back unchanged.
                        string normalizedRd = NormalizeDate(rdRaw);
                        if (string.Compare(normalizedRd, fromStr, StringComparison.Ordinal) >= 0 && string.Compare(normalizedRd, toStr, StringComparison.Ordinal) <= 0)
                        {
                            string dtDisp = FormatDateWithDay(normalizedRd);
                            int notified = 0;
                            if (elem.TryGetProperty("is_notified", out var nProp)) notified = nProp.GetInt32();

                            // Each setting is chosen in this order: the bet's own value, then the
                            // user_ value, then the root-level value. A missing property and an
                            // empty string both fall through to the next.
                            string betM = globalMethod;
                            if (elem.TryGetProperty("notify_method", out var bmProp) && !string.IsNullOrEmpty(bmProp.GetString())) betM = bmProp.GetString()!;
                            else if (elem.TryGetProperty("user_notify_method", out var umProp) && !string.IsNullOrEmpty(umProp.GetString())) betM = umProp.GetString()!;

                            string betT = globalTarget;
                            if (elem.TryGetProperty("notify_target", out var betTProp) && !string.IsNullOrEmpty(betTProp.GetString())) betT = betTProp.GetString()!;
                            else if (elem.TryGetProperty("user_notify_target", out var targUmProp) && !string.IsNullOrEmpty(targUmProp.GetString())) betT = targUmProp.GetString()!;

                            string betTim = globalTiming;
                            if (elem.TryGetProperty("notify_timing", out var timBetProp) && !string.IsNullOrEmpty(timBetProp.GetString())) betTim = timBetProp.GetString()!;
                            else if (elem.TryGetProperty("user_notify_timing", out var timUmProp) && !string.IsNullOrEmpty(timUmProp.GetString())) betTim = timUmProp.GetString()!;

                            int taiken = 0;
                            if (elem.TryGetProperty("is_taiken", out var tProp)) taiken = tProp.GetInt32();

                            // GetProperty throws on any missing required field, and the throw ends
                            // the whole load in the catch block. The bets added up to that point
                            // stay in _allBets, and the combo and grid are not rebuilt.
                            _allBets.Add(new BetItem
                            {
                                Id = elem.GetProperty("id").GetInt32(),
                                RaceDate = rdRaw,
                                DateDisplay = dtDisp,
                                JyoName = elem.GetProperty("jyo_name").GetString() ?? "",
                                RaceNum = elem.GetProperty("race_num").GetInt32(),
                                TicketType = elem.GetProperty("ticket_type").GetString() ?? "",
                                BetNumbers = elem.GetProperty("bet_numbers").GetString() ?? "",
                                Amount = elem.GetProperty("amount").GetInt32(),
                                NotifyMethod = betM,
                                NotifyTargetType = betT,
                                NotifyTiming = betTim,
                                IsSettled = elem.GetProperty("is_settled").GetInt32(),
                                IsHit = elem.GetProperty("is_hit").GetInt32(),
                                PayoffAmount = elem.GetProperty("payoff_amount").GetInt32(),
                                IsNotified = notified,
                                IsTaiken = taiken
                            });
                        }
                    }
                }
                // Rebuilding the combo resets the selection to the all-dates entry, and
                // ApplyFilter then redraws the grid from it.
                UpdateDateFilterOptions();
                ApplyFilter();
            }
            catch (Exception ex) { MessageBox.Show("一覧取得エラー: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _btnRefresh.Enabled = true; }
        }

        /// <summary>
        /// Removes hyphens and, if exactly eight digits remain, inserts hyphens after the fourth
        /// and sixth digits. Any other input, hyphenated or not, is returned unchanged, and null or
        /// empty input gives an empty string.
        /// </summary>
        private string NormalizeDate(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr)) return "";
            string digits = dateStr.Replace("-", "").Trim();
            if (digits.Length == 8 && int.TryParse(digits, out _)) return $"{digits.Substring(0, 4)}-{digits.Substring(4, 2)}-{digits.Substring(6, 2)}";
            return dateStr;
        }

        private string FormatDateWithDay(string dateStr)
        {
            string norm = NormalizeDate(dateStr);
            // Unparseable text is shown as given; otherwise the yyyy-MM-dd form is followed by the
            // Japanese short weekday name in parentheses.
            if (DateTime.TryParse(norm, out DateTime dt))
            {
                string d = dt.ToString("ddd", new System.Globalization.CultureInfo("ja-JP"));
                return $"{dt:yyyy-MM-dd} ({d})";
            }
            return dateStr;
        }

        /// <summary>
        /// The first item is always the total for all dates. The following items are one per
        /// DateDisplay, newest first, because the key starts with yyyy-MM-dd. Each item text is the
        /// key, two spaces and a bracket, which ApplyFilter and DeleteBetsByDateAsync split on to
        /// recover the key.
        /// </summary>
        private void UpdateDateFilterOptions()
        {
            _cmbDateFilter.Items.Clear();
            // Notified bets are left out of the totals when the checkbox is unticked, the same
            // rule that ApplyFilter uses for the rows.
            var filtered = _chkShowNotified.Checked ? _allBets : _allBets.Where(b => b.IsNotified == 0).ToList();
            int totalCount = filtered.Count;
            int totalAmount = filtered.Sum(b => b.Amount);
            _cmbDateFilter.Items.Add($"すべての日付 (計{totalCount}点: ¥{totalAmount:N0})");

            var grouped = filtered.GroupBy(b => b.DateDisplay).OrderByDescending(g => g.Key);
            foreach (var g in grouped)
            {
                int cnt = g.Count(); int amt = g.Sum(b => b.Amount);
                _cmbDateFilter.Items.Add($"{g.Key}  [計{cnt}点: ¥{amt:N0}]");
            }
            if (_cmbDateFilter.Items.Count > 0) _cmbDateFilter.SelectedIndex = 0;
        }

        /// <summary>
        /// Runs on every selection change and after each load. A negative index means nothing is
        /// selected, so only the clearing happens. Index 0 shows every date, and any higher index
        /// keeps only the rows whose DateDisplay equals the text before "  [".
        /// </summary>
        private void ApplyFilter()
        {
            _grid.Rows.Clear();
            if (_cmbDateFilter.SelectedIndex < 0) return;

            var filtered = _allBets.AsEnumerable();
            if (!_chkShowNotified.Checked) filtered = filtered.Where(b => b.IsNotified == 0);

            if (_cmbDateFilter.SelectedIndex > 0)
            {
                string sel = _cmbDateFilter.SelectedItem?.ToString() ?? "";
                // DateDisplay itself contains only a single space before its parenthesis, so
                // splitting on two spaces plus a bracket returns it whole.
                string dateKey = sel.Split(new[] { "  [" }, StringSplitOptions.None)[0].Trim();
                filtered = filtered.Where(b => b.DateDisplay == dateKey);
            }

            int sumAmount = 0;
            foreach (var bet in filtered)
            {
                sumAmount += bet.Amount;
                // Any method other than "line" or "both" is shown and coloured as mail.
                string nTargetStr = (bet.NotifyMethod == "line") ? "LINE" : (bet.NotifyMethod == "both") ? "メール/LINE" : "メール";
                Color nTargetColor = (bet.NotifyMethod == "line") ? Color.FromArgb(39, 174, 96) : (bet.NotifyMethod == "both") ? Color.FromArgb(142, 68, 173) : Color.FromArgb(41, 128, 185);

                string resStr;
                // A notified bet shows its payoff if IsHit is 1. Otherwise the wording depends on
                // whether NotifyTargetType is "all". A bet not yet notified is described by
                // IsSettled and IsHit.
                if (bet.IsNotified == 1) resStr = (bet.IsHit == 1) ? $"通知済 (的中 ¥{bet.PayoffAmount:N0})" : (bet.NotifyTargetType == "all" ? "通知済 (不的中)" : "通知不要 (不的中)");
                else resStr = (bet.IsSettled == 1) ? (bet.IsHit == 1 ? $"確定 (的中 ¥{bet.PayoffAmount:N0})" : "確定 (不的中)") : "監視中 (未通知)";

                string tStr = bet.NotifyTargetType == "all" ? "不適中レース含む" : "的中レースのみ";
                Color tColor = bet.NotifyTargetType == "all" ? Color.FromArgb(108, 122, 137) : Color.FromArgb(211, 84, 0);

                string tmStr = bet.NotifyTiming == "summary" ? "全レースまとめ" : "レースごと";
                Color tmColor = bet.NotifyTiming == "summary" ? Color.FromArgb(142, 68, 173) : Color.FromArgb(22, 160, 133);

                string siteStr = bet.IsTaiken == 1 ? "体験" : "本番";

                int row = _grid.Rows.Add(bet.Id, siteStr, bet.DateDisplay, $"{bet.JyoName} {bet.RaceNum}R", bet.TicketType, bet.BetNumbers, "¥" + bet.Amount.ToString("N0"), nTargetStr, tStr, tmStr, resStr);
                
                if (bet.IsTaiken == 1)
                {
                    _grid.Rows[row].Cells["site_type"].Style.ForeColor = Color.FromArgb(142, 68, 173); 
                    _grid.Rows[row].Cells["site_type"].Style.Font = new Font("メイリオ", 8.5f, FontStyle.Bold);
                }
                else
                {
                    _grid.Rows[row].Cells["site_type"].Style.ForeColor = Color.FromArgb(39, 174, 96);  
                    _grid.Rows[row].Cells["site_type"].Style.Font = new Font("メイリオ", 8.5f, FontStyle.Bold);
                }

                // Notified rows are greyed as a whole, and their notification columns are not
                // highlighted. The status cell of a hit is still set red and bold below.
                if (bet.IsNotified == 1) _grid.Rows[row].DefaultCellStyle.ForeColor = Color.DimGray;
                else
                {
                    _grid.Rows[row].Cells["notify_target"].Style.ForeColor = nTargetColor;
                    _grid.Rows[row].Cells["notify_target"].Style.Font = new Font("メイリオ", 9f, FontStyle.Bold);
                    _grid.Rows[row].Cells["notify_cond"].Style.ForeColor = tColor;
                    _grid.Rows[row].Cells["notify_cond"].Style.Font = new Font("メイリオ", 8.5f, FontStyle.Bold);
                    _grid.Rows[row].Cells["notify_timing"].Style.ForeColor = tmColor;
                    _grid.Rows[row].Cells["notify_timing"].Style.Font = new Font("メイリオ", 8.5f, FontStyle.Bold);
                }
                if (bet.IsHit == 1) { _grid.Rows[row].Cells["status_str"].Style.ForeColor = Color.Red; _grid.Rows[row].Cells["status_str"].Style.Font = new Font("メイリオ", 9f, FontStyle.Bold); }
            }

            // The query is lazy, so Count enumerates the same filter a second time, and the count
            // matches the rows just added.
            int validCount = filtered.Count();
            _lblSummary.Text = $"【合計】 購入点数: {validCount}点  |  合計購入金額: ¥{sumAmount:N0}";
            _lblSummary.ForeColor = Color.Gold;
        }

        /// <summary>
        /// Works on the grid's current row. It returns when there is none or when the user does not
        /// answer Yes. A failed status code shows an error and keeps the list as it is; success
        /// reloads the list from the server.
        /// </summary>
        private async Task DeleteSelectedBetAsync()
        {
            if (_grid.CurrentRow == null) return;
            int id = Convert.ToInt32(_grid.CurrentRow.Cells["id"].Value);
            string info = _grid.CurrentRow.Cells["race_info"].Value?.ToString() ?? "";
            string nums = _grid.CurrentRow.Cells["bet_numbers"].Value?.ToString() ?? "";

            if (MessageBox.Show("以下の馬券をサーバーから削除しますか？\n\n" + info + " [" + nums + "]", "削除確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                var payload = new { action = "delete", email = _userEmail, bet_id = id };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var res = await _http.PostAsync($"{ServerUrl}/api/tuti/bets", content);
                if (!res.IsSuccessStatusCode) { MessageBox.Show("削除処理に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                await LoadBetsAsync();
            }
            catch (Exception ex) { MessageBox.Show("削除エラー: " + ex.Message); }
        }

        /// <summary>
        /// Takes the date from a specific combo entry first, and otherwise from the current row's
        /// date cell. That display text is mapped back to the raw RaceDate of the first cached bet
        /// showing it, because the server receives the raw string.
        /// </summary>
        private async Task DeleteBetsByDateAsync()
        {
            string targetDateDisplay = ""; string targetRawDate = "";

            if (_cmbDateFilter.SelectedIndex > 0)
            {
                string sel = _cmbDateFilter.SelectedItem?.ToString() ?? "";
                targetDateDisplay = sel.Split(new[] { "  [" }, StringSplitOptions.None)[0].Trim();
                var matchBet = _allBets.FirstOrDefault(b => b.DateDisplay == targetDateDisplay);
                if (matchBet != null) targetRawDate = matchBet.RaceDate;
            }
            else if (_grid.CurrentRow != null)
            {
                targetDateDisplay = _grid.CurrentRow.Cells["race_date"].Value?.ToString() ?? "";
                var matchBet = _allBets.FirstOrDefault(b => b.DateDisplay == targetDateDisplay);
                if (matchBet != null) targetRawDate = matchBet.RaceDate;
            }

            if (string.IsNullOrEmpty(targetRawDate)) { MessageBox.Show("削除対象の日付を「日付別合計」から選択するか、一覧から行を選択してください。", "日付未選択", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Counted from the cache for the confirmation and success messages only; the server
            // deletes by race_date on its own.
            int count = _allBets.Count(b => b.RaceDate == targetRawDate);
            if (count == 0) return;

            if (MessageBox.Show($"【日付一括削除の確認】\n\n対象日付: {targetDateDisplay}\n対象件数: {count}件\n\nこの日付の登録馬券をすべて削除しますか？\n（※この操作は元に戻せません）", "日付一括削除の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                var payload = new { action = "delete_by_date", email = _userEmail, race_date = targetRawDate };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var res = await _http.PostAsync($"{ServerUrl}/api/tuti/bets", content);
                if (res.IsSuccessStatusCode)
                {
                    MessageBox.Show($"{targetDateDisplay} の登録馬券 ({count}件) をすべて削除しました。", "一括削除完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    await LoadBetsAsync();
                }
                else MessageBox.Show("削除処理に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex) { MessageBox.Show("一括削除エラー: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// One bet row as read from the JSON. The three notify defaults match the built-in
        /// fallbacks in LoadBetsAsync. The Is* fields are compared against 1 as flags.
        /// </summary>
        private class BetItem
        {
            public int Id { get; set; }
            /// <summary>
            /// The date string exactly as the server sent it, kept so it can be sent back in a
            /// by-date delete.
            /// </summary>
            public string RaceDate { get; set; } = "";
            /// <summary>
            /// The normalized date plus weekday. It is the grouping key for the combo and the value
            /// matched when filtering the grid and choosing a date to delete.
            /// </summary>
            public string DateDisplay { get; set; } = "";
            public string JyoName { get; set; } = "";
            public int RaceNum { get; set; }
            public string TicketType { get; set; } = "";
            public string BetNumbers { get; set; } = "";
            public int Amount { get; set; }
            public string NotifyMethod { get; set; } = "mail";
            public string NotifyTargetType { get; set; } = "hit_only";
            public string NotifyTiming { get; set; } = "per_race";
            public int IsSettled { get; set; }
            public int IsHit { get; set; }
            public int PayoffAmount { get; set; }
            public int IsNotified { get; set; }
            public int IsTaiken { get; set; }
        }
    }
}

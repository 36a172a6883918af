/*
 * Builds the main window's whole layout in one pass and wires every control to handlers defined
 * elsewhere in the partial class. It first sizes the window from the screen's working area or from
 * a saved size, then stacks a top button bar, a bottom status bar and a vertical split whose left
 * side holds the main WebView2 and whose right side holds a video WebView2 above a bet list grid.
 * Fields such as _savedWidth, _savedHeight, _splitterDistance, _isSidePanelVisible and
 * _hideStartup are read here, so they must already be loaded before InitializeCustomUi runs. The
 * heavier startup work (splitter correction, update check, settings sync, setup dialog, WebView2
 * initialization) is deferred to the Shown event, and FormClosing writes the window size back.
 */
using Microsoft.Web.WebView2.WinForms;
using caldaTix.Services;

namespace caldaTix;

public partial class Form1 : Form
{
    private void InitializeCustomUi()
    {
        string currentVersion = Application.ProductVersion;
        // Drops any build metadata after '+', so "1.4.2+abc123" becomes "1.4.2".
        string baseVersion = currentVersion.Contains("+") ? currentVersion.Split('+')[0] : currentVersion;
        // In a 64-bit process a version beginning "32." has its first three characters replaced,
        // so "32.1.5" is shown as "64.1.5"; any other prefix is left as is.
        if (Environment.Is64BitProcess && baseVersion.StartsWith("32.")) baseVersion = "64." + baseVersion.Substring(3);
        this.Text = "かみのつうち（IPAT版）　v" + baseVersion;

        // 画面サイズから初期ウィンドウサイズを動的算出
        int initW = 1366;
        int initH = 768;
        try
        {
            // PrimaryScreen can be null, so the screen holding this form is used instead.
            var activeScreen = Screen.PrimaryScreen ?? Screen.FromControl(this);
            var work = activeScreen.WorkingArea;
            int maxUsableW = work.Width;
            int maxUsableH = work.Height;
            
            // 縦方向を優先して、ディスプレイの 88% の高さをメインに、余白を取りつつ 70-80% の横幅を設定
            if (maxUsableH >= 1400)
            {
                // Tall screens take 88% of the height capped at 1400 and 70% of the width capped
                // at 1920; a 2560×1440 working area gives 1792×1267.
                initH = Math.Min(1400, (int)(maxUsableH * 0.88));
                initW = Math.Min(1920, (int)(maxUsableW * 0.7));
            }
            else if (maxUsableH >= 950)
            {
                // Mid-height screens leave an 80 px margin with caps; 1920×1040 gives
                // min(1550,1840)=1550 wide and min(980,960)=960 high.
                initH = Math.Min(980, maxUsableH - 80);
                initW = Math.Min(1550, maxUsableW - 80);
            }
            else
            {
                // Small screens leave a 40 px margin but never go below 1000×600; 1366×728 gives
                // 1326×688.
                initH = Math.Max(600, maxUsableH - 40);
                initW = Math.Max(1000, maxUsableW - 40);
            }
        }
        catch { }

        // A positive saved size from the previous session wins over the computed one; zero or
        // negative means nothing was saved.
        int savedW = _savedWidth > 0 ? _savedWidth : initW;
        int savedH = _savedHeight > 0 ? _savedHeight : initH;
        this.Size = new Size(savedW, savedH);
        this.MinimumSize = new Size(1000, 600);
        // Normal state is forced so the Size set above is applied exactly rather than being
        // overridden by a maximized state.
        this.WindowState = FormWindowState.Normal; // ウィンドウ枠位置を指定サイズで正確に復元するため Normal に変更
        this.StartPosition = FormStartPosition.CenterScreen;
        AppIconHelper.Apply(this);

        // --- トップナビゲーションバー ---
        var topPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = Color.FromArgb(44, 62, 80),
            Padding = new Padding(14, 6, 14, 6)
        };
        // Draws a one-pixel darker line along the bar's bottom edge as a separator; the pen is
        // disposed after each paint.
        topPanel.Paint += (s, e) => {
            using (var pen = new Pen(Color.FromArgb(30, 43, 56)))
            {
                e.Graphics.DrawLine(pen, 0, topPanel.Height - 1, topPanel.Width, topPanel.Height - 1);
            }
        };

        var lblTitle = new Label
        {
            Text = "【かみのつうち（IPAT版）】",
            Font = new Font("メイリオ", 12f, FontStyle.Bold),
            ForeColor = Color.Gold,
            AutoSize = true,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft
        };
        topPanel.Controls.Add(lblTitle);

        // Docked right with auto-size so it grows to fit the buttons, which flow left to right in
        // the order they are added below.
        var panelTopRight = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };

        // 「右パネルを隠す / 表示」ボタン
        _btnToggleSide = new Button
        {
            Text = _isSidePanelVisible ? "📺 右パネルを隠す" : "📺 右パネルを表示",
            Font = new Font("メイリオ", 8.5f, FontStyle.Bold),
            Size = new Size(150, 34),
            BackColor = _isSidePanelVisible ? Color.FromArgb(39, 174, 96) : Color.FromArgb(52, 73, 94),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(10, 1, 10, 0),
            Cursor = Cursors.Hand
        };
        _btnToggleSide.FlatAppearance.BorderSize = 0;
        _btnToggleSide.Click += (s, e) =>
        {
            // The button's initial text and color come from _isSidePanelVisible at build time;
            // ToggleSidePanel is responsible for updating them afterwards.
            ToggleSidePanel();
        };

        // 「設定」ボタン
        _btnSettings = new Button
        {
            Text = "設定画面を開く",
            Font = new Font("メイリオ", 9f, FontStyle.Bold),
            Size = new Size(140, 34),
            BackColor = Color.FromArgb(52, 152, 219),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 1, 10, 0),
            Cursor = Cursors.Hand
        };
        _btnSettings.FlatAppearance.BorderSize = 0;
        _btnSettings.Click += (s, e) => ShowSetupDialog(false);

        // 「体験サイトを開く / 本番即PATを開く」ボタン
        _btnSwitchSite = new Button
        {
            Text = "体験サイトを開く",
            Font = new Font("メイリオ", 8.5f, FontStyle.Bold),
            Size = new Size(140, 34),
            BackColor = Color.FromArgb(142, 68, 173),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 1, 10, 0),
            Cursor = Cursors.Hand
        };
        _btnSwitchSite.FlatAppearance.BorderSize = 0;
        _btnSwitchSite.Click += (s, e) =>
        {
            // CoreWebView2 stays null until InitializeWebViewAsync finishes in the Shown handler,
            // so clicks before then do nothing.
            if (_webView?.CoreWebView2 != null)
            {
                // The button's own text is the mode state: if it offers the practice site, switch
                // to practice mode; otherwise switch back to the live site. Changing these texts
                // without changing this check would break the toggle.
                if (_btnSwitchSite.Text.Contains("体験"))
                {
                    _isTaikenMode = true;
                    // The mode flag and theme are updated before navigation starts, so handlers
                    // reacting to the new page see the new mode.
                    UpdateSiteTheme(true);
                    _webView.CoreWebView2.Navigate("https://www.jra.go.jp/IPAT_TAIKEN/s-pat/pw_010_i.html");
                    _btnSwitchSite.Text = "本番即PATを開く";
                    _btnSwitchSite.BackColor = Color.FromArgb(41, 128, 185);
                }
                else
                {
                    _isTaikenMode = false;
                    UpdateSiteTheme(false);
                    _webView.CoreWebView2.Navigate("https://www.ipat.jra.go.jp/");
                    _btnSwitchSite.Text = "体験サイトを開く";
                    _btnSwitchSite.BackColor = Color.FromArgb(142, 68, 173);
                }
            }
        };

        // 「－」
        var btnZoomOut = new Button
        {
            Text = "－",
            Font = new Font("メイリオ", 10f, FontStyle.Bold),
            Size = new Size(34, 34),
            BackColor = Color.FromArgb(74, 101, 128),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 1, 2, 0),
            Cursor = Cursors.Hand
        };
        btnZoomOut.FlatAppearance.BorderSize = 0;
        // Zoom changes in steps of 0.1 in either direction; limits, if any, are applied inside
        // ChangeZoom.
        btnZoomOut.Click += (s, e) => ChangeZoom(-0.1);

        // 「100%」
        _btnZoomReset = new Button
        {
            Text = "100%",
            Font = new Font("メイリオ", 8.5f, FontStyle.Bold),
            Size = new Size(54, 34),
            BackColor = Color.FromArgb(74, 101, 128),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 1, 2, 0),
            Cursor = Cursors.Hand
        };
        _btnZoomReset.FlatAppearance.BorderSize = 0;
        _btnZoomReset.Click += (s, e) => ResetZoom();

        // 「＋」
        var btnZoomIn = new Button
        {
            Text = "＋",
            Font = new Font("メイリオ", 10f, FontStyle.Bold),
            Size = new Size(34, 34),
            BackColor = Color.FromArgb(74, 101, 128),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 1, 8, 0),
            Cursor = Cursors.Hand
        };
        btnZoomIn.FlatAppearance.BorderSize = 0;
        btnZoomIn.Click += (s, e) => ChangeZoom(0.1);

        // 「閉じる」ボタン
        _btnClose = new Button
        {
            Text = "閉じる",
            Font = new Font("メイリオ", 9f, FontStyle.Bold),
            Size = new Size(75, 34),
            BackColor = Color.FromArgb(231, 76, 60),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 1, 0, 0),
            Cursor = Cursors.Hand
        };
        _btnClose.FlatAppearance.BorderSize = 0;
        _btnClose.Click += (s, e) => this.Close();

        // F12キーでDevToolsを開く
        this.KeyPreview = true;
        // KeyPreview lets the form see F12 before the focused child control; errors from opening
        // the developer tools are ignored so the key can never crash the form.
        this.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.F12)
            {
                try
                {
                    _webView?.CoreWebView2?.OpenDevToolsWindow();
                }
                catch { }
            }
        };

        // This order fixes the visual order from left to right: settings, site switch, zoom out,
        // zoom reset, zoom in, side panel toggle, close.
        panelTopRight.Controls.AddRange(new Control[] { _btnSettings, _btnSwitchSite, btnZoomOut, _btnZoomReset, btnZoomIn, _btnToggleSide, _btnClose });
        topPanel.Controls.Add(panelTopRight);

        // Added before the bottom bar and split container; the final dock order is set explicitly
        // further down.
        this.Controls.Add(topPanel);

        // --- ボトムステータスバー ---
        var bottomPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            BackColor = Color.FromArgb(52, 73, 94),
            Padding = new Padding(12, 5, 12, 3)
        };

        // A read-only borderless TextBox is used instead of a Label so the status text can be
        // selected with the mouse.
        _txtStatus = new TextBox
        {
            Text = "状態: 即PAT 接続準備中...",
            Font = new Font("メイリオ", 8.5f),
            ForeColor = Color.FromArgb(230, 230, 230),
            BackColor = Color.FromArgb(52, 73, 94),
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            Cursor = Cursors.IBeam
        };
        // Double-clicking plays the flash effect and copies the status text; the empty check
        // matters because Clipboard.SetText throws on an empty or null string.
        _txtStatus.DoubleClick += (s, e) => {
            TriggerShutterFlashEffect("📸 【テスト演出】カメラフラッシュ＆シャッター音");
            if (!string.IsNullOrEmpty(_txtStatus.Text)) Clipboard.SetText(_txtStatus.Text);
        };
        bottomPanel.Controls.Add(_txtStatus);

        // Sits at the right edge of the status bar, holding the user label and the progress bar
        // side by side.
        var rightStatusPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };

        _lblUserBottom = new Label
        {
            Font = new Font("メイリオ", 8.5f, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 3, 12, 0),
            TextAlign = ContentAlignment.MiddleRight
        };

        _progressBar = new ProgressBar
        {
            Size = new Size(200, 18),
            Margin = new Padding(0, 2, 0, 0),
            Style = ProgressBarStyle.Continuous,
            Value = 0
        };
        // Hidden until some operation shows it; Value starts at 0.
        _progressBar.Visible = false; // 初期状態では非表示

        rightStatusPanel.Controls.AddRange(new Control[] { _lblUserBottom, _progressBar });
        bottomPanel.Controls.Add(rightStatusPanel);

        this.Controls.Add(bottomPanel);
        // Runs only after the user label and the bottom bar have been created and added to the
        // form.
        UpdateUserStatus(); // 初期ユーザー表示状態更新

        // --- メインコンテンツ分割コンテナ ---
        _splitContainer = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            BackColor = Color.FromArgb(189, 195, 199),
            SplitterWidth = 6,
            FixedPanel = FixedPanel.Panel2 // 動画ペイン幅を保持するため
        };

        // Container for the right-hand side of the main split; it holds the vertical stack of
        // video and notification list.
        _pnlSide = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(207, 212, 218),
            Padding = new Padding(0)
        };

        // Horizontal orientation puts Panel1 (video) above Panel2 (notification list) with a
        // draggable splitter between them.
        _sideSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = Color.FromArgb(173, 181, 189),
            SplitterWidth = 5
        };

        var pnlVideo = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
            Padding = new Padding(0)
        };

        // Created here but its CoreWebView2 is not initialized in this method.
        _webViewYoutube = new WebView2
        {
            Dock = DockStyle.Fill
        };
        pnlVideo.Controls.Add(_webViewYoutube);
        _sideSplit.Panel1.Controls.Add(pnlVideo);

        var pnlNotifications = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(207, 212, 218),
            Padding = new Padding(0)
        };

        // --- ヘッダー（タイトルと操作ボタン群）を上部に設置 ---
        var pnlHeaderContainer = new Panel
        {
            Dock = DockStyle.Top,
            Height = 60,
            BackColor = Color.FromArgb(44, 62, 80),
            Padding = new Padding(6, 4, 6, 4)
        };

        // Top row of the list header: title on the left, action buttons on the right.
        var pnlHeaderRow1 = new Panel
        {
            Dock = DockStyle.Top,
            Height = 26,
            BackColor = Color.Transparent
        };
        var lblNotifTitle = new Label
        {
            Text = "📋 通知対象馬券",
            Font = new Font("メイリオ", 8.5f, FontStyle.Bold),
            ForeColor = Color.Gold,
            AutoSize = true,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 2, 0, 0)
        };
        pnlHeaderRow1.Controls.Add(lblNotifTitle);

        var panelHeaderButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
        _btnRefreshBets = new Button
        {
            Text = "更新",
            Font = new Font("メイリオ", 8f, FontStyle.Bold),
            Size = new Size(46, 24),
            BackColor = Color.FromArgb(41, 128, 185),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(2, 0, 0, 0),
            Padding = new Padding(0),
            Cursor = Cursors.Hand
        };
        _btnRefreshBets.FlatAppearance.BorderSize = 0;
        // Async handlers are awaited inside the lambda so the grid reload runs on the UI thread
        // after each await.
        _btnRefreshBets.Click += async (s, e) => await LoadSidePanelBetsAsync();

        _btnDeleteBet = new Button
        {
            Text = "通知削除",
            Font = new Font("メイリオ", 8f, FontStyle.Bold),
            Size = new Size(72, 24),
            BackColor = Color.FromArgb(231, 76, 60),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(2, 0, 0, 0),
            Padding = new Padding(0),
            Cursor = Cursors.Hand
        };
        _btnDeleteBet.FlatAppearance.BorderSize = 0;
        _btnDeleteBet.Click += async (s, e) => await RemoveFromNotificationAsync();

        _btnDeleteByDateBet = new Button
        {
            Text = "日別通知削除",
            Font = new Font("メイリオ", 8f, FontStyle.Bold),
            Size = new Size(96, 24),
            BackColor = Color.FromArgb(192, 57, 43),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(2, 0, 0, 0),
            Padding = new Padding(0),
            Cursor = Cursors.Hand
        };
        _btnDeleteByDateBet.FlatAppearance.BorderSize = 0;
        _btnDeleteByDateBet.Click += async (s, e) => await RemoveFromNotificationByDateAsync();

        // 「一覧」ボタン（馬券一覧ダイアログ）
        var btnBetList = new Button
        {
            Text = "一覧",
            Font = new Font("メイリオ", 8f, FontStyle.Bold),
            Size = new Size(46, 24),
            BackColor = Color.FromArgb(41, 128, 185),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(2, 0, 0, 0),
            Padding = new Padding(0),
            Cursor = Cursors.Hand
        };
        btnBetList.FlatAppearance.BorderSize = 0;
        btnBetList.Click += (s, e) => ShowBetListDialog();

        // Order left to right: delete, delete by date, refresh, list.
        panelHeaderButtons.Controls.AddRange(new Control[] { _btnDeleteBet, _btnDeleteByDateBet, _btnRefreshBets, btnBetList });
        pnlHeaderRow1.Controls.Add(panelHeaderButtons);

        // 行2: 通知済表示チェック
        var pnlHeaderRow2 = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 24,
            BackColor = Color.Transparent
        };
        // Checked is set in the initializer before CheckedChanged is attached, so building the
        // form does not trigger a reload.
        _chkShowNotifiedBets = new CheckBox
        {
            Text = "通知済も表示",
            Font = new Font("メイリオ", 8f),
            ForeColor = Color.FromArgb(220, 220, 220),
            AutoSize = true,
            Dock = DockStyle.Right,
            Padding = new Padding(6, 2, 0, 0),
            Checked = true,
            Cursor = Cursors.Hand
        };
        // Each toggle reloads the bets from their source rather than only re-filtering the rows
        // already shown.
        _chkShowNotifiedBets.CheckedChanged += async (s, e) => await LoadSidePanelBetsAsync();
        pnlHeaderRow2.Controls.Add(_chkShowNotifiedBets);

        // 行2: スマホリンク + 日付フィルタ
        var lnkSmartphone = new LinkLabel
        {
            Text = "📱スマホ確認",
            Font = new Font("メイリオ", 8f, FontStyle.Bold),
            LinkColor = Color.FromArgb(100, 200, 255),
            ActiveLinkColor = Color.White,
            VisitedLinkColor = Color.FromArgb(100, 200, 255),
            AutoSize = true,
            Dock = DockStyle.Right,
            Padding = new Padding(6, 3, 6, 0),
            Cursor = Cursors.Hand
        };
        // Opens the mobile page in the default browser, appending the logged-in email as a
        // URL-escaped query value when one is known.
        lnkSmartphone.LinkClicked += (s, e) => {
            try
            {
                string url = "https://portal.example/mobile/ipat/";
                if (!string.IsNullOrEmpty(_loggedInEmail))
                {
                    url += "?email=" + Uri.EscapeDataString(_loggedInEmail);
                }
                // UseShellExecute must be true for a URL to open through the system's default
                // browser handler on modern .NET.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure, such as no registered browser, is reported in a warning box instead
                // of propagating.
                MessageBox.Show("ブラウザの起動に失敗しました: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        pnlHeaderRow2.Controls.Add(lnkSmartphone);

        // DropDownList prevents free text, so only listed dates can be chosen; the list starts
        // empty here.
        _cmbDateFilter = new ComboBox
        {
            Dock = DockStyle.Left,
            Width = 230,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("メイリオ", 8f)
        };
        // Changing the date only re-applies the filter to loaded rows; it does not reload data.
        _cmbDateFilter.SelectedIndexChanged += (s, e) => ApplySideBetFilter();
        pnlHeaderRow2.Controls.Add(_cmbDateFilter);

        // Row 2 docks to the bottom and row 1 to the top, together filling the 60 px header: 26 px
        // for row 1, 24 px for row 2, plus padding.
        pnlHeaderContainer.Controls.Add(pnlHeaderRow2);
        pnlHeaderContainer.Controls.Add(pnlHeaderRow1);

        pnlNotifications.Controls.Add(pnlHeaderContainer);

        // 投票集計バー（DataGridView の末尾、一覧の最下部に表示）
        var pnlBetSummary = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 26,
            BackColor = Color.FromArgb(34, 49, 63),
            Padding = new Padding(8, 3, 8, 3)
        };
        _lblBetSummary = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.Gold,
            Font = new Font("メイリオ", 8.5f, FontStyle.Bold),
            Text = "集計中...",
            TextAlign = ContentAlignment.MiddleLeft
        };
        pnlBetSummary.Controls.Add(_lblBetSummary);
        // Added before the grid so the summary bar claims the bottom edge of the notification
        // panel.
        pnlNotifications.Controls.Add(pnlBetSummary);

        // Read-only, single full-row selection with no new-row placeholder, so rows change only
        // through code.
        _gridBets = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            BackgroundColor = Color.FromArgb(207, 212, 218),
            BorderStyle = BorderStyle.None,
            RowTemplate = { Height = 25 },
            Font = new Font("メイリオ", 8.5f),
            EnableHeadersVisualStyles = false,
            GridColor = Color.FromArgb(173, 181, 189)
        };
        _gridBets.DefaultCellStyle.BackColor = Color.FromArgb(222, 226, 230);
        _gridBets.DefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
        _gridBets.DefaultCellStyle.SelectionBackColor = Color.FromArgb(51, 153, 255);
        _gridBets.DefaultCellStyle.SelectionForeColor = Color.White;
        _gridBets.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(208, 213, 221);
        _gridBets.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(51, 153, 255);
        _gridBets.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;
        _gridBets.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(184, 190, 200);
        _gridBets.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
        _gridBets.ColumnHeadersDefaultCellStyle.Font = new Font("メイリオ", 8.5f, FontStyle.Bold);

        // データ行のセルをフォーカス枠なしで描画
        _gridBets.CellPainting += (s, e) =>
        {
            // RowIndex -1 is the header row, which keeps default painting.
            if (e.RowIndex >= 0)
            {
                // 標準描画を行いつつ、フォーカス枠だけを除く
                e.Paint(e.CellBounds, e.PaintParts & ~DataGridViewPaintParts.Focus);
                // Handled stops the grid from repainting the cell with its focus rectangle after
                // this custom paint.
                e.Handled = true;
            }
        };

        // Remembers the current row index so actions such as delete can find the chosen bet.
        _gridBets.SelectionChanged += (s, e) =>
        {
            if (_gridBets.CurrentRow != null && _gridBets.CurrentRow.Index >= 0)
            {
                _selectedBetRowIndex = _gridBets.CurrentRow.Index;
            }
        };

        // Also covers clicks on a row that is already current, which do not raise
        // SelectionChanged; header clicks (RowIndex -1) are ignored.
        _gridBets.CellClick += (s, e) =>
        {
            if (e.RowIndex >= 0)
            {
                _selectedBetRowIndex = e.RowIndex;
            }
        };

        _gridBets.Columns.Add("id", "ID");
        _gridBets.Columns.Add("site_type", "区分");
        _gridBets.Columns.Add("race_info", "レース");
        _gridBets.Columns.Add("ticket_type", "券種");
        _gridBets.Columns.Add("bet_numbers", "組番");
        _gridBets.Columns.Add("amount", "金額");
        _gridBets.Columns.Add("status_str", "状態・結果");
        // The ID column exists in every row but is not displayed.
        _gridBets.Columns["id"].Visible = false;
        _gridBets.Columns["site_type"].Width = 46;
        _gridBets.Columns["race_info"].Width = 80;
        _gridBets.Columns["ticket_type"].Width = 60;
        _gridBets.Columns["bet_numbers"].Width = 85;
        _gridBets.Columns["amount"].Width = 70;
        // The status column takes whatever width remains after the fixed-width columns
        // (46+80+60+85+70 = 341 px).
        _gridBets.Columns["status_str"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

        pnlNotifications.Controls.Add(_gridBets);
        // Bringing the Fill-docked grid to the front makes it dock last, so it occupies only the
        // space left between the header and the summary bar.
        _gridBets.BringToFront();
        _sideSplit.Panel2.Controls.Add(pnlNotifications);

        _pnlSide.Controls.Add(_sideSplit);

        _pnlBrowser = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(245, 247, 250),
            Padding = new Padding(0)
        };

        // Main browser control for the betting site; navigation from the site switch button works
        // only once its CoreWebView2 exists.
        _webView = new WebView2
        {
            Dock = DockStyle.Fill
        };
        _pnlBrowser.Controls.Add(_webView);

        _splitContainer.Panel1.Controls.Add(_pnlBrowser);
        _splitContainer.Panel2.Controls.Add(_pnlSide);

        this.Controls.Add(_splitContainer);

        // 初期ドック配置順序
        topPanel.SendToBack();
        // Controls at the back dock first, so both bars claim the top and bottom edges before the
        // Fill-docked split container.
        bottomPanel.SendToBack();
        // Bringing the split container to the front makes it dock last and fill only the area
        // between the bars.
        _splitContainer.BringToFront();

        // 左側 Web パネルを初期の最大幅に広げ、動画ペインを最小幅に抑える
        try
        {
            // A saved splitter position is used only if it is at least 60% of the client width and
            // leaves more than 200 px on the right; for a 1600 px client, 1000 is kept but 700 is
            // replaced by 1120 (70%).
            int desiredSplitterDist = (int)(this.ClientSize.Width * 0.7);
            int actualSplitterDist = (_splitterDistance >= (int)(this.ClientSize.Width * 0.6) && _splitterDistance < this.ClientSize.Width - 200)
                ? _splitterDistance
                : desiredSplitterDist;

            // The value is applied only with at least 100 px left on either side, because
            // SplitterDistance throws when set outside the panels' allowed range.
            if (actualSplitterDist > 100 && actualSplitterDist < _splitContainer.Width - 100)
            {
                _splitContainer.SplitterDistance = actualSplitterDist;
            }
            UpdateYoutubeBestSize();

            // パネルの表示・非表示切り替え
            ApplySidePanelVisibility(_isSidePanelVisible);

            // Keeps the video pane sized whenever the user drags the main splitter.
            _splitContainer.SplitterMoved += (s, e) => UpdateYoutubeBestSize();
        }
        catch { }

        // Runs once after the form is first shown, when ClientSize reflects the real window, so
        // the splitter is recomputed with the same rules as above.
        this.Shown += async (s, e) =>
        {
            // フォーム描画完了後の最終レイアウトで動画ペインに正しい幅を与える
            try
            {
                int desiredSplitterDist = (int)(this.ClientSize.Width * 0.7);
                int actualSplitterDist = (_splitterDistance >= (int)(this.ClientSize.Width * 0.6) && _splitterDistance < this.ClientSize.Width - 200)
                    ? _splitterDistance
                    : desiredSplitterDist;

                if (actualSplitterDist > 100 && actualSplitterDist < _splitContainer.Width - 100)
                {
                    _splitContainer.SplitterDistance = actualSplitterDist;
                }
                UpdateYoutubeBestSize();
            }
            catch { }

            // アップデートチェック
            AutoUpdateService.CheckForUpdates(false);

            // ログイン済であれば設定情報をサーバーから最新取得
            if (!string.IsNullOrEmpty(_loggedInEmail))
            {
                // Not awaited, so the settings sync runs alongside the rest of this handler.
                _ = SyncServerSettingsAsync();
            }

            if (!_hideStartup)
            {
                // The setup dialog is opened before the WebView2 initialization call starts.
                ShowSetupDialog(true);
            }
            // WebView2 initialization starts last, after update check, sync start and the optional
            // setup dialog.
            await InitializeWebViewAsync();
        };

        // 終了時に現在のウィンドウサイズを保存
        this.FormClosing += (s, e) =>
        {
            try
            {
                // Only a Normal window's size is saved, so a maximized or minimized size never
                // becomes the restored size; errors are swallowed so closing is never blocked.
                if (this.WindowState == FormWindowState.Normal)
                {
                    _savedWidth = this.Width;
                    _savedHeight = this.Height;
                    SaveLocalConfig();
                }
            }
            catch { }
        };
    }
}

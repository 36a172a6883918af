/*
 * Manages the account settings dialogs, pulls notification settings from the server, and sets up
 * the main embedded browser for the form. Settings live in the form's own fields: ShowSetupDialog
 * and SyncServerSettingsAsync overwrite them and then persist them with SaveLocalConfig.
 * _loggedInEmail gates the server sync and the bet list. InitializeWebViewAsync creates the
 * WebView2 control, then wires navigation events that keep _isTaikenMode, the switch button and
 * the theme in step with the current URL. It also starts a 1.5 second timer that polls
 * CheckBetCompletionAsync.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http;

namespace caldaTix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Shows a gold "not logged in" marker when _loggedInEmail is null or empty, otherwise a
        /// green marker followed by the address.
        /// </summary>
        private void UpdateUserStatus()
        {
            if (string.IsNullOrEmpty(_loggedInEmail))
            {
                _lblUserBottom.Text = "● 未ログイン";
                _lblUserBottom.ForeColor = Color.Gold;
            }
            else
            {
                _lblUserBottom.Text = "● ログイン中: " + _loggedInEmail;
                _lblUserBottom.ForeColor = Color.FromArgb(46, 204, 113);
            }
        }

        private void ShowSetupDialog(bool isStartup)
        {
            // The current settings go into the form and are read back however the dialog was
            // closed, so every field takes whatever the form holds.
            using (SetupForm f = new SetupForm(_loggedInEmail, _notifyTarget, _notifyTiming, _notifyMethod, _lineUserId, _hideStartup, false, false))
            {
                f.Icon = this.Icon;
                f.ShowDialog(this);
                _loggedInEmail = f.LoggedInEmail;
                _notifyTarget = f.NotifyTarget;
                _notifyTiming = f.NotifyTiming;
                _notifyMethod = f.NotifyMethod;
                _lineUserId = f.LineUserId;
                _hideStartup = f.HideStartup;
                // Saves first, then refreshes the label and reloads the side panel for the
                // possibly changed account; the reload is not awaited.
                SaveLocalConfig();
                UpdateUserStatus();
                LoadSidePanelBetsAsync();
            }
        }

        private async Task SyncServerSettingsAsync()
        {
            // With no logged-in email there is no account to query, so the local settings stay as
            // they are.
            if (string.IsNullOrEmpty(_loggedInEmail)) return;
            try {
                string ver = SetupForm.GetCleanVersion();
                string reqUrl = $"{ServerUrl}/api/tuti/auth?email={Uri.EscapeDataString(_loggedInEmail)}&version={Uri.EscapeDataString(ver)}";
                string json = await _http.GetStringAsync(reqUrl);
                using JsonDocument doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("user", out JsonElement u)) {
                    // A field changes only when its key exists and holds a non-null string, so a
                    // JSON null keeps the current value.
                    if (u.TryGetProperty("notify_target", out var nt)) _notifyTarget = nt.GetString() ?? _notifyTarget;
                    if (u.TryGetProperty("notify_timing", out var nti)) _notifyTiming = nti.GetString() ?? _notifyTiming;
                    if (u.TryGetProperty("notify_method", out var nm)) _notifyMethod = nm.GetString() ?? _notifyMethod;
                    if (u.TryGetProperty("line_user_id", out var luid)) _lineUserId = luid.GetString() ?? _lineUserId;
                    // Settings are saved only when a "user" object came back; network, HTTP and
                    // parse errors fall into the empty catch and nothing is saved.
                    SaveLocalConfig();
                }
            } catch { }
        }

        private void ShowBetListDialog()
        {
            // The bet list needs an account, so a user who is not logged in gets the setup dialog
            // instead, and the list stays closed even if login succeeds there.
            if (string.IsNullOrEmpty(_loggedInEmail)) {
                MessageBox.Show("先に【設定画面】でアカウントのログインまたは登録を行ってください。", "未ログイン", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ShowSetupDialog(false);
                return;
            }
            using (BetListForm f = new BetListForm(_loggedInEmail))
            {
                f.Icon = this.Icon;
                f.ShowDialog(this);
                LoadSidePanelBetsAsync();
            }
        }

        private async Task InitializeWebViewAsync()
        {
            try
            {
                _txtStatus.Text = "状態: WebView2 初期化中...";
                _progressBar.Visible = true;
                _progressBar.Style = ProgressBarStyle.Marquee;
                _progressBar.MarqueeAnimationSpeed = 30;

                // The browser profile sits in a fixed folder under local app data, so cookies and
                // logins carry over between runs.
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "caldaTix", "WebView2Data");
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                // CoreWebView2 is null until this await completes, so the settings, zoom and event
                // handlers must come after it.
                await _webView.EnsureCoreWebView2Async(env);
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;

                ApplyZoom();

                _txtStatus.Text = "状態: 即PAT 接続完了";
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = 100;
                _progressBar.Visible = false;

                // Trial URLs are checked first, so a URL containing "taiken" selects trial mode
                // even on the production host. URLs matching neither test leave the mode
                // unchanged. The theme is redrawn only when the mode actually flips, for example
                // from true to false.
                Action<string> syncSiteMode = (uri) => {
                    if (string.IsNullOrEmpty(uri)) return;
                    if (uri.IndexOf("taiken", StringComparison.OrdinalIgnoreCase) >= 0 || uri.IndexOf("IPAT_TAIKEN", StringComparison.OrdinalIgnoreCase) >= 0) {
                        bool oldMode = _isTaikenMode;
                        _isTaikenMode = true;
                        if (_btnSwitchSite != null) { _btnSwitchSite.Text = "本番即PATを開く"; _btnSwitchSite.BackColor = Color.FromArgb(41, 128, 185); }
                        if (!oldMode) UpdateSiteTheme(true);
                    } else if (uri.IndexOf("ipat.jra.go.jp", StringComparison.OrdinalIgnoreCase) >= 0) {
                        bool oldMode = _isTaikenMode;
                        _isTaikenMode = false;
                        if (_btnSwitchSite != null) { _btnSwitchSite.Text = "体験サイトを開く"; _btnSwitchSite.BackColor = Color.FromArgb(142, 68, 173); }
                        if (oldMode) UpdateSiteTheme(false);
                    }
                };

                // Any change of the source URL re-runs the mode check, so the button and theme
                // follow the page shown.
                _webView.CoreWebView2.SourceChanged += (s, e) => {
                    syncSiteMode(_webView.Source?.ToString() ?? "");
                };

                _webView.CoreWebView2.NavigationStarting += (s, e) => {
                    syncSiteMode(e.Uri);
                    _txtStatus.Text = "読み込み中: " + e.Uri;
                    _progressBar.Visible = true;
                    _progressBar.Style = ProgressBarStyle.Marquee;
                    _progressBar.MarqueeAnimationSpeed = 30;
                };

                _webView.CoreWebView2.NavigationCompleted += (s, e) => {
                    syncSiteMode(_webView.Source?.ToString() ?? "");
                    _txtStatus.Text = "表示完了: " + _webView.Source.ToString();
                    _progressBar.Style = ProgressBarStyle.Continuous;
                    _progressBar.Value = 100;
                    _progressBar.Visible = false;

                    // 画面状態に合わせてテーマを更新
                    UpdateSiteTheme(_isTaikenMode);
                    
                    // Besides the timer, a bet check starts after every completed navigation,
                    // without being awaited.
                    CheckBetCompletionAsync();
                };

                // Ticks run on the UI thread every 1500 ms and poll for bet completion regardless
                // of navigation activity.
                _pollTimer = new System.Windows.Forms.Timer();
                _pollTimer.Interval = 1500;
                _pollTimer.Tick += async (s, e) => {
                    await CheckBetCompletionAsync();
                };
                _pollTimer.Start();

                // The first navigation starts only after the handlers are attached, so the initial
                // load also updates the status and mode.
                _webView.CoreWebView2.Navigate("https://www.ipat.jra.go.jp/");

                // サブ画面(YouTube)の初期化
                InitializeYoutubeWebViewAsync();

                // ここではネット待ちしないで読み込みます
                LoadSidePanelBetsAsync();
            }
            catch (Exception)
            {
                // Any exception in setup ends here with an error status and a hidden progress bar.
                // Handlers and the timer attached before the failure stay in place.
                _txtStatus.Text = "状態: エラー";
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = 0;
                _progressBar.Visible = false;
            }
        }
    }
}

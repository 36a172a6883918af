/*
 * A settings dialog for a notification account. It signs in to, registers with and saves settings
 * to one HTTP endpoint, and it shows each choice as a radio button or checkbox that mirrors a
 * public property. The constructor seeds the properties and then builds the controls from them.
 * After the form is shown, the server's stored settings are loaded for a signed-in user. Every
 * later change to a radio button or checkbox copies the controls back into the properties through
 * SyncPropertiesFromUI and saves them quietly. The shared _isUpdatingUI flag stops those handlers
 * from firing while code itself sets the controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace caldaTix
{
    /// <summary>
    /// Modal settings window. Its public properties hold the final choices after Close, because
    /// both closeButton and FormClosing copy the control states into them before the form goes
    /// away.
    /// </summary>
    public class SetupForm : Form
    {
        /// <summary>
        /// Control fields are nullable because they are only created in InitializeCustomComponents.
        /// The constructor runs that before anything else, which is why later code can use the
        /// null-forgiving operator on them.
        /// </summary>
        private Button? closeButton;
        private System.Windows.Forms.TextBox? txtEmail;
        private System.Windows.Forms.TextBox? txtPassword;
        private Button? btnShowPassword;
        private Button? btnLogin;
        private Button? btnRegister;

        /// <summary>
        /// Three radio groups whose checked button maps to a string: target "hit_only"/"all",
        /// timing "per_race"/"summary", method "mail"/"line"/"both".
        /// </summary>
        private RadioButton? rdoHitOnly;
        private RadioButton? rdoAll;
        private RadioButton? rdoPerRace;
        private RadioButton? rdoSummary;
        private RadioButton? rdoMethodMail;
        private RadioButton? rdoMethodLine;
        private RadioButton? rdoMethodBoth;
        private System.Windows.Forms.TextBox? txtLineUserId;
        private Button? btnSaveLineId;
        private Button? btnTestLine;

        private Button? btnSaveSettings;
        private Button? btnTestMail;

        private CheckBox? chkShowOnStartup;
        private CheckBox? chkUseRacingViewer;

        /// <summary>
        /// Set to true around programmatic changes to Checked, so the CheckedChanged handlers
        /// return at once instead of warning, reverting or auto-saving a value that code has just
        /// loaded.
        /// </summary>
        private bool _isUpdatingUI = false;

        /// <summary>
        /// The getters are public and the setters private, so the values only change inside this
        /// form: from the constructor, from server responses, or from SyncPropertiesFromUI.
        /// </summary>
        public string LoggedInEmail { get; private set; } = "";
        public string NotifyTarget { get; private set; } = "hit_only";
        public string NotifyTiming { get; private set; } = "per_race";
        public string NotifyMethod { get; private set; } = "mail";
        public string LineUserId { get; private set; } = "";
        /// <summary>
        /// True means the startup display is suppressed; it comes from the constructor and later
        /// from chkShowOnStartup.
        /// </summary>
        public bool HideStartup { get; private set; }
        public bool UseRacingViewer { get; private set; }
        /// <summary>
        /// Gate for the racing viewer option. When it is false, UseRacingViewer is forced to false
        /// everywhere it is assigned from outside data.
        /// </summary>
        public bool IsRacingViewerFeatureEnabled { get; private set; }

        private const string ServerUrl = "https://notify-server.example";

        /// <summary>
        /// One client is shared by every request. After 30 seconds a request throws, and each
        /// caller's catch block turns that into a message box, or ignores it in
        /// LoadServerSettingsAsync.
        /// </summary>
        private HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Empty or null arguments fall back to the defaults "hit_only", "per_race" and "mail", and
        /// a null LINE ID becomes "". For example, passing useRacingViewer true with the feature
        /// flag false still yields UseRacingViewer false.
        /// </summary>
        public SetupForm(string currentEmail, string currentTarget, string currentTiming, string currentMethod, string currentLineUserId, bool hideStartup, bool useRacingViewer = false, bool isRacingViewerFeatureEnabled = false)
        {
            LoggedInEmail = currentEmail;
            NotifyTarget = string.IsNullOrEmpty(currentTarget) ? "hit_only" : currentTarget;
            NotifyTiming = string.IsNullOrEmpty(currentTiming) ? "per_race" : currentTiming;
            NotifyMethod = string.IsNullOrEmpty(currentMethod) ? "mail" : currentMethod;
            LineUserId = currentLineUserId ?? "";
            HideStartup = hideStartup;
            IsRacingViewerFeatureEnabled = isRacingViewerFeatureEnabled;
            UseRacingViewer = isRacingViewerFeatureEnabled && useRacingViewer;

            // The controls must exist before UpdateUIState, which dereferences them with the
            // null-forgiving operator.
            InitializeCustomComponents();
            UpdateUIState();

            // The server refresh runs only after the window is visible, and only when an email was
            // passed in, so the form opens without waiting on the network.
            this.Shown += async (s, e) =>
            {
                if (!string.IsNullOrEmpty(LoggedInEmail))
                {
                    await LoadServerSettingsAsync();
                }
            };
        }

        /// <summary>
        /// Builds every control in code and places each by absolute pixel position. The radio and
        /// checkbox handlers are attached only after the initial Checked values are set, so
        /// building the form never triggers an auto-save.
        /// </summary>
        private void InitializeCustomComponents()
        {
            this.SuspendLayout();

            this.Font = new Font("メイリオ", 9F);
            this.BackColor = Color.FromArgb(44, 62, 80);
            this.Size = new Size(1120, 680);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            // The same version transform as GetCleanVersion. For example, "32.4.0+abc" in a 64-bit
            // process is shown as "64.4.0".
            string ver = Application.ProductVersion;
            if (ver.Contains("+")) ver = ver.Split('+')[0];
            if (Environment.Is64BitProcess && ver.StartsWith("32.")) ver = "64." + ver.Substring(3);
            this.Text = "かみのつうち（IPAT版）　設定画面 v" + ver;
            this.AutoScaleMode = AutoScaleMode.None;

            AppIconHelper.Apply(this);

            closeButton = CreateStyledButton("閉じる", Color.FromArgb(231, 76, 60));
            closeButton.Location = new Point(1000, 15);
            closeButton.Size = new Size(85, 36);
            // Copies the controls into the properties and, when signed in, awaits a silent save
            // whose result is ignored. Only then does it set DialogResult and close, so the save
            // finishes before the window disappears.
            closeButton.Click += async (s, e) =>
            {
                SyncPropertiesFromUI();
                if (!string.IsNullOrEmpty(LoggedInEmail))
                {
                    await SaveNotifySettingsInternalAsync(false);
                }
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            // Covers closes that bypass closeButton, such as the title-bar X, so the properties
            // still match the controls.
            this.FormClosing += (s, e) =>
            {
                SyncPropertiesFromUI();
            };
            this.Controls.Add(closeButton);

            // ① アカウント設定パネル
            var pnlAccount = CreateCard(15, 15, 1070, 195);

            var lblAccountTitle = new System.Windows.Forms.Label
            {
                Text = "①アカウント設定（即PAT通知アカウント）：",
                Font = new Font("メイリオ", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                Location = new Point(12, 10),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            var flpRegister = new FlowLayoutPanel
            {
                Location = new Point(12, 35),
                Size = new Size(700, 36),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            var lblRegisterPrefix = new System.Windows.Forms.Label
            {
                Text = "初めての方はID(メール)入力後",
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0),
                BackColor = Color.Transparent
            };
            btnRegister = CreateStyledButton("パスワード発行", Color.FromArgb(149, 165, 166));
            btnRegister.Size = new Size(135, 32);
            btnRegister.Margin = new Padding(6, 0, 6, 0);
            // Sends the email in the box to request a password; see RegisterAsync.
            btnRegister.Click += async (s, e) => await RegisterAsync();

            var lblRegisterSuffix = new System.Windows.Forms.Label
            {
                Text = "でパスワードをメール送付・即時発行",
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0),
                BackColor = Color.Transparent
            };
            flpRegister.Controls.AddRange(new Control[] { lblRegisterPrefix, btnRegister, lblRegisterSuffix });

            var lblEmail = new System.Windows.Forms.Label
            {
                Text = "　ID(e-mail):",
                Location = new Point(12, 80),
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = new Font("メイリオ", 9F, FontStyle.Bold)
            };
            txtEmail = new System.Windows.Forms.TextBox
            {
                Location = new Point(140, 77),
                Width = 260,
                Text = LoggedInEmail
            };

            var lblPass = new System.Windows.Forms.Label
            {
                Text = "　PW：",
                Location = new Point(12, 120),
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = new Font("メイリオ", 9F, FontStyle.Bold)
            };
            txtPassword = new System.Windows.Forms.TextBox
            {
                Location = new Point(140, 117),
                Width = 170,
                PasswordChar = '*'
            };

            btnShowPassword = CreateStyledButton("表示", Color.FromArgb(149, 165, 166));
            btnShowPassword.Location = new Point(320, 115);
            btnShowPassword.Size = new Size(60, 32);
            // PasswordChar '\0' turns masking off, so each click switches between masked and plain
            // text and swaps the button caption to match.
            btnShowPassword.Click += (s, e) =>
            {
                if (txtPassword.PasswordChar == '*')
                {
                    txtPassword.PasswordChar = '\0';
                    btnShowPassword.Text = "隠す";
                }
                else
                {
                    txtPassword.PasswordChar = '*';
                    btnShowPassword.Text = "表示";
                }
            };

            btnLogin = CreateStyledButton("ログイン", Color.FromArgb(46, 204, 113));
            btnLogin.Location = new Point(390, 115);
            btnLogin.Size = new Size(110, 32);
            // One button does both jobs. Logout only clears the local email and password and then
            // refreshes the controls; no request is sent, and the LINE ID and notification choices
            // stay as they were.
            btnLogin.Click += async (s, e) =>
            {
                if (string.IsNullOrEmpty(LoggedInEmail))
                {
                    await DoLoginAsync();
                }
                else
                {
                    LoggedInEmail = "";
                    txtPassword.Text = "";
                    MessageBox.Show("ログアウトしました。", "かみのつうち");
                    UpdateUIState();
                }
            };

            // txtEmail needs the null-forgiving operator here because the field is nullable, even
            // though it was created just above.
            pnlAccount.Controls.AddRange(new Control[] { lblAccountTitle, flpRegister, lblEmail, txtEmail!, lblPass, txtPassword, btnShowPassword, btnLogin });
            // This final window height replaces the size set at the top of the method and leaves
            // room for the checkbox row at y=608.
            this.Size = new Size(1120, 710);

            // ③ LINE通知設定セクション
            var pnlLine = CreateCard(15, 425, 1070, 172);

            var lblLineTitle = new System.Windows.Forms.Label
            {
                Text = "③LINE通知設定：",
                Font = new Font("メイリオ", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                Location = new Point(12, 10),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            var lblLineStep1 = new System.Windows.Forms.Label
            {
                Text = "【手順1】スマホのLINEで公式アカウント「かみのつうち」を友だち追加します (ID検索: @exampleid )",
                Location = new Point(20, 36),
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(41, 128, 185),
                Font = new Font("メイリオ", 8.5F, FontStyle.Bold)
            };

            var btnOpenFriend = CreateStyledButton("友だち追加ページを開く", Color.FromArgb(52, 152, 219));
            btnOpenFriend.Location = new Point(780, 32);
            btnOpenFriend.Size = new Size(180, 26);
            btnOpenFriend.Font = new Font("メイリオ", 8F, FontStyle.Bold);
            btnOpenFriend.Click += (s, e) =>
            {
                // Opens the page in the default browser through the shell; any failure to launch
                // is swallowed.
                try { Process.Start(new ProcessStartInfo("https://line.me/R/ti/p/@exampleid") { UseShellExecute = true }); } catch { }
            };

            var lblLineStep2 = new System.Windows.Forms.Label
            {
                Text = "【手順2】友だち追加後、トーク画面で一言「ID」と送信すると、あなたの【Uから始まる33桁の固有ID】が自動返信されます。",
                Location = new Point(20, 64),
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(60, 60, 60),
                Font = new Font("メイリオ", 8.5F)
            };

            var lblLineStep3 = new System.Windows.Forms.Label
            {
                Text = "【手順3】返信された33桁のIDをコピーし、下の「LINEユーザーID」欄に貼り付けて「LINEテスト通知」を押してください。",
                Location = new Point(20, 94),
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(60, 60, 60),
                Font = new Font("メイリオ", 8.5F)
            };

            var lblLineIdTitle = new System.Windows.Forms.Label
            {
                Text = "LINE ユーザーID:",
                Location = new Point(20, 128),
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = new Font("メイリオ", 9F, FontStyle.Bold)
            };
            // The box starts with the stored ID, but typing here does not change LineUserId; only
            // SaveLineUserIdAsync or a server load does.
            txtLineUserId = new System.Windows.Forms.TextBox
            {
                Location = new Point(160, 125),
                Width = 440,
                Text = LineUserId
            };

            btnSaveLineId = CreateStyledButton("LINEユーザーIDを保存", Color.FromArgb(230, 126, 34));
            btnSaveLineId.Location = new Point(615, 123);
            btnSaveLineId.Size = new Size(185, 32);
            btnSaveLineId.Click += async (s, e) => await SaveLineUserIdAsync();

            btnTestLine = CreateStyledButton("LINEテスト通知", Color.FromArgb(46, 204, 113));
            btnTestLine.Location = new Point(810, 123);
            btnTestLine.Size = new Size(160, 32);
            btnTestLine.Click += async (s, e) => await SendTestLineAsync();

            pnlLine.Controls.AddRange(new Control[]
            {
                lblLineTitle, lblLineStep1, btnOpenFriend, lblLineStep2, lblLineStep3,
                lblLineIdTitle, txtLineUserId!, btnSaveLineId, btnTestLine
            });

            // Conditions card sits between the account and LINE cards.
            var pnlCondition = CreateCard(15, 225, 1070, 190);

            var lblCondTitle = new System.Windows.Forms.Label
            {
                Text = "②通知条件の設定：",
                Font = new Font("メイリオ", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                Location = new Point(12, 10),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            var gbMethod = new GroupBox
            {
                Text = "【通知方法】",
                Font = new Font("メイリオ", 9F, FontStyle.Bold),
                Location = new Point(20, 38),
                Size = new Size(320, 85),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(44, 62, 80)
            };
            rdoMethodMail = new RadioButton { Text = "メールで通知", Location = new Point(15, 24), AutoSize = true, Font = new Font("メイリオ", 9F) };
            rdoMethodLine = new RadioButton { Text = "LINEで通知", Location = new Point(15, 52), AutoSize = true, Font = new Font("メイリオ", 9F) };
            rdoMethodBoth = new RadioButton { Text = "メールとLINE両方", Location = new Point(150, 24), AutoSize = true, Font = new Font("メイリオ", 9F) };
            
            // LINE or both is only preselected when a LINE ID is already known; otherwise mail is
            // checked whatever NotifyMethod says. For example, "line" with an empty ID shows mail.
            if (NotifyMethod == "line" && !string.IsNullOrWhiteSpace(LineUserId)) rdoMethodLine.Checked = true;
            else if (NotifyMethod == "both" && !string.IsNullOrWhiteSpace(LineUserId)) rdoMethodBoth.Checked = true;
            else rdoMethodMail.Checked = true;
            
            gbMethod.Controls.AddRange(new Control[] { rdoMethodMail, rdoMethodLine, rdoMethodBoth });

            var gbType = new GroupBox
            {
                Text = "【通知対象】",
                Font = new Font("メイリオ", 9F, FontStyle.Bold),
                Location = new Point(355, 38),
                Size = new Size(340, 85),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(44, 62, 80)
            };
            rdoHitOnly = new RadioButton { Text = "的中レースのみ", Location = new Point(15, 24), AutoSize = true, Font = new Font("メイリオ", 9F) };
            rdoAll = new RadioButton { Text = "不適中レース含む", Location = new Point(15, 52), AutoSize = true, Font = new Font("メイリオ", 9F) };
            // Any target other than "all" shows as hit-only.
            if (NotifyTarget == "all") rdoAll.Checked = true;
            else rdoHitOnly.Checked = true;
            gbType.Controls.AddRange(new Control[] { rdoHitOnly, rdoAll });

            var gbTiming = new GroupBox
            {
                Text = "【送信単位】",
                Font = new Font("メイリオ", 9F, FontStyle.Bold),
                Location = new Point(710, 38),
                Size = new Size(340, 85),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(44, 62, 80)
            };
            rdoPerRace = new RadioButton { Text = "レースごと速報", Location = new Point(15, 24), AutoSize = true, Font = new Font("メイリオ", 9F) };
            rdoSummary = new RadioButton { Text = "全レースまとめて (一括送信)", Location = new Point(15, 52), AutoSize = true, Font = new Font("メイリオ", 9F) };
            // Any timing other than "summary" shows as per-race.
            if (NotifyTiming == "summary") rdoSummary.Checked = true;
            else rdoPerRace.Checked = true;
            gbTiming.Controls.AddRange(new Control[] { rdoPerRace, rdoSummary });

            // One handler serves all seven radio buttons and auto-saves each user change when
            // signed in.
            EventHandler onRadioChanged = async (s, e) =>
            {
                if (_isUpdatingUI) return;

                // Switching a radio fires CheckedChanged on both the button being cleared and the
                // one being checked; ignoring the cleared one keeps a switch to one save.
                if (s is RadioButton rdo && !rdo.Checked) return;

                // The test uses the saved LineUserId, not the text box, so an ID that has been
                // typed but not saved still blocks LINE delivery.
                if (rdoMethodLine.Checked || rdoMethodBoth.Checked)
                {
                    if (string.IsNullOrWhiteSpace(LineUserId))
                    {
                        MessageBox.Show("LINE通知を利用するには、先に④で【LINEユーザーID】を入力して「LINEユーザーIDを保存」ボタンを押してください。\n\n※公式アカウントに「ID」と送信すると33桁のIDが届きます。", "LINEユーザーID未保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Reverting to mail under the flag keeps this handler from re-entering for
                        // the programmatic change. The return then skips saving, so the server
                        // keeps its previous method.
                        _isUpdatingUI = true;
                        rdoMethodMail.Checked = true;
                        _isUpdatingUI = false;
                        txtLineUserId?.Focus();
                        return;
                    }
                }

                // Only reached for an allowed selection; the quiet save shows no message and its
                // result is ignored.
                SyncPropertiesFromUI();
                if (!string.IsNullOrEmpty(LoggedInEmail))
                {
                    await SaveNotifySettingsInternalAsync(false);
                }
            };
            rdoMethodMail.CheckedChanged += onRadioChanged;
            rdoMethodLine.CheckedChanged += onRadioChanged;
            rdoMethodBoth.CheckedChanged += onRadioChanged;
            rdoHitOnly.CheckedChanged += onRadioChanged;
            rdoAll.CheckedChanged += onRadioChanged;
            rdoPerRace.CheckedChanged += onRadioChanged;
            rdoSummary.CheckedChanged += onRadioChanged;

            btnSaveSettings = CreateStyledButton("通知設定を保存", Color.FromArgb(230, 126, 34));
            btnSaveSettings.Location = new Point(340, 138);
            btnSaveSettings.Size = new Size(180, 36);
            // Explicit save with visible success or error messages, unlike the quiet auto-saves.
            btnSaveSettings.Click += async (s, e) => await SaveNotifySettingsAsync();

            btnTestMail = CreateStyledButton("テストメール送信", Color.FromArgb(52, 152, 219));
            btnTestMail.Location = new Point(540, 138);
            btnTestMail.Size = new Size(180, 36);
            // Test mail uses the current radio choices; see SendTestMailAsync.
            btnTestMail.Click += async (s, e) => await SendTestMailAsync();

            pnlCondition.Controls.AddRange(new Control[] { lblCondTitle, gbMethod, gbType, gbTiming, btnSaveSettings, btnTestMail });

            // 共通オプション
            chkShowOnStartup = new CheckBox
            {
                Text = "この画面を起動時に表示しない",
                Location = new Point(20, 608),
                AutoSize = true,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("メイリオ", 9.5F, FontStyle.Bold),
                Checked = HideStartup
            };

            chkUseRacingViewer = new CheckBox
            {
                Text = "JRAレーシングビュアー連携を有効にする",
                Location = new Point(320, 608),
                AutoSize = true,
                ForeColor = Color.FromArgb(255, 215, 0),
                BackColor = Color.Transparent,
                Font = new Font("メイリオ", 9F, FontStyle.Bold),
                Checked = UseRacingViewer
            };
            // Saves the racing viewer choice immediately when signed in, unless the feature flag
            // refuses it.
            chkUseRacingViewer.CheckedChanged += async (s, e) =>
            {
                if (_isUpdatingUI) return;
                // With the feature disabled, a user tick is undone under the flag before the
                // notice appears, so the box never stays checked and nothing is saved.
                if (!IsRacingViewerFeatureEnabled && chkUseRacingViewer.Checked)
                {
                    _isUpdatingUI = true;
                    chkUseRacingViewer.Checked = false;
                    _isUpdatingUI = false;
                    MessageBox.Show("JRAレーシングビュアー連携機能は、後日バージョンアップで対応予定です。", "JRAレーシングビュアー連携", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                SyncPropertiesFromUI();
                if (!string.IsNullOrEmpty(LoggedInEmail))
                {
                    await SaveNotifySettingsInternalAsync(false);
                }
            };

            // Top-level controls are added last; SuspendLayout and ResumeLayout around the whole
            // build keep layout from running once per control.
            this.Controls.AddRange(new Control[] { pnlAccount, pnlCondition, pnlLine, chkShowOnStartup, chkUseRacingViewer });

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Reflects sign-in state: while signed in the email, password and register controls are
        /// locked and the login button reads as logout.
        /// </summary>
        private void UpdateUIState()
        {
            bool isLoggedIn = !string.IsNullOrEmpty(LoggedInEmail);
            txtEmail!.Enabled = !isLoggedIn;
            txtPassword!.Enabled = !isLoggedIn;
            btnRegister!.Enabled = !isLoggedIn;
            btnLogin!.Text = isLoggedIn ? "ログアウト" : "ログイン";

            if (isLoggedIn)
            {
                txtEmail.Text = LoggedInEmail;
                // A fixed row of asterisks stands in for the password; the real password is never
                // kept after login.
                txtPassword.Text = "*********";
            }
            else
            {
                txtPassword.Text = "";
            }
        }

        /// <summary>
        /// Requests a new password for the typed email. The only input check is a non-empty value
        /// containing '@'.
        /// </summary>
        private async Task RegisterAsync()
        {
            string email = txtEmail!.Text.Trim();
            if (string.IsNullOrEmpty(email) || !email.Contains("@"))
            {
                MessageBox.Show("有効なメールアドレスを入力してください。", "入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button is disabled for the duration of the request so repeated clicks cannot
            // send duplicate requests; the finally block re-enables it.
            btnRegister!.Enabled = false;
            try
            {
                var payload = new { action = "issue_password", email = email };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var res = await _http.PostAsync(ServerUrl + "/api/tuti/auth", content);
                // The body is parsed as JSON before the status is checked, so a response that is
                // not JSON throws and is reported as a communication error.
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                if (res.IsSuccessStatusCode)
                {
                    txtPassword!.Text = "";
                    txtPassword.Focus();
                    MessageBox.Show("ご入力いただいたメールアドレス宛にパスワードを送信しました！\n\n【メールアドレスの到達確認】\nメールボックス（迷惑メールフォルダ等も含む）をご確認のうえ、届いたパスワードを「PW」欄に入力して「ログイン」を押してください。", "メール送信完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    string msg = "発行に失敗しました";
                    // A server "message" string replaces the default error text when present; a
                    // JSON null keeps the default.
                    if (doc.RootElement.TryGetProperty("message", out var msgProp)) msg = msgProp.GetString() ?? msg;
                    MessageBox.Show(msg, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex) { MessageBox.Show("通信エラー: " + ex.Message); }
            finally { btnRegister.Enabled = true; }
        }

        /// <summary>
        /// Cuts any "+" build suffix and, in a 64-bit process, swaps a leading "32." for "64.". For
        /// example, "32.1.2+xyz" becomes "64.1.2", while in a 32-bit process it becomes "32.1.2".
        /// </summary>
        public static string GetCleanVersion()
        {
            string ver = Application.ProductVersion;
            if (ver.Contains("+")) ver = ver.Split('+')[0];
            if (Environment.Is64BitProcess && ver.StartsWith("32.")) ver = "64." + ver.Substring(3);
            return ver;
        }

        /// <summary>
        /// Signs in with the trimmed email and password plus the client version. On success it
        /// loads the user's stored settings into both the properties and the controls.
        /// </summary>
        private async Task DoLoginAsync()
        {
            string email = txtEmail!.Text.Trim();
            string pass = txtPassword!.Text.Trim();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pass))
            {
                MessageBox.Show("メールアドレスとパスワードを入力してください。", "入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button is disabled until the finally block so a second login cannot start
            // mid-request.
            btnLogin!.Enabled = false;
            try
            {
                string clientVer = GetCleanVersion();
                var payload = new { action = "login", email = email, password = pass, version = clientVer };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var res = await _http.PostAsync(ServerUrl + "/api/tuti/auth", content);
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                if (res.IsSuccessStatusCode)
                {
                    // The email is stored before the settings are applied, but UpdateUIState runs
                    // only after the success message, so the inputs lock at that point.
                    LoggedInEmail = email;
                    var root = doc.RootElement;
                    if (root.TryGetProperty("user", out var user))
                    {
                        // Each field is applied only when present, and missing fields keep their
                        // current values. line_user_id is applied before notify_method, so the
                        // LINE/both choice is judged against the ID just loaded.
                        _isUpdatingUI = true;
                        if (user.TryGetProperty("line_user_id", out var lid)) { LineUserId = lid.GetString() ?? ""; txtLineUserId!.Text = LineUserId; }
                        // A JSON null gives GetString() a null, which falls back to the default;
                        // any other non-string value throws and ends in the communication-error
                        // message.
                        if (user.TryGetProperty("notify_target", out var tgt)) { NotifyTarget = tgt.GetString() ?? "hit_only"; if (NotifyTarget == "all") rdoAll!.Checked = true; else rdoHitOnly!.Checked = true; }
                        if (user.TryGetProperty("notify_timing", out var tim)) { NotifyTiming = tim.GetString() ?? "per_race"; if (NotifyTiming == "summary") rdoSummary!.Checked = true; else rdoPerRace!.Checked = true; }
                        if (user.TryGetProperty("notify_method", out var met))
                        {
                            NotifyMethod = met.GetString() ?? "mail";
                            // The same rule as at construction: LINE or both is honoured only when
                            // a LINE ID is present, and otherwise mail is checked.
                            if (NotifyMethod == "line" && !string.IsNullOrWhiteSpace(LineUserId)) rdoMethodLine!.Checked = true;
                            else if (NotifyMethod == "both" && !string.IsNullOrWhiteSpace(LineUserId)) rdoMethodBoth!.Checked = true;
                            else rdoMethodMail!.Checked = true;
                        }
                        // Cleared only after every radio is set, so none of the programmatic
                        // changes triggered an auto-save.
                        _isUpdatingUI = false;
                    }
                    MessageBox.Show("ログインに成功しました！", "ログイン完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    UpdateUIState();
                }
                else
                {
                    string msg = "ログインに失敗しました";
                    if (doc.RootElement.TryGetProperty("message", out var msgProp)) msg = msgProp.GetString() ?? msg;
                    MessageBox.Show(msg, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex) { MessageBox.Show("通信エラー: " + ex.Message); }
            finally { btnLogin!.Enabled = true; }
        }

        /// <summary>
        /// Copies control state into the properties. The null checks let it run before the controls
        /// exist without throwing, and then the property values are left unchanged.
        /// </summary>
        private void SyncPropertiesFromUI()
        {
            if (rdoHitOnly != null && rdoAll != null)
                NotifyTarget = rdoHitOnly.Checked ? "hit_only" : "all";

            if (rdoPerRace != null && rdoSummary != null)
                NotifyTiming = rdoPerRace.Checked ? "per_race" : "summary";

            if (rdoMethodMail != null && rdoMethodLine != null && rdoMethodBoth != null)
                NotifyMethod = rdoMethodMail.Checked ? "mail" : (rdoMethodLine.Checked ? "line" : "both");

            if (chkShowOnStartup != null)
                HideStartup = chkShowOnStartup.Checked;

            if (chkUseRacingViewer != null)
                UseRacingViewer = chkUseRacingViewer.Checked;
        }

        /// <summary>
        /// Fetches the stored settings for the signed-in email and applies them the same way as a
        /// login response. Any failure, including network errors, bad JSON or wrong value types, is
        /// swallowed, and the constructor's values stay.
        /// </summary>
        private async Task LoadServerSettingsAsync()
        {
            if (string.IsNullOrEmpty(LoggedInEmail)) return;
            try
            {
                string clientVer = GetCleanVersion();
                // The email and version are escaped so characters such as '+' or '@' survive in
                // the query string.
                var url = $"{ServerUrl}/api/tuti/auth?email={Uri.EscapeDataString(LoggedInEmail)}&version={Uri.EscapeDataString(clientVer)}";
                var jsonStr = await _http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(jsonStr);
                var root = doc.RootElement;
                if (root.TryGetProperty("user", out var user))
                {
                    // The flag suppresses every handler while the loaded values are written into
                    // the controls, including the racing viewer checkbox.
                    _isUpdatingUI = true;
                    if (user.TryGetProperty("line_user_id", out var lid)) { LineUserId = lid.GetString() ?? ""; txtLineUserId!.Text = LineUserId; }
                    if (user.TryGetProperty("notify_target", out var tgt)) { NotifyTarget = tgt.GetString() ?? "hit_only"; if (NotifyTarget == "all") rdoAll!.Checked = true; else rdoHitOnly!.Checked = true; }
                    if (user.TryGetProperty("notify_timing", out var tim)) { NotifyTiming = tim.GetString() ?? "per_race"; if (NotifyTiming == "summary") rdoSummary!.Checked = true; else rdoPerRace!.Checked = true; }
                    if (user.TryGetProperty("notify_method", out var met))
                    {
                        NotifyMethod = met.GetString() ?? "mail";
                        if (NotifyMethod == "line" && !string.IsNullOrWhiteSpace(LineUserId)) rdoMethodLine!.Checked = true;
                        else if (NotifyMethod == "both" && !string.IsNullOrWhiteSpace(LineUserId)) rdoMethodBoth!.Checked = true;
                        else rdoMethodMail!.Checked = true;
                    }
                    if (user.TryGetProperty("use_racing_viewer", out var viewer))
                    {
                        // GetBoolean throws on a non-boolean value; the outer catch absorbs it.
                        // The feature flag still overrides a true value from the server.
                        UseRacingViewer = IsRacingViewerFeatureEnabled && viewer.GetBoolean();
                        if (chkUseRacingViewer != null) chkUseRacingViewer.Checked = UseRacingViewer;
                    }
                    _isUpdatingUI = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Blank input counts as valid; anything else must be 'U' plus exactly 32 hex digits, 33
        /// characters in all, after trimming.
        /// </summary>
        private static bool IsValidLineUserId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return true; // 空はOK（解除）
            return System.Text.RegularExpressions.Regex.IsMatch(id.Trim(), "^U[0-9a-fA-F]{32}$");
        }

        /// <summary>
        /// Shared save path. It returns true only for a success status, and with showSuccessMsg
        /// false it fails silently, which is how the auto-saves call it.
        /// </summary>
        public async Task<bool> SaveNotifySettingsInternalAsync(bool showSuccessMsg)
        {
            if (string.IsNullOrEmpty(LoggedInEmail))
            {
                if (showSuccessMsg) MessageBox.Show("設定を保存するには先にログインしてください。", "未ログイン", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Syncs first, so callers need not; the payload always reflects the controls at this
            // moment.
            SyncPropertiesFromUI();

            // The ID is validated whenever LINE is involved or an ID exists. A blank ID still
            // passes because IsValidLineUserId accepts it.
            if ((NotifyMethod == "line" || NotifyMethod == "both" || !string.IsNullOrEmpty(LineUserId)))
            {
                if (!IsValidLineUserId(LineUserId))
                {
                    if (showSuccessMsg)
                    {
                        MessageBox.Show("【LINEユーザーIDのエラー】\n\nLINEユーザーIDは「U」から始まる33桁の英数字を入力してください。\n（例: U1234567890abcdef1234567890abcdef）\n\n※友だち検索用のID（アカウント名）ではありません。\n公式アカウントに「ID」と送信して届いた33桁のIDを貼り付けてください。", "LINEユーザーID入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtLineUserId?.Focus();
                    }
                    return false;
                }
            }

            try
            {
                // Every setting is sent together, so each save overwrites the whole stored set,
                // not only the changed field.
                var updatePayload = new { action = "update_settings", email = LoggedInEmail, notify_target = NotifyTarget, notify_timing = NotifyTiming, notify_method = NotifyMethod, line_user_id = LineUserId, use_racing_viewer = UseRacingViewer };
                var uContent = new StringContent(JsonSerializer.Serialize(updatePayload), Encoding.UTF8, "application/json");
                var uRes = await _http.PostAsync(ServerUrl + "/api/tuti/auth", uContent);
                if (uRes.IsSuccessStatusCode)
                {
                    if (showSuccessMsg) MessageBox.Show("通知条件およびLINE設定をサーバーに保存しました！", "保存完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
                else
                {
                    if (showSuccessMsg) MessageBox.Show("設定の保存に失敗しました。");
                    return false;
                }
            }
            catch (Exception ex) 
            { 
                if (showSuccessMsg) MessageBox.Show("通信エラー: " + ex.Message); 
                return false;
            }
        }

        /// <summary>
        /// Visible save: the button is disabled during the call and re-enabled in finally even if
        /// the save throws.
        /// </summary>
        private async Task SaveNotifySettingsAsync()
        {
            btnSaveSettings!.Enabled = false;
            try 
            { 
                await SaveNotifySettingsInternalAsync(true); 
            }
            finally 
            { 
                btnSaveSettings.Enabled = true; 
            }
        }

        /// <summary>
        /// Saves the typed LINE ID together with the current notification choices in one update
        /// request, and only when signed in.
        /// </summary>
        private async Task SaveLineUserIdAsync()
        {
            if (string.IsNullOrEmpty(LoggedInEmail))
            {
                MessageBox.Show("設定を保存するには先にログインしてください。", "未ログイン", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string lineId = txtLineUserId!.Text.Trim();
            // The regex is applied directly here instead of through IsValidLineUserId, so a blank
            // box is rejected and this button cannot clear the ID.
            if (!System.Text.RegularExpressions.Regex.IsMatch(lineId, "^U[0-9a-fA-F]{32}$"))
            {
                MessageBox.Show("【LINEユーザーIDのエラー】\n\nLINEユーザーIDは「U」から始まる33桁の英数字（例: U1234567890abcdef1234567890abcdef）を入力してください。\n\n※友だち検索用のID（アカウント名）ではありません。\n公式アカウントに「ID」と送信して届いた33桁のIDを貼り付けてください。", "LINEユーザーID入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtLineUserId.Focus();
                return;
            }
            btnSaveLineId!.Enabled = false;
            try
            {
                // The property takes the new ID before the request, so LineUserId keeps it even
                // when the server rejects the save.
                LineUserId = lineId;
                SyncPropertiesFromUI();
                var payload = new { action = "update_settings", email = LoggedInEmail, notify_target = NotifyTarget, notify_timing = NotifyTiming, notify_method = NotifyMethod, line_user_id = LineUserId, use_racing_viewer = UseRacingViewer };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var res = await _http.PostAsync(ServerUrl + "/api/tuti/auth", content);
                if (res.IsSuccessStatusCode)
                {
                    MessageBox.Show("LINEユーザーIDを保存しました！", "保存完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("LINEユーザーIDの保存に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("通信エラー: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnSaveLineId.Enabled = true;
            }
        }

        /// <summary>
        /// Sends a test LINE message to the ID currently in the box, validated with the same rule
        /// as saving, after rejecting an empty box.
        /// </summary>
        private async Task SendTestLineAsync()
        {
            string lineId = txtLineUserId!.Text.Trim();
            if (string.IsNullOrEmpty(lineId))
            {
                MessageBox.Show("LINE ユーザーIDを入力してください。\n\n※公式アカウントに「ID」と送信すると33桁のIDが届きます。", "LINE ID未入力", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!IsValidLineUserId(lineId))
            {
                MessageBox.Show("【LINEユーザーIDのエラー】\n\nLINEユーザーIDは「U」から始まる33桁の英数字を入力してください。\n（例: U1234567890abcdef1234567890abcdef）\n\n※友だち検索用のID（アカウント名）ではありません。\n公式アカウントに「ID」と送信して届いた33桁のIDを貼り付けてください。", "LINEユーザーID入力エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtLineUserId.Focus();
                return;
            }

            btnTestLine!.Enabled = false;
            try
            {
                // Only these three properties are refreshed from the radios; the payload sends no
                // method, but the property keeps the new value.
                NotifyTarget = rdoHitOnly!.Checked ? "hit_only" : "all";
                NotifyTiming = rdoPerRace!.Checked ? "per_race" : "summary";
                NotifyMethod = rdoMethodMail!.Checked ? "mail" : (rdoMethodLine!.Checked ? "line" : "both");
                
                // The test payload uses the typed lineId rather than the saved LineUserId.
                var testPayload = new 
                { 
                    action = "send_test_line", 
                    email = LoggedInEmail, 
                    line_user_id = lineId,
                    notify_target = NotifyTarget,
                    notify_timing = NotifyTiming,
                    use_racing_viewer = UseRacingViewer
                };
                var tContent = new StringContent(JsonSerializer.Serialize(testPayload), Encoding.UTF8, "application/json");
                var tRes = await _http.PostAsync(ServerUrl + "/api/tuti/auth", tContent);
                // As in RegisterAsync, a body that is not JSON throws before the status is checked
                // and ends in the communication-error message.
                using var doc = JsonDocument.Parse(await tRes.Content.ReadAsStringAsync());

                if (tRes.IsSuccessStatusCode)
                {
                    MessageBox.Show("【LINEテスト通知を送信しました！】\n\nスマホのLINEアプリをご確認ください。", "LINEテスト送信成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    string msg = "LINE通知の送信に失敗しました";
                    if (doc.RootElement.TryGetProperty("message", out var pMsg)) msg = pMsg.GetString() ?? msg;
                    MessageBox.Show(msg, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("通信エラー: " + ex.Message);
            }
            finally
            {
                btnTestLine.Enabled = true;
            }
        }

        /// <summary>
        /// Sends a test mail to the signed-in address using the current target and timing choices.
        /// </summary>
        private async Task SendTestMailAsync()
        {
            if (string.IsNullOrEmpty(LoggedInEmail))
            {
                MessageBox.Show("テストメールを送信するには先にログインしてください。", "未ログイン", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnTestMail!.Enabled = false;
            try
            {
                // Target and timing are read straight from the radios; the method and the other
                // properties are left as they were.
                NotifyTarget = rdoHitOnly!.Checked ? "hit_only" : "all";
                NotifyTiming = rdoPerRace!.Checked ? "per_race" : "summary";

                var testPayload = new
                {
                    action = "send_test_mail",
                    email = LoggedInEmail,
                    notify_target = NotifyTarget,
                    notify_timing = NotifyTiming,
                    use_racing_viewer = UseRacingViewer
                };
                var tContent = new StringContent(JsonSerializer.Serialize(testPayload), Encoding.UTF8, "application/json");
                var tRes = await _http.PostAsync(ServerUrl + "/api/tuti/auth", tContent);
                using var doc = JsonDocument.Parse(await tRes.Content.ReadAsStringAsync());

                // The server message is read before the status check and is empty when absent or
                // null; an empty value falls back to a fixed error text.
                string msg = doc.RootElement.TryGetProperty("message", out var pMsg) ? (pMsg.GetString() ?? "") : "";

                if (tRes.IsSuccessStatusCode)
                {
                    // Anything other than "per_race" is labelled as summary, and anything other
                    // than "hit_only" as including misses.
                    string tLabel = NotifyTiming == "per_race" ? "【レースごと速報】" : "【全レースまとめて】";
                    string cLabel = NotifyTarget == "hit_only" ? "【的中レースのみ】" : "【不適中レース含む】";
                    MessageBox.Show($"現在の設定内容に基づき、テストメールを送信しました！\n\n" +
                        $"・送信先: {LoggedInEmail}\n" +
                        $"・条件: {cLabel} / {tLabel}\n\n" +
                        $"メールボックス（迷惑メールフォルダ等も含む）をご確認ください。", 
                        "テストメール送信完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(string.IsNullOrEmpty(msg) ? "テストメールの送信に失敗しました。" : msg, "送信エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("通信エラー: " + ex.Message);
            }
            finally
            {
                btnTestMail.Enabled = true;
            }
        }

        /// <summary>
        /// Makes a panel that paints itself with rounded corners of diameter 10 and clips its own
        /// region to that shape.
        /// </summary>
        private Panel CreateCard(int x, int y, int w, int h)
        {
            var p = new Panel
            {
                BackColor = Color.FromArgb(255, 255, 230),
                Location = new Point(x, y),
                Size = new Size(w, h)
            };
            // The captured size is per panel, so the region is rebuilt only when that panel's size
            // changes rather than on every repaint.
            Size regionSize = Size.Empty;
            p.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int r = 10;
                using (var path = new GraphicsPath())
                {
                    path.AddArc(0, 0, r, r, 180, 90);
                    // The right and bottom arcs are offset by an extra pixel (r + 1) so the curve
                    // stays inside the client area, whose last pixel is Width - 1.
                    path.AddArc(p.Width - r - 1, 0, r, r, 270, 90);
                    path.AddArc(p.Width - r - 1, p.Height - r - 1, r, r, 0, 90);
                    path.AddArc(0, p.Height - r - 1, r, r, 90, 90);
                    path.CloseAllFigures();
                    // 大きさが変わったときだけ切り抜きを作り直し、古いものは捨てる
                    if (p.Size != regionSize)
                    {
                        // The old region is disposed only after the new one is assigned, so the
                        // control never refers to a disposed region.
                        var oldRegion = p.Region;
                        p.Region = new Region(path);
                        oldRegion?.Dispose();
                        regionSize = p.Size;
                    }
                    using (var b = new SolidBrush(p.BackColor)) g.FillPath(b, path);
                }
            };
            return p;
        }

        /// <summary>
        /// Makes a flat, borderless button whose Paint handler draws a rounded gradient face, an
        /// outline and centred text over the default drawing.
        /// </summary>
        private Button CreateStyledButton(string text, Color baseColor)
        {
            var btn = new Button
            {
                Text = text,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("メイリオ", 9F, FontStyle.Bold),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            // With the border size at 0 and a transparent back colour, the default face stays out
            // of the way of the custom drawing.
            btn.FlatAppearance.BorderSize = 0;
            btn.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The 1-pixel inset and the width minus 3 keep the 1.5-pixel outline inside the
                // button; a 100x32 button gives a 97x29 rectangle starting at (1,1).
                var r = new Rectangle(1, 1, btn.Width - 3, btn.Height - 3);
                int br = 10;
                using (var path = new GraphicsPath())
                {
                    path.AddArc(r.X, r.Y, br, br, 180, 90);
                    path.AddArc(r.Right - br, r.Y, br, br, 270, 90);
                    path.AddArc(r.Right - br, r.Bottom - br, br, br, 0, 90);
                    path.AddArc(r.X, r.Bottom - br, br, br, 90, 90);
                    path.CloseAllFigures();
                    // Enabled buttons blend from a lighter to a darker shade of baseColor, top to
                    // bottom; disabled ones use fixed greys, which is how disabling during
                    // requests shows.
                    Color c1 = btn.Enabled ? ControlPaint.Light(baseColor, 0.5f) : Color.FromArgb(240, 240, 240);
                    Color c2 = btn.Enabled ? ControlPaint.Dark(baseColor, 0.2f) : Color.FromArgb(200, 200, 200);
                    using (var b = new LinearGradientBrush(r, c1, c2, LinearGradientMode.Vertical))
                    {
                        g.FillPath(b, path);
                    }
                    using (var pen = new Pen(btn.Enabled ? Color.White : Color.Gray, 1.5f))
                    {
                        g.DrawPath(pen, path);
                    }
                }
                // Text is drawn by hand because the custom face covers the default caption; it
                // turns grey when the button is disabled.
                TextRenderer.DrawText(g, btn.Text, btn.Font, r, btn.Enabled ? Color.White : Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            return btn;
        }
    }
}

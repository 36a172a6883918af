/*
 * Holds the main window's state and keeps user and layout settings in a plain key=value file
 * beside the executable. The constructor builds the designer controls, then loads the settings
 * file, then runs InitializeCustomUi, so the fields already hold saved values when
 * InitializeCustomUi runs. LoadLocalConfig and SaveLocalConfig share the same key names, and their
 * fields are the only link between them. Any exception in either is swallowed, so a bad or locked
 * file leaves the current field values in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace caldaTix
{
    public partial class Form1 : Form
    {
        private SplitContainer _splitContainer;
        private Panel _pnlSide;
        private Panel _pnlBrowser;
        private Microsoft.Web.WebView2.WinForms.WebView2 _webView;
        private Button _btnSettings;
        private Button _btnSwitchSite;
        private bool _isTaikenMode = false;
        private Button _btnClose;

        private TextBox _txtStatus;

        private Label _lblUserBottom;

        // 処理中・待機中のプログレスバー
        private ProgressBar _progressBar;

        // 監視・実行用の時間計測タイマー
        private System.Windows.Forms.Timer _pollTimer;

        // 右画面側のSPLITCONTAINER参照
        private SplitContainer _sideSplit;

        // 右上：YouTubeプレビュー用
        private Microsoft.Web.WebView2.WinForms.WebView2 _webViewYoutube;

        // 右下：投票一覧用
        private DataGridView _gridBets;
        private Button _btnRefreshBets;
        private Button _btnDeleteBet;
        private Button _btnDeleteByDateBet;
        private CheckBox _chkShowNotifiedBets;
        private ComboBox _cmbDateFilter;
        private Label _lblBetSummary;

        private System.ComponentModel.IContainer components = null;

        // 投票一覧用のデータキャッシュ
        private string _lastProcessedHash = "";
        private List<BetItemModel> _allBets = new List<BetItemModel>();
        private int _selectedBetRowIndex = -1;

        // サーバー共通URL
        private const string ServerUrl = "https://server.example";
        /// <summary>
        /// Recomputed on every access; it always points at the application base directory, not the
        /// working directory.
        /// </summary>
        private string _configPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "caldaTix.ini");

        // ログイン状態保持
        private string _loggedInEmail = "";
        private string _notifyTarget = "hit_only";
        private string _notifyTiming = "per_race";
        private string _notifyMethod = "mail";
        private string _lineUserId = "";

        // 起動時に画面を最小化するかのフラグ
        private bool _hideStartup = false;

        // 📐 画面倍率（ズーム制御用）変数
        private double _zoomFactor = 1.0;
        /// <summary>
        /// Zero means no size has been stored; SaveLocalConfig writes the width and height keys
        /// only when they are positive.
        /// </summary>
        private int _savedWidth = 0;
        private int _savedHeight = 0;
        private int _splitterDistance = 480;
        private int _sideSplitterDistance = 250;
        private bool _isSidePanelVisible = true;
        private Button _btnToggleSide;
        private Button _btnZoomReset;

        public Form1()
        {
            InitializeComponent();
            LoadLocalConfig();
            InitializeCustomUi();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
        }

        /// <summary>
        /// ローカル設定ファイルからユーザー情報と通知種別を読み込み
        /// </summary>
        private void LoadLocalConfig()
        {
            try
            {
                // On first run the defaults are written at once, so a file exists for the next
                // start.
                if (!File.Exists(_configPath))
                {
                    SaveLocalConfig();
                    return;
                }

                var lines = File.ReadAllLines(_configPath);
                // Every line is tested against every prefix, so if a key appears twice the later
                // line wins. Prefixes match only at the start of the line, so
                // "LeftSplitterDistance=250" does not also match "SplitterDistance=".
                foreach (var l in lines)
                {
                    if (l.StartsWith("Email="))
                        _loggedInEmail = l.Substring("Email=".Length).Trim();
                    if (l.StartsWith("NotifyTarget="))
                        _notifyTarget = l.Substring("NotifyTarget=".Length).Trim();
                    if (l.StartsWith("NotifyTiming="))
                        _notifyTiming = l.Substring("NotifyTiming=".Length).Trim();
                    if (l.StartsWith("NotifyMethod="))
                        _notifyMethod = l.Substring("NotifyMethod=".Length).Trim();
                    if (l.StartsWith("LineUserId="))
                        _lineUserId = l.Substring("LineUserId=".Length).Trim();
                    if (l.StartsWith("HideStartup="))
                        bool.TryParse(l.Substring("HideStartup=".Length).Trim(), out _hideStartup);
                    if (l.StartsWith("SplitterDistance="))
                        int.TryParse(l.Substring("SplitterDistance=".Length).Trim(), out _splitterDistance);
                    if (l.StartsWith("LeftSplitterDistance="))
                        int.TryParse(l.Substring("LeftSplitterDistance=".Length).Trim(), out _sideSplitterDistance);
                    if (l.StartsWith("IsLeftPanelVisible="))
                        bool.TryParse(l.Substring("IsLeftPanelVisible=".Length).Trim(), out _isSidePanelVisible);
                    // Both this key and IsLeftPanelVisible feed the same field, so whichever
                    // appears later in the file decides it. SaveLocalConfig writes only
                    // IsLeftPanelVisible.
                    if (l.StartsWith("IsBetPanelVisible="))
                        bool.TryParse(l.Substring("IsBetPanelVisible=".Length).Trim(), out _isSidePanelVisible);
                    if (l.StartsWith("ZoomFactor="))
                        double.TryParse(l.Substring("ZoomFactor=".Length).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _zoomFactor);
                    if (l.StartsWith("WindowWidth="))
                        int.TryParse(l.Substring("WindowWidth=".Length).Trim(), out _savedWidth);
                    if (l.StartsWith("WindowHeight="))
                        int.TryParse(l.Substring("WindowHeight=".Length).Trim(), out _savedHeight);
                }
            }
            catch { }
        }

        /// <summary>
        /// ローカル設定ファイルに現在の状態を保存
        /// </summary>
        private void SaveLocalConfig()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Email=" + _loggedInEmail);
                sb.AppendLine("NotifyTarget=" + _notifyTarget);
                sb.AppendLine("NotifyTiming=" + _notifyTiming);
                sb.AppendLine("NotifyMethod=" + _notifyMethod);
                sb.AppendLine("LineUserId=" + _lineUserId);
                sb.AppendLine("HideStartup=" + _hideStartup.ToString());
                // Zoom is written with the invariant culture so "1.25" never becomes "1,25" on
                // comma-decimal locales; LoadLocalConfig reads it back the same way.
                sb.AppendLine("ZoomFactor=" + _zoomFactor.ToString("0.00", CultureInfo.InvariantCulture));
                // Skipping non-positive sizes means a size that was never set never reaches the
                // file.
                if (_savedWidth > 0) sb.AppendLine("WindowWidth=" + _savedWidth.ToString());
                if (_savedHeight > 0) sb.AppendLine("WindowHeight=" + _savedHeight.ToString());

                // 💡 スプリッター位置の保存
                if (_splitContainer != null && !_splitContainer.IsDisposed && _isSidePanelVisible)
                    _splitterDistance = _splitContainer.SplitterDistance;
                if (_sideSplit != null && !_sideSplit.IsDisposed)
                    _sideSplitterDistance = _sideSplit.SplitterDistance;
                
                sb.AppendLine("SplitterDistance=" + _splitterDistance.ToString());
                sb.AppendLine("LeftSplitterDistance=" + _sideSplitterDistance.ToString());
                sb.AppendLine("IsLeftPanelVisible=" + _isSidePanelVisible.ToString());

                // Encoding.UTF8 writes a byte order mark, which File.ReadAllLines detects, so
                // non-ASCII values such as the email round-trip unchanged.
                File.WriteAllText(_configPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// A single client is shared by the form; any request it sends is cancelled after 30
        /// seconds.
        /// </summary>
        private HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }
}

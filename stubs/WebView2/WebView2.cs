// WebView2 ランタイムの代替品（stand-in）。
// Edge WebView2 はこのマシンにないため、Debian の chromium を PuppeteerSharp で headless に動かし、
// プログラムが呼ぶメンバーだけを本物と同じ名前空間・同じふるまいで用意する。
// 画面への描画はしない（コントロールには現在の URL だけを表示する）。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// This class is empty in this stub, unlike WebView2, whose options carry settings such as
    /// AdditionalBrowserArguments and Language. CreateAsync below ignores any options passed, so
    /// extra browser arguments only arrive through the environment variable.
    /// </summary>
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        internal string BrowserExecutableFolder { get; private set; }
        internal string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment { BrowserExecutableFolder = browserExecutableFolder, UserDataFolder = userDataFolder });
        }

        // 本物のランタイムと同じく、追加の引数は環境変数 WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS から読む
        internal string[] BrowserArguments()
        {
            string extra = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
            var args = new List<string> { "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--disable-popup-blocking" };
            // 引用符はそのまま渡す（PuppeteerSharp は引数を空白でつないでプロセスを起動する）
            foreach (Match m in Regex.Matches(extra, "(?:[^\\s\"]+|\"[^\"]*\")+")) args.Add(m.Value);
            return args.ToArray();
        }

        /// <summary>
        /// A given folder is expected to hold a binary named chromium, whereas WebView2 expects a
        /// fixed-version runtime folder there. With no folder, the stub runs /usr/bin/chromium
        /// instead of the installed WebView2 runtime.
        /// </summary>
        internal string ExecutablePath => BrowserExecutableFolder != null ? Path.Combine(BrowserExecutableFolder, "chromium") : "/usr/bin/chromium";
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        /// <summary>
        /// This exists only so callers compile. Nothing in the stub reads it, so unlike WebView2 it
        /// never shows or hides a status bar.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }

        public string TryGetWebMessageAsString()
        {
            using (var doc = JsonDocument.Parse(WebMessageAsJson))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.String) throw new ArgumentException("The message is not a string.");
                return doc.RootElement.GetString();
            }
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly IBrowser _browser;
        private readonly IPage _page;
        private readonly SynchronizationContext _ui;
        private string _source = "about:blank";
        private volatile bool _closing;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public string Source => _source;

        private CoreWebView2(IBrowser browser, IPage page, SynchronizationContext ui)
        {
            _browser = browser;
            _page = page;
            _ui = ui;
        }

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment env, SynchronizationContext ui)
        {
            // 前のブラウザが残したプロファイルのロックを消す（終了済みのプロセスがゾンビとして残ると chromium は起動を断る）
            if (env.UserDataFolder != null)
                foreach (var name in new[] { "SingletonLock", "SingletonSocket", "SingletonCookie" })
                    try { File.Delete(Path.Combine(env.UserDataFolder, name)); } catch { }
            // Mono では chromium 1 つごとにパイプの読み取りと終了待ちがスレッドプールのスレッドを占めるので、
            // プログラムの処理（HTTPS 要求や await の続き）が待たされないよう、ワーカーの下限を上げておく
            ThreadPool.GetMinThreads(out int workers, out int io);
            if (workers < 32) ThreadPool.SetMinThreads(32, io);
            var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = env.ExecutablePath,
                Headless = true,
                UserDataDir = env.UserDataFolder,
                Args = env.BrowserArguments()
            }).ConfigureAwait(false);
            var page = (await browser.PagesAsync().ConfigureAwait(false)).FirstOrDefault() ?? await browser.NewPageAsync().ConfigureAwait(false);
            var core = new CoreWebView2(browser, page, ui);
            await core.AttachAsync().ConfigureAwait(false);
            return core;
        }

        private async Task AttachAsync()
        {
            // ページの window.chrome.webview.postMessage を WebMessageReceived に渡す
            await _page.ExposeFunctionAsync<string, bool>("__webview2PostMessage", json =>
            {
                Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json }));
                return true;
            }).ConfigureAwait(false);
            await _page.EvaluateExpressionOnNewDocumentAsync(
                "window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: m => window.__webview2PostMessage(JSON.stringify(m === undefined ? null : m)) };").ConfigureAwait(false);

            // メインフレームの遷移はすべて NavigationStarting を通す（Cancel で中止）
            await _page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
            _page.Request += async (s, e) =>
            {
                var req = e.Request;
                try
                {
                    // 閉じている間は UI スレッドを待たない（Dispose が UI スレッドで終了を待っている）
                    if (req.IsNavigationRequest && req.Frame == _page.MainFrame && !_closing)
                    {
                        var args = new CoreWebView2NavigationStartingEventArgs { Uri = req.Url };
                        _ui.Send(_ => NavigationStarting?.Invoke(this, args), null);
                        if (args.Cancel)
                        {
                            await req.AbortAsync().ConfigureAwait(false);
                            return;
                        }
                        SetSource(req.Url);
                    }
                    await req.ContinueAsync().ConfigureAwait(false);
                }
                catch { }
            };
            _page.RequestFailed += (s, e) =>
            {
                var req = e.Request;
                if (req.IsNavigationRequest && req.Frame == _page.MainFrame && req.FailureText != "net::ERR_ABORTED")
                    Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false }));
            };
            _page.Load += (s, e) =>
            {
                // 読み込めなかったページ（chrome-error）は RequestFailed で通知済み
                if (_page.Url.StartsWith("chrome-error:")) return;
                SetSource(_page.Url);
                Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true }));
            };
            _page.FrameNavigatedSameDocument += (s, e) =>
            {
                if (e.Frame == _page.MainFrame) SetSource(e.Frame.Url);
            };
            // window.open は NewWindowRequested へ。Handled なら新しい窓を閉じる
            _browser.TargetCreated += (s, e) =>
            {
                var target = e.Target;
                if (target.Opener != _page.Target) return;
                Raise(() =>
                {
                    var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = target.Url };
                    NewWindowRequested?.Invoke(this, args);
                    // WebView2 opens no window at all when a request is marked Handled. Here the
                    // popup target already exists and may have started loading, and it is closed
                    // only after the posted handlers have run.
                    if (args.Handled) _ = Task.Run(async () => await (await target.PageAsync().ConfigureAwait(false)).CloseAsync().ConfigureAwait(false));
                });
            };
        }

        private void SetSource(string url)
        {
            if (url == _source) return;
            _source = url;
            Raise(() => SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs()));
        }

        // イベントはコントロールの UI スレッドで発生させる
        private void Raise(Action action) => _ui.Post(_ => action(), null);

        public void Navigate(string uri)
        {
            _ = Task.Run(async () =>
            {
                try { await _page.GoToAsync(uri).ConfigureAwait(false); } catch { }
            });
        }

        // スクリプトの値を JSON 文字列で返す（undefined や例外は "null"）
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            try
            {
                var value = await _page.EvaluateExpressionAsync<JsonElement>(javaScript).ConfigureAwait(false);
                return value.ValueKind == JsonValueKind.Undefined ? "null" : value.GetRawText();
            }
            catch
            {
                return "null";
            }
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var result = await _page.EvaluateExpressionOnNewDocumentAsync(javaScript).ConfigureAwait(false);
            return result.Identifier;
        }

        // DevTools のフロントエンドを表示中の chromium の窓で開く
        public void OpenDevToolsWindow()
        {
            if (!Settings.AreDevToolsEnabled) return;
            _ = Task.Run(async () =>
            {
                var info = await _page.Client.SendAsync("Target.getTargetInfo").ConfigureAwait(false);
                string targetId = info.Value.GetProperty("targetInfo").GetProperty("targetId").GetString();
                string host = new Uri(_browser.WebSocketEndpoint).Authority;
                string url = $"http://{host}/devtools/inspector.html?ws={host}/devtools/page/{targetId}";
                string profile = Path.Combine(Path.GetTempPath(), "webview2-devtools");
                Process.Start(new ProcessStartInfo("/usr/bin/chromium", $"--no-sandbox --no-first-run --user-data-dir=\"{profile}\" --app=\"{url}\"") { UseShellExecute = false });
            });
        }

        internal Task SetViewportAsync(int width, int height, double zoom)
        {
            // ブラウザの拡大率と同じく、CSS ピクセルの幅を縮めて devicePixelRatio を上げる
            return _page.SetViewportAsync(new ViewPortOptions
            {
                Width = Math.Max(100, (int)(width / zoom)),
                Height = Math.Max(100, (int)(height / zoom)),
                DeviceScaleFactor = zoom
            });
        }

        internal void Close()
        {
            _closing = true;
            try { Task.Run(() => _browser.CloseAsync()).Wait(15000); } catch { }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private double _zoomFactor = 1.0;

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        /// <summary>
        /// This is read-only in this stub. In the WinForms WebView2 control, setting Source
        /// navigates, and it also starts initialization if that has not happened yet.
        /// </summary>
        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
        }

        public double ZoomFactor
        {
            get { return _zoomFactor; }
            // Zoom is imitated by resizing the viewport. For example, an 800×600 control at 1.25
            // gets a 640×480 CSS viewport with a device scale of 1.25. Unlike WebView2, no
            // ZoomFactorChanged event is raised.
            set { _zoomFactor = value; ApplyViewport(); }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            environment = environment ?? await CoreWebView2Environment.CreateAsync();
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            var core = await CoreWebView2.CreateAsync(environment, ui);
            CoreWebView2 = core;
            await core.SetViewportAsync(Width, Height, _zoomFactor);
            core.SourceChanged += (s, e) => Invalidate();
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized.");
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        private void ApplyViewport()
        {
            if (CoreWebView2 != null && Width > 0 && Height > 0) _ = CoreWebView2.SetViewportAsync(Width, Height, _zoomFactor);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ApplyViewport();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, "WebView2 stand-in: " + (CoreWebView2?.Source ?? ""), Font, new System.Drawing.Point(4, 4), Color.Gray);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null)
            {
                CoreWebView2.Close();
                CoreWebView2 = null;
            }
            base.Dispose(disposing);
        }
    }
}

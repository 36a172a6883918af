/*
 * Embeds a YouTube live page in the form's WebView2 control and turns it into a black, bare,
 * click-to-open preview. InitializeYoutubeWebViewAsync creates a browser environment with its own
 * user-data folder, binds the control to it, and attaches message, navigation and new-window
 * handlers. It then installs a page script and navigates, in that order, so that the first load
 * already sees every handler. The page script restyles the page and hides player extras. It also
 * lays a full-window overlay and a two-button bar on top and posts the string 'open_live', which
 * the C# message handler reacts to. Navigations outside a short list of addresses, and all popups,
 * are cancelled and passed to OpenInDefaultBrowser, which launches only absolute http or https
 * addresses through the shell.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace caldaTix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sets up the embedded live view and must run after the form's WebView2 control exists.
        /// The steps run in a fixed order: create the environment, bind the control, apply
        /// settings, attach the message, navigation and new-window handlers, install the
        /// document-created script, attach the two re-run handlers, and only then navigate. Since
        /// every handler and the script are in place before the navigation call, the first page
        /// load is filtered and scripted like later ones. The returned Task completes once
        /// navigation has been started, not when the page has finished loading.
        /// </summary>
        private async Task InitializeYoutubeWebViewAsync()
        {
            // Any exception from any step ends the whole setup silently, with no log and no
            // message to the user, and the method never throws to its caller. A failure in the
            // first two steps leaves CoreWebView2 unset, so later code that reads it gets null. A
            // failure after the control is bound but before the navigation call can leave the
            // control with some handlers attached and no page loaded. Anyone adding steps here
            // should keep in mind that an error will simply stop the sequence at that point.
            try
            {
                // The user-data folder holds this view's cookies, cache and site storage, so
                // sign-in state persists between runs. That data stays apart from any WebView2
                // environment using a different folder. The path joins the per-user
                // LocalApplicationData folder with an app folder and a fixed subfolder, and
                // WebView2 creates the folders if they are missing. Environments that share one
                // user-data folder must be created with matching options, so any other environment
                // pointed at this same path would have to use the same settings or its creation
                // fails.
                string ytUserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"caldaTix_IPAT", @"WebView2Live");
                // Passing null as the first argument selects the installed WebView2 runtime rather
                // than a fixed-version runtime folder, and the default environment options are
                // used. Creation can fail when no runtime is installed or the folder cannot be
                // created or written. The outer catch then ends setup quietly and the control
                // stays empty. The environment object is used only for the next call and is not
                // kept in a field.
                var env = await CoreWebView2Environment.CreateAsync(null, ytUserDataFolder);
                // Binds the control to the environment just created and starts its browser
                // process. CoreWebView2 stays null until this await finishes, so every later line
                // that touches it depends on this order. If the control had already been
                // initialized with a different environment, this call throws, and the outer catch
                // ends setup with the earlier configuration left as it was.
                await _webViewYoutube.EnsureCoreWebView2Async(env);

                // Black is painted before a page has drawn and while a document is being replaced,
                // matching the black backgrounds the page script forces on the html, body and
                // player elements. With both in place, the view stays black from the moment it
                // appears until the video shows.
                _webViewYoutube.DefaultBackgroundColor = Color.Black;
                // With developer tools disabled, the keyboard shortcut and the context-menu entry
                // for inspecting the page do not open a tools window in this view. As a result,
                // the injected styles, overlay and timers cannot be changed through the tools
                // while the application is running.
                _webViewYoutube.CoreWebView2.Settings.AreDevToolsEnabled = false;
                // Hides the small address bubble WebView2 normally shows at the bottom corner when
                // the pointer rests on a link. That keeps the video area free of stray text while
                // the pointer moves over it.
                _webViewYoutube.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // JSからのポストメッセージ受信時ハンドラ（文字列・Json両方に対応）
                _webViewYoutube.CoreWebView2.WebMessageReceived += (s, e) =>
                {
                    // Any exception from reading the message or from OpenJraLiveStream is
                    // swallowed here, so one bad message cannot break later messages or the UI
                    // thread.
                    try
                    {
                        // The message text starts as null so that a failed string read on the next
                        // line leaves a value that the emptiness check below can test and replace
                        // with the JSON form.
                        string msg = null;
                        // TryGetWebMessageAsString throws when the page posted something other
                        // than a plain string, such as an object or a number. The empty catch
                        // turns that into a null result so the JSON form is tried instead.
                        // Example: postMessage({x:1}) throws here, msg stays null, and the next
                        // steps set msg to the JSON text {"x":1}, which matches neither accepted
                        // value and is ignored.
                        try { msg = e.TryGetWebMessageAsString(); } catch { }
                        // An empty string posted by the page also falls through to the JSON form.
                        // For an empty string that form is two quote characters, so it matches
                        // neither accepted value below and nothing happens.
                        if (string.IsNullOrEmpty(msg))
                        {
                            // WebMessageAsJson holds the message encoded as JSON, so a posted
                            // string arrives here wrapped in its quote characters. That is why the
                            // comparison below accepts the quoted form as well as the bare one.
                            msg = e.WebMessageAsJson;
                        }

                        // Both accepted values stand for the same message: the bare text comes
                        // from the string read and the quoted text from the JSON read. Example:
                        // the page calls postMessage('open_live'), the string read returns
                        // open_live, and the first test matches. Every other message is dropped
                        // without a reply. The page script posts this value from its window-wide
                        // click and mousedown listeners, from the overlay, and from its open
                        // button. One physical click on the video can therefore deliver two
                        // messages in quick succession, first from mousedown and then from click.
                        if (msg == "open_live" || msg == "\"open_live\"")
                        {
                            // WebView2 raises WebMessageReceived on the UI thread, so the called
                            // method runs there and may work with form controls directly. Because
                            // one click can produce both a mousedown message and a click message,
                            // this line can be reached twice within a moment for a single press.
                            // Exceptions it throws are caught by the surrounding try described
                            // above.
                            OpenJraLiveStream();
                        }
                    }
                    catch { }
                };

                // 素のブラウザを開くナビゲーション制御
                _webViewYoutube.CoreWebView2.NavigationStarting += (s, e) =>
                {
                    // Lets the view go only to addresses starting with one of three YouTube
                    // prefixes, compared ignoring case, or to addresses containing the Google
                    // sign-in host, compared with case. Example: a watch page passes, while a
                    // search-results page on the same site matches no prefix and is sent out. The
                    // address given to Navigate at the end of setup starts with the first prefix;
                    // if either changes, they must still match, or the first load is refused. A
                    // null address is let through. This event covers main-frame navigations only;
                    // frames inside the page are not checked here.
                    if (e.Uri != null &&
                        !e.Uri.StartsWith("https://www.youtube.com/@jraofficial", StringComparison.OrdinalIgnoreCase) &&
                        !e.Uri.StartsWith("https://www.youtube.com/watch", StringComparison.OrdinalIgnoreCase) &&
                        !e.Uri.StartsWith("https://www.youtube.com/live", StringComparison.OrdinalIgnoreCase) &&
                        !e.Uri.Contains("accounts.google.com"))
                    {
                        // Cancelling keeps the view on the page it already shows, so a refused
                        // address is never loaded inside this control. The request continues only
                        // in the system browser, if it can be opened there.
                        e.Cancel = true;
                        // Starting the system browser can throw, for example when no program is
                        // registered for web addresses. The empty catch keeps that exception from
                        // escaping into WebView2's event dispatch, and the refused navigation is
                        // then simply dropped with nothing shown to the user.
                        try
                        {
                            // Only absolute http or https addresses are passed on. A refused
                            // address with another scheme, such as about:blank or a data address,
                            // is cancelled above and launches nothing here.
                            OpenInDefaultBrowser(e.Uri);
                        }
                        catch { }
                    }
                };

                // Raised before WebView2 opens a popup, whether from window.open in the page
                // script or from a link that targets a new window, so every popup passes through
                // this handler.
                _webViewYoutube.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    // Marking the request handled without supplying a replacement window stops
                    // WebView2 from opening its own popup, and the page's window.open call gets no
                    // window object back. Every popup goes to the system browser below, whatever
                    // its address. Unlike the navigation handler, no allow-list is checked here,
                    // so even a watch-page popup leaves the embedded view.
                    e.Handled = true;
                    // Launch errors are swallowed here for the same reason as in the navigation
                    // handler: an exception must not escape into WebView2's event dispatch.
                    try
                    {
                        // When the requested address is empty or is not an absolute http or https
                        // address, OpenInDefaultBrowser does nothing, so the popup simply
                        // disappears.
                        OpenInDefaultBrowser(e.Uri);
                    }
                    catch { }
                };

                // ドキュメント生成時に毎回実行する制御スクリプトを登録
                await _webViewYoutube.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                    (() => {
                        const existing = document.getElementById('zenritec-live-style');
                        if (!existing) {
                            const style = document.createElement('style');
                            style.id = 'zenritec-live-style';
                            style.textContent = `
                                :root {
                                    --ytd-masthead-height: 0px !important;
                                    --ytd-toolbar-height: 0px !important;
                                    --ytd-watch-flexy-space-above-player: 0px !important;
                                }
                                html, body, ytd-app, #page-manager, #columns, #primary, #primary-inner,
                                #player, #player-container, #player-container-outer, #player-container-inner,
                                .html5-video-player, video {
                                    background: #000000 !important;
                                    background-color: #000000 !important;
                                    overflow: hidden !important;
                                    scrollbar-width: none !important;
                                    -ms-overflow-style: none !important;
                                }
                                #page-manager {
                                    margin-top: 0px !important;
                                    padding-top: 0px !important;
                                }
                                ytd-watch-flexy {
                                    --ytd-watch-flexy-space-above-player: 0px !important;
                                    margin-top: 0px !important;
                                    padding-top: 0px !important;
                                }
                                ::-webkit-scrollbar {
                                    display: none !important;
                                    width: 0 !important;
                                    height: 0 !important;
                                }
                                #masthead-container, ytd-masthead, #masthead, ytd-mini-guide-renderer,
                                ytd-live-chat-frame, #below, #secondary, #comments, ytd-watch-metadata,
                                #chat-container, tp-yt-app-drawer, #guide, header,
                                .ytp-suggested-action,
                                .ytp-suggested-action-badge,
                                .ytp-suggested-action-badge-with-offline-slate,
                                .ytp-suggested-action-badge-expanded,
                                div[class*='suggested-action'],
                                button[class*='suggested-action'],
                                .ytp-offline-slate-buttons,
                                .ytp-offline-slate-button,
                                .ytp-offline-slate-close-button,
                                .ytp-offline-slate-open-button,
                                div[class*='offline-slate'] button,
                                div[class*='offline-slate'] yt-button-shape,
                                div[class*='offline-slate'] .yt-spec-button-shape-next,
                                button[aria-label*='通知'], button[aria-label*='リマインダー'],
                                ytd-button-renderer:has(button[aria-label*='通知']),
                                .ytp-offline-slate-bar,
                                .ytp-offline-slate-bar-primary-text,
                                .ytp-offline-slate-bar-secondary-text { 
                                    display: none !important; 
                                    visibility: hidden !important;
                                    opacity: 0 !important;
                                    width: 0 !important;
                                    height: 0 !important;
                                    pointer-events: none !important;
                                    position: absolute !important;
                                    left: -9999px !important;
                                }
                                #columns, #primary, #primary-inner { 
                                    padding: 0 !important; 
                                    margin: 0 !important; 
                                }
                                #movie_player, .html5-video-player,
                                .html5-video-container,
                                .ytp-cued-thumbnail-overlay,
                                .ytp-cued-thumbnail-overlay-image,
                                .ytp-offline-slate,
                                .ytp-offline-slate-background,
                                .ytp-player-content {
                                    position: absolute !important;
                                    top: 0 !important;
                                    left: 0 !important;
                                    width: 100% !important;
                                    height: 100% !important;
                                    max-width: 100% !important;
                                    max-height: 100% !important;
                                    min-width: 0 !important;
                                    min-height: 0 !important;
                                    margin: 0 !important;
                                    padding: 0 !important;
                                    transform: none !important;
                                    background-size: contain !important;
                                    background-position: center center !important;
                                    background-repeat: no-repeat !important;
                                    box-sizing: border-box !important;
                                }
                                #movie_player, .html5-video-player {
                                    position: fixed !important;
                                    width: 100vw !important;
                                    height: 100vh !important;
                                    max-width: 100vw !important;
                                    max-height: 100vh !important;
                                    z-index: 1000 !important;
                                }
                                .ytp-cued-thumbnail-overlay-image,
                                .ytp-offline-slate-background {
                                    background-size: contain !important;
                                    background-position: center center !important;
                                    background-repeat: no-repeat !important;
                                    transform: none !important;
                                    width: 100% !important;
                                    height: 100% !important;
                                }
                                .html5-video-player video, video {
                                    position: absolute !important;
                                    top: 0 !important;
                                    left: 0 !important;
                                    width: 100% !important;
                                    height: 100% !important;
                                    max-width: 100% !important;
                                    max-height: 100% !important;
                                    min-width: 0 !important;
                                    min-height: 0 !important;
                                    object-fit: contain !important;
                                    transform: none !important;
                                }
                                #zenritec-click-overlay {
                                    position: fixed !important;
                                    top: 0 !important;
                                    left: 0 !important;
                                    width: 100vw !important;
                                    height: 100vh !important;
                                    z-index: 2147483647 !important;
                                    cursor: pointer !important;
                                    background: rgba(0,0,0,0.001) !important;
                                }
                            `;
                            (document.head || document.documentElement).appendChild(style);
                        }

                        // 以下のタイマー・監視・リスナーは 1 つのページに 1 組だけ。再実行では足さない
                        if (window.zenritecLiveStarted) return;
                        window.zenritecLiveStarted = true;

                        function fixTopMargins() {
                            try {
                                const pm = document.getElementById('page-manager');
                                if (pm && pm.style.marginTop !== '0px') {
                                    pm.style.setProperty('margin-top', '0px', 'important');
                                    pm.style.setProperty('padding-top', '0px', 'important');
                                }
                                const wf = document.querySelector('ytd-watch-flexy');
                                if (wf && wf.style.paddingTop !== '0px') {
                                    wf.style.setProperty('padding-top', '0px', 'important');
                                    wf.style.setProperty('margin-top', '0px', 'important');
                                }
                            } catch(e) {}
                        }
                        fixTopMargins();
                        setInterval(fixTopMargins, 300);

                        function eradicateBellButtons(root) {
                            if (!root) root = document;
                            try {
                                const targets = root.querySelectorAll(
                                    '.ytp-suggested-action, .ytp-suggested-action-badge, .ytp-offline-slate-buttons, .ytp-offline-slate-button, .ytp-offline-slate-close-button, .ytp-offline-slate-open-button, div[class*=\'suggested-action\'], button[class*=\'suggested-action\']'
                                );
                                targets.forEach(el => {
                                    try { el.remove(); } catch(e) { el.style.display = 'none'; }
                                });

                                const btns = root.querySelectorAll('button, yt-button-shape, ytd-button-renderer, div[role=\'button\'], .yt-spec-button-shape-next');
                                btns.forEach(el => {
                                    if (el.id === 'zenritec-click-overlay') return;
                                    const txt = (el.textContent || '').trim();
                                    const label = el.getAttribute('aria-label') || '';
                                    if (txt.includes('通知') || label.includes('通知') || label.includes('リマインダー') || txt.includes('リマインダー')) {
                                        try { el.remove(); } catch(e) { el.style.display = 'none'; }
                                    }
                                });

                                const all = root.querySelectorAll('*');
                                all.forEach(el => {
                                    if (el.shadowRoot) {
                                        eradicateBellButtons(el.shadowRoot);
                                    }
                                });
                            } catch(err) {}
                        }

                        eradicateBellButtons(document);
                        setInterval(() => eradicateBellButtons(document), 200);

                        try {
                            const observer = new MutationObserver(() => eradicateBellButtons(document));
                            observer.observe(document.body || document.documentElement, { childList: true, subtree: true });
                        } catch(e) {}

                        function triggerOpen(e) {
                            if (e && e.target && (e.target.closest('#zenritec-overlay-controls') || e.target.id === 'zenritec-overlay-btn-stop' || e.target.id === 'zenritec-overlay-btn-ext')) {
                                return;
                            }
                            if (e) {
                                try { e.preventDefault(); } catch(err){}
                                try { e.stopPropagation(); } catch(err){}
                                try { e.stopImmediatePropagation(); } catch(err){}
                            }
                            if (window.chrome && window.chrome.webview) {
                                window.chrome.webview.postMessage('open_live');
                            }
                        }

                        function ensureOverlay() {
                            let overlay = document.getElementById('zenritec-click-overlay');
                            if (!overlay) {
                                overlay = document.createElement('div');
                                overlay.id = 'zenritec-click-overlay';
                                overlay.title = 'クリックして通常のブラウザで大きく開く';
                                overlay.addEventListener('click', triggerOpen, true);
                                overlay.addEventListener('mousedown', triggerOpen, true);
                                (document.body || document.documentElement).appendChild(overlay);
                            }
                        }
                        ensureOverlay();
                        setInterval(ensureOverlay, 500);

                        function ensureOverlayButtons() {
                            let wrap = document.getElementById('zenritec-overlay-controls');
                            const targetParent = document.documentElement || document.body;

                            if (!wrap) {
                                wrap = document.createElement('div');
                                wrap.id = 'zenritec-overlay-controls';

                                // 1. ■ / ▶ ボタン (一時停止 / 再生) - くっきり極太完全不透明
                                const btnStop = document.createElement('button');
                                btnStop.id = 'zenritec-overlay-btn-stop';
                                btnStop.textContent = '■';
                                btnStop.title = '一時停止 / 再生';
                                btnStop.style.cssText = `
                                    background: #ff0000 !important;
                                    color: #ffffff !important;
                                    border: 1px solid #ffffff !important;
                                    border-radius: 3px !important;
                                    width: 22px !important;
                                    height: 18px !important;
                                    font-size: 10px !important;
                                    font-weight: 900 !important;
                                    cursor: pointer !important;
                                    display: flex !important;
                                    align-items: center !important;
                                    justify-content: center !important;
                                    padding: 0 !important;
                                    box-shadow: 0 1px 3px rgba(0,0,0,0.8) !important;
                                    transition: transform 0.1s !important;
                                `;
                                btnStop.addEventListener('mouseenter', () => { btnStop.style.transform = 'scale(1.1)'; });
                                btnStop.addEventListener('mouseleave', () => { btnStop.style.transform = 'scale(1)'; });
                                btnStop.addEventListener('mousedown', (e) => { e.stopPropagation(); }, true);
                                btnStop.addEventListener('click', (e) => {
                                    e.stopPropagation();
                                    e.preventDefault();
                                    const isStopped = btnStop.dataset.stopped === 'true';
                                    if (isStopped) {
                                        document.querySelectorAll('video, audio').forEach(v => { try { v.play(); } catch(err){} });
                                        btnStop.textContent = '■';
                                        btnStop.style.background = '#ff0000';
                                        btnStop.dataset.stopped = 'false';
                                    } else {
                                        document.querySelectorAll('video, audio').forEach(v => { try { v.pause(); } catch(err){} });
                                        btnStop.textContent = '▶';
                                        btnStop.style.background = '#00cc44';
                                        btnStop.dataset.stopped = 'true';
                                    }
                                }, true);

                                // 2. ↗ ボタン (別ウインドウで大きく開く) - コンパクトかつ鮮明
                                const btnExt = document.createElement('button');
                                btnExt.id = 'zenritec-overlay-btn-ext';
                                btnExt.textContent = '↗';
                                btnExt.title = '別ウインドウで大きく開く';
                                btnExt.style.cssText = `
                                    background: #0066ff !important;
                                    color: #ffffff !important;
                                    border: 1px solid #ffffff !important;
                                    border-radius: 3px !important;
                                    width: 22px !important;
                                    height: 18px !important;
                                    font-size: 12px !important;
                                    font-weight: 900 !important;
                                    cursor: pointer !important;
                                    display: flex !important;
                                    align-items: center !important;
                                    justify-content: center !important;
                                    padding: 0 !important;
                                    box-shadow: 0 1px 3px rgba(0,0,0,0.8) !important;
                                    transition: transform 0.1s !important;
                                `;
                                btnExt.addEventListener('mouseenter', () => { btnExt.style.transform = 'scale(1.1)'; });
                                btnExt.addEventListener('mouseleave', () => { btnExt.style.transform = 'scale(1)'; });
                                btnExt.addEventListener('mousedown', (e) => { e.stopPropagation(); }, true);
                                btnExt.addEventListener('click', (e) => {
                                    e.stopPropagation();
                                    e.preventDefault();
                                    if (window.chrome && window.chrome.webview) {
                                        window.chrome.webview.postMessage('open_live');
                                    }
                                }, true);

                                wrap.appendChild(btnStop);
                                wrap.appendChild(btnExt);
                                targetParent.appendChild(wrap);
                            } else {
                                if (wrap.parentElement !== targetParent) {
                                    targetParent.appendChild(wrap);
                                }
                            }

                            // 画面最上端ギリギリ（top: 4px, right: 4px）に配置
                            wrap.style.cssText = `
                                position: fixed !important;
                                top: 4px !important;
                                right: 4px !important;
                                z-index: 2147483647 !important;
                                display: flex !important;
                                gap: 3px !important;
                                align-items: center !important;
                                background: transparent !important;
                                padding: 0 !important;
                                border: none !important;
                                box-shadow: none !important;
                                pointer-events: auto !important;
                            `;
                        }
                        ensureOverlayButtons();
                        setInterval(ensureOverlayButtons, 500);

                        function forceFillPlayer() {
                            try {
                                const player = document.querySelector('#movie_player') || document.querySelector('.html5-video-player');
                                if (player) {
                                    player.style.setProperty('position', 'fixed', 'important');
                                    player.style.setProperty('top', '0px', 'important');
                                    player.style.setProperty('left', '0px', 'important');
                                    player.style.setProperty('width', '100vw', 'important');
                                    player.style.setProperty('height', '100vh', 'important');
                                    player.style.setProperty('max-width', '100vw', 'important');
                                    player.style.setProperty('max-height', '100vh', 'important');
                                    player.style.setProperty('z-index', '1000', 'important');
                                }
                                const video = document.querySelector('.html5-video-player video') || document.querySelector('video');
                                if (video) {
                                    video.style.setProperty('position', 'absolute', 'important');
                                    video.style.setProperty('top', '0px', 'important');
                                    video.style.setProperty('left', '0px', 'important');
                                    video.style.setProperty('width', '100%', 'important');
                                    video.style.setProperty('height', '100%', 'important');
                                    video.style.setProperty('object-fit', 'cover', 'important');
                                }
                            } catch(e) {}
                        }
                        forceFillPlayer();
                        setInterval(forceFillPlayer, 200);

                        window.addEventListener('click', triggerOpen, true);
                        window.addEventListener('mousedown', triggerOpen, true);
                    })();
                ");

                // NavigationCompleted (複数再登録・併用)
                _webViewYoutube.CoreWebView2.NavigationCompleted += async (s, e) =>
                {
                    // Runs the same page script again once each navigation finishes. A
                    // document-created script runs only when a new document is made, so in-page
                    // route changes that keep the document would otherwise show the page without
                    // the injected style, overlay or buttons. The script looks up
                    // 'zenritec-live-style', 'zenritec-click-overlay' and 'zenritec-overlay-controls' by
                    // id before creating them, so running it again adds no second style sheet,
                    // overlay or button bar, and it starts its timers, observer and window
                    // listeners only once per page.
                    try
                    {
                        // Runs against whichever document is current the same script text that was
                        // registered above, and the script's result is ignored. The handler is an
                        // async lambda, so without the surrounding try an exception after the
                        // await would surface on the UI thread's context. That could happen, for
                        // example, if the control is closed mid-call. The document-created copy,
                        // this copy and the source-changed copy must carry the same text and ids.
                        // An edit made to only one gives the page different styles or buttons
                        // depending on which copy ran first, because the first run sets the
                        // per-page flag.
                        await _webViewYoutube.CoreWebView2.ExecuteScriptAsync(@"
                    (() => {
                        const existing = document.getElementById('zenritec-live-style');
                        if (!existing) {
                            const style = document.createElement('style');
                            style.id = 'zenritec-live-style';
                            style.textContent = `
                                :root {
                                    --ytd-masthead-height: 0px !important;
                                    --ytd-toolbar-height: 0px !important;
                                    --ytd-watch-flexy-space-above-player: 0px !important;
                                }
                                html, body, ytd-app, #page-manager, #columns, #primary, #primary-inner,
                                #player, #player-container, #player-container-outer, #player-container-inner,
                                .html5-video-player, video {
                                    background: #000000 !important;
                                    background-color: #000000 !important;
                                    overflow: hidden !important;
                                    scrollbar-width: none !important;
                                    -ms-overflow-style: none !important;
                                }
                                #page-manager {
                                    margin-top: 0px !important;
                                    padding-top: 0px !important;
                                }
                                ytd-watch-flexy {
                                    --ytd-watch-flexy-space-above-player: 0px !important;
                                    margin-top: 0px !important;
                                    padding-top: 0px !important;
                                }
                                ::-webkit-scrollbar {
                                    display: none !important;
                                    width: 0 !important;
                                    height: 0 !important;
                                }
                                #masthead-container, ytd-masthead, #masthead, ytd-mini-guide-renderer,
                                ytd-live-chat-frame, #below, #secondary, #comments, ytd-watch-metadata,
                                #chat-container, tp-yt-app-drawer, #guide, header,
                                .ytp-suggested-action,
                                .ytp-suggested-action-badge,
                                .ytp-suggested-action-badge-with-offline-slate,
                                .ytp-suggested-action-badge-expanded,
                                div[class*='suggested-action'],
                                button[class*='suggested-action'],
                                .ytp-offline-slate-buttons,
                                .ytp-offline-slate-button,
                                .ytp-offline-slate-close-button,
                                .ytp-offline-slate-open-button,
                                div[class*='offline-slate'] button,
                                div[class*='offline-slate'] yt-button-shape,
                                div[class*='offline-slate'] .yt-spec-button-shape-next,
                                button[aria-label*='通知'], button[aria-label*='リマインダー'],
                                ytd-button-renderer:has(button[aria-label*='通知']),
                                .ytp-offline-slate-bar,
                                .ytp-offline-slate-bar-primary-text,
                                .ytp-offline-slate-bar-secondary-text { 
                                    display: none !important; 
                                    visibility: hidden !important;
                                    opacity: 0 !important;
                                    width: 0 !important;
                                    height: 0 !important;
                                    pointer-events: none !important;
                                    position: absolute !important;
                                    left: -9999px !important;
                                }
                                #columns, #primary, #primary-inner { 
                                    padding: 0 !important; 
                                    margin: 0 !important; 
                                }
                                #movie_player, .html5-video-player,
                                .html5-video-container,
                                .ytp-cued-thumbnail-overlay,
                                .ytp-cued-thumbnail-overlay-image,
                                .ytp-offline-slate,
                                .ytp-offline-slate-background,
                                .ytp-player-content {
                                    position: absolute !important;
                                    top: 0 !important;
                                    left: 0 !important;
                                    width: 100% !important;
                                    height: 100% !important;
                                    max-width: 100% !important;
                                    max-height: 100% !important;
                                    min-width: 0 !important;
                                    min-height: 0 !important;
                                    margin: 0 !important;
                                    padding: 0 !important;
                                    transform: none !important;
                                    background-size: contain !important;
                                    background-position: center center !important;
                                    background-repeat: no-repeat !important;
                                    box-sizing: border-box !important;
                                }
                                #movie_player, .html5-video-player {
                                    position: fixed !important;
                                    width: 100vw !important;
                                    height: 100vh !important;
                                    max-width: 100vw !important;
                                    max-height: 100vh !important;
                                    z-index: 1000 !important;
                                }
                                .ytp-cued-thumbnail-overlay-image,
                                .ytp-offline-slate-background {
                                    background-size: contain !important;
                                    background-position: center center !important;
                                    background-repeat: no-repeat !important;
                                    transform: none !important;
                                    width: 100% !important;
                                    height: 100% !important;
                                }
                                .html5-video-player video, video {
                                    position: absolute !important;
                                    top: 0 !important;
                                    left: 0 !important;
                                    width: 100% !important;
                                    height: 100% !important;
                                    max-width: 100% !important;
                                    max-height: 100% !important;
                                    min-width: 0 !important;
                                    min-height: 0 !important;
                                    object-fit: contain !important;
                                    transform: none !important;
                                }
                                #zenritec-click-overlay {
                                    position: fixed !important;
                                    top: 0 !important;
                                    left: 0 !important;
                                    width: 100vw !important;
                                    height: 100vh !important;
                                    z-index: 2147483647 !important;
                                    cursor: pointer !important;
                                    background: rgba(0,0,0,0.001) !important;
                                }
                            `;
                            (document.head || document.documentElement).appendChild(style);
                        }

                        // 以下のタイマー・監視・リスナーは 1 つのページに 1 組だけ。再実行では足さない
                        if (window.zenritecLiveStarted) return;
                        window.zenritecLiveStarted = true;

                        function fixTopMargins() {
                            try {
                                const pm = document.getElementById('page-manager');
                                if (pm && pm.style.marginTop !== '0px') {
                                    pm.style.setProperty('margin-top', '0px', 'important');
                                    pm.style.setProperty('padding-top', '0px', 'important');
                                }
                                const wf = document.querySelector('ytd-watch-flexy');
                                if (wf && wf.style.paddingTop !== '0px') {
                                    wf.style.setProperty('padding-top', '0px', 'important');
                                    wf.style.setProperty('margin-top', '0px', 'important');
                                }
                            } catch(e) {}
                        }
                        fixTopMargins();
                        setInterval(fixTopMargins, 300);

                        function eradicateBellButtons(root) {
                            if (!root) root = document;
                            try {
                                const targets = root.querySelectorAll(
                                    '.ytp-suggested-action, .ytp-suggested-action-badge, .ytp-offline-slate-buttons, .ytp-offline-slate-button, .ytp-offline-slate-close-button, .ytp-offline-slate-open-button, div[class*=\'suggested-action\'], button[class*=\'suggested-action\']'
                                );
                                targets.forEach(el => {
                                    try { el.remove(); } catch(e) { el.style.display = 'none'; }
                                });

                                const btns = root.querySelectorAll('button, yt-button-shape, ytd-button-renderer, div[role=\'button\'], .yt-spec-button-shape-next');
                                btns.forEach(el => {
                                    if (el.id === 'zenritec-click-overlay') return;
                                    const txt = (el.textContent || '').trim();
                                    const label = el.getAttribute('aria-label') || '';
                                    if (txt.includes('通知') || label.includes('通知') || label.includes('リマインダー') || txt.includes('リマインダー')) {
                                        try { el.remove(); } catch(e) { el.style.display = 'none'; }
                                    }
                                });

                                const all = root.querySelectorAll('*');
                                all.forEach(el => {
                                    if (el.shadowRoot) {
                                        eradicateBellButtons(el.shadowRoot);
                                    }
                                });
                            } catch(err) {}
                        }

                        eradicateBellButtons(document);
                        setInterval(() => eradicateBellButtons(document), 200);

                        try {
                            const observer = new MutationObserver(() => eradicateBellButtons(document));
                            observer.observe(document.body || document.documentElement, { childList: true, subtree: true });
                        } catch(e) {}

                        function triggerOpen(e) {
                            if (e && e.target && (e.target.closest('#zenritec-overlay-controls') || e.target.id === 'zenritec-overlay-btn-stop' || e.target.id === 'zenritec-overlay-btn-ext')) {
                                return;
                            }
                            if (e) {
                                try { e.preventDefault(); } catch(err){}
                                try { e.stopPropagation(); } catch(err){}
                                try { e.stopImmediatePropagation(); } catch(err){}
                            }
                            if (window.chrome && window.chrome.webview) {
                                window.chrome.webview.postMessage('open_live');
                            }
                        }

                        function ensureOverlay() {
                            let overlay = document.getElementById('zenritec-click-overlay');
                            if (!overlay) {
                                overlay = document.createElement('div');
                                overlay.id = 'zenritec-click-overlay';
                                overlay.title = 'クリックして通常のブラウザで大きく開く';
                                overlay.addEventListener('click', triggerOpen, true);
                                overlay.addEventListener('mousedown', triggerOpen, true);
                                (document.body || document.documentElement).appendChild(overlay);
                            }
                        }
                        ensureOverlay();
                        setInterval(ensureOverlay, 500);

                        function ensureOverlayButtons() {
                            let wrap = document.getElementById('zenritec-overlay-controls');
                            const targetParent = document.documentElement || document.body;

                            if (!wrap) {
                                wrap = document.createElement('div');
                                wrap.id = 'zenritec-overlay-controls';

                                // 1. ■ / ▶ ボタン (一時停止 / 再生) - くっきり極太完全不透明
                                const btnStop = document.createElement('button');
                                btnStop.id = 'zenritec-overlay-btn-stop';
                                btnStop.textContent = '■';
                                btnStop.title = '一時停止 / 再生';
                                btnStop.style.cssText = `
                                    background: #ff0000 !important;
                                    color: #ffffff !important;
                                    border: 1px solid #ffffff !important;
                                    border-radius: 3px !important;
                                    width: 22px !important;
                                    height: 18px !important;
                                    font-size: 10px !important;
                                    font-weight: 900 !important;
                                    cursor: pointer !important;
                                    display: flex !important;
                                    align-items: center !important;
                                    justify-content: center !important;
                                    padding: 0 !important;
                                    box-shadow: 0 1px 3px rgba(0,0,0,0.8) !important;
                                    transition: transform 0.1s !important;
                                `;
                                btnStop.addEventListener('mouseenter', () => { btnStop.style.transform = 'scale(1.1)'; });
                                btnStop.addEventListener('mouseleave', () => { btnStop.style.transform = 'scale(1)'; });
                                btnStop.addEventListener('mousedown', (e) => { e.stopPropagation(); }, true);
                                btnStop.addEventListener('click', (e) => {
                                    e.stopPropagation();
                                    e.preventDefault();
                                    const isStopped = btnStop.dataset.stopped === 'true';
                                    if (isStopped) {
                                        document.querySelectorAll('video, audio').forEach(v => { try { v.play(); } catch(err){} });
                                        btnStop.textContent = '■';
                                        btnStop.style.background = '#ff0000';
                                        btnStop.dataset.stopped = 'false';
                                    } else {
                                        document.querySelectorAll('video, audio').forEach(v => { try { v.pause(); } catch(err){} });
                                        btnStop.textContent = '▶';
                                        btnStop.style.background = '#00cc44';
                                        btnStop.dataset.stopped = 'true';
                                    }
                                }, true);

                                // 2. ↗ ボタン (別ウインドウで大きく開く) - コンパクトかつ鮮明
                                const btnExt = document.createElement('button');
                                btnExt.id = 'zenritec-overlay-btn-ext';
                                btnExt.textContent = '↗';
                                btnExt.title = '別ウインドウで大きく開く';
                                btnExt.style.cssText = `
                                    background: #0066ff !important;
                                    color: #ffffff !important;
                                    border: 1px solid #ffffff !important;
                                    border-radius: 3px !important;
                                    width: 22px !important;
                                    height: 18px !important;
                                    font-size: 12px !important;
                                    font-weight: 900 !important;
                                    cursor: pointer !important;
                                    display: flex !important;
                                    align-items: center !important;
                                    justify-content: center !important;
                                    padding: 0 !important;
                                    box-shadow: 0 1px 3px rgba(0,0,0,0.8) !important;
                                    transition: transform 0.1s !important;
                                `;
                                btnExt.addEventListener('mouseenter', () => { btnExt.style.transform = 'scale(1.1)'; });
                                btnExt.addEventListener('mouseleave', () => { btnExt.style.transform = 'scale(1)'; });
                                btnExt.addEventListener('mousedown', (e) => { e.stopPropagation(); }, true);
                                btnExt.addEventListener('click', (e) => {
                                    e.stopPropagation();
                                    e.preventDefault();
                                    if (window.chrome && window.chrome.webview) {
                                        window.chrome.webview.postMessage('open_live');
                                    }
                                }, true);

                                wrap.appendChild(btnStop);
                                wrap.appendChild(btnExt);
                                targetParent.appendChild(wrap);
                            } else {
                                if (wrap.parentElement !== targetParent) {
                                    targetParent.appendChild(wrap);
                                }
                            }

                            // 画面最上端ギリギリ（top: 4px, right: 4px）に配置
                            wrap.style.cssText = `
                                position: fixed !important;
                                top: 4px !important;
                                right: 4px !important;
                                z-index: 2147483647 !important;
                                display: flex !important;
                                gap: 3px !important;
                                align-items: center !important;
                                background: transparent !important;
                                padding: 0 !important;
                                border: none !important;
                                box-shadow: none !important;
                                pointer-events: auto !important;
                            `;
                        }
                        ensureOverlayButtons();
                        setInterval(ensureOverlayButtons, 500);

                        function forceFillPlayer() {
                            try {
                                const player = document.querySelector('#movie_player') || document.querySelector('.html5-video-player');
                                if (player) {
                                    player.style.setProperty('position', 'fixed', 'important');
                                    player.style.setProperty('top', '0px', 'important');
                                    player.style.setProperty('left', '0px', 'important');
                                    player.style.setProperty('width', '100vw', 'important');
                                    player.style.setProperty('height', '100vh', 'important');
                                    player.style.setProperty('max-width', '100vw', 'important');
                                    player.style.setProperty('max-height', '100vh', 'important');
                                    player.style.setProperty('z-index', '1000', 'important');
                                }
                                const video = document.querySelector('.html5-video-player video') || document.querySelector('video');
                                if (video) {
                                    video.style.setProperty('position', 'absolute', 'important');
                                    video.style.setProperty('top', '0px', 'important');
                                    video.style.setProperty('left', '0px', 'important');
                                    video.style.setProperty('width', '100%', 'important');
                                    video.style.setProperty('height', '100%', 'important');
                                    video.style.setProperty('object-fit', 'cover', 'important');
                                }
                            } catch(e) {}
                        }
                        forceFillPlayer();
                        setInterval(forceFillPlayer, 200);

                        window.addEventListener('click', triggerOpen, true);
                        window.addEventListener('mousedown', triggerOpen, true);
                    })();
                ");
                    }
                    catch { }
                };

                // SourceChanged (SPA内遷移・復帰対応)
                _webViewYoutube.CoreWebView2.SourceChanged += async (s, e) =>
                {
                    // SourceChanged fires whenever the view's address changes. That includes
                    // changes inside the same document, such as history updates that create no new
                    // document and that the document-created script therefore never sees. Running
                    // the script here reaches those pages too. The script checks its element ids
                    // and its per-page window flag first, so running it from this handler and from
                    // the completed-navigation handler on the same page still leaves one style
                    // sheet, one overlay, one button bar and one set of timers.
                    try
                    {
                        // Inside the script, once per page, repeating timers keep restoring the
                        // layout. Top margins are reset every 300 ms. Player extras and buttons
                        // whose text or label holds the notification or reminder words are removed
                        // every 200 ms, about five passes a second, plus a DOM observer, and the
                        // pass descends into shadow roots. The overlay and button bar are rebuilt
                        // every 500 ms if missing. Capture-phase click and mousedown listeners
                        // post the open message unless the target is inside the button bar. The
                        // pause button toggles every video and audio element and keeps its state
                        // in a data attribute.
                        await _webViewYoutube.CoreWebView2.ExecuteScriptAsync(@"
                    (() => {
                        const existing = document.getElementById('zenritec-live-style');
                        if (!existing) {
                            const style = document.createElement('style');
                            style.id = 'zenritec-live-style';
                            style.textContent = `
                                :root {
                                    --ytd-masthead-height: 0px !important;
                                    --ytd-toolbar-height: 0px !important;
                                    --ytd-watch-flexy-space-above-player: 0px !important;
                                }
                                html, body, ytd-app, #page-manager, #columns, #primary, #primary-inner,
                                #player, #player-container, #player-container-outer, #player-container-inner,
                                .html5-video-player, video {
                                    background: #000000 !important;
                                    background-color: #000000 !important;
                                    overflow: hidden !important;
                                    scrollbar-width: none !important;
                                    -ms-overflow-style: none !important;
                                }
                                #page-manager {
                                    margin-top: 0px !important;
                                    padding-top: 0px !important;
                                }
                                ytd-watch-flexy {
                                    --ytd-watch-flexy-space-above-player: 0px !important;
                                    margin-top: 0px !important;
                                    padding-top: 0px !important;
                                }
                                ::-webkit-scrollbar {
                                    display: none !important;
                                    width: 0 !important;
                                    height: 0 !important;
                                }
                                #masthead-container, ytd-masthead, #masthead, ytd-mini-guide-renderer,
                                ytd-live-chat-frame, #below, #secondary, #comments, ytd-watch-metadata,
                                #chat-container, tp-yt-app-drawer, #guide, header,
                                .ytp-suggested-action,
                                .ytp-suggested-action-badge,
                                .ytp-suggested-action-badge-with-offline-slate,
                                .ytp-suggested-action-badge-expanded,
                                div[class*='suggested-action'],
                                button[class*='suggested-action'],
                                .ytp-offline-slate-buttons,
                                .ytp-offline-slate-button,
                                .ytp-offline-slate-close-button,
                                .ytp-offline-slate-open-button,
                                div[class*='offline-slate'] button,
                                div[class*='offline-slate'] yt-button-shape,
                                div[class*='offline-slate'] .yt-spec-button-shape-next,
                                button[aria-label*='通知'], button[aria-label*='リマインダー'],
                                ytd-button-renderer:has(button[aria-label*='通知']),
                                .ytp-offline-slate-bar,
                                .ytp-offline-slate-bar-primary-text,
                                .ytp-offline-slate-bar-secondary-text { 
                                    display: none !important; 
                                    visibility: hidden !important;
                                    opacity: 0 !important;
                                    width: 0 !important;
                                    height: 0 !important;
                                    pointer-events: none !important;
                                    position: absolute !important;
                                    left: -9999px !important;
                                }
                                #columns, #primary, #primary-inner { 
                                    padding: 0 !important; 
                                    margin: 0 !important; 
                                }
                                #movie_player, .html5-video-player,
                                .html5-video-container,
                                .ytp-cued-thumbnail-overlay,
                                .ytp-cued-thumbnail-overlay-image,
                                .ytp-offline-slate,
                                .ytp-offline-slate-background,
                                .ytp-player-content {
                                    position: absolute !important;
                                    top: 0 !important;
                                    left: 0 !important;
                                    width: 100% !important;
                                    height: 100% !important;
                                    max-width: 100% !important;
                                    max-height: 100% !important;
                                    min-width: 0 !important;
                                    min-height: 0 !important;
                                    margin: 0 !important;
                                    padding: 0 !important;
                                    transform: none !important;
                                    background-size: contain !important;
                                    background-position: center center !important;
                                    background-repeat: no-repeat !important;
                                    box-sizing: border-box !important;
                                }
                                #movie_player, .html5-video-player {
                                    position: fixed !important;
                                    width: 100vw !important;
                                    height: 100vh !important;
                                    max-width: 100vw !important;
                                    max-height: 100vh !important;
                                    z-index: 1000 !important;
                                }
                                .ytp-cued-thumbnail-overlay-image,
                                .ytp-offline-slate-background {
                                    background-size: contain !important;
                                    background-position: center center !important;
                                    background-repeat: no-repeat !important;
                                    transform: none !important;
                                    width: 100% !important;
                                    height: 100% !important;
                                }
                                .html5-video-player video, video {
                                    position: absolute !important;
                                    top: 0 !important;
                                    left: 0 !important;
                                    width: 100% !important;
                                    height: 100% !important;
                                    max-width: 100% !important;
                                    max-height: 100% !important;
                                    min-width: 0 !important;
                                    min-height: 0 !important;
                                    object-fit: contain !important;
                                    transform: none !important;
                                }
                                #zenritec-click-overlay {
                                    position: fixed !important;
                                    top: 0 !important;
                                    left: 0 !important;
                                    width: 100vw !important;
                                    height: 100vh !important;
                                    z-index: 2147483647 !important;
                                    cursor: pointer !important;
                                    background: rgba(0,0,0,0.001) !important;
                                }
                            `;
                            (document.head || document.documentElement).appendChild(style);
                        }

                        // 以下のタイマー・監視・リスナーは 1 つのページに 1 組だけ。再実行では足さない
                        if (window.zenritecLiveStarted) return;
                        window.zenritecLiveStarted = true;

                        function fixTopMargins() {
                            try {
                                const pm = document.getElementById('page-manager');
                                if (pm && pm.style.marginTop !== '0px') {
                                    pm.style.setProperty('margin-top', '0px', 'important');
                                    pm.style.setProperty('padding-top', '0px', 'important');
                                }
                                const wf = document.querySelector('ytd-watch-flexy');
                                if (wf && wf.style.paddingTop !== '0px') {
                                    wf.style.setProperty('padding-top', '0px', 'important');
                                    wf.style.setProperty('margin-top', '0px', 'important');
                                }
                            } catch(e) {}
                        }
                        fixTopMargins();
                        setInterval(fixTopMargins, 300);

                        function eradicateBellButtons(root) {
                            if (!root) root = document;
                            try {
                                const targets = root.querySelectorAll(
                                    '.ytp-suggested-action, .ytp-suggested-action-badge, .ytp-offline-slate-buttons, .ytp-offline-slate-button, .ytp-offline-slate-close-button, .ytp-offline-slate-open-button, div[class*=\'suggested-action\'], button[class*=\'suggested-action\']'
                                );
                                targets.forEach(el => {
                                    try { el.remove(); } catch(e) { el.style.display = 'none'; }
                                });

                                const btns = root.querySelectorAll('button, yt-button-shape, ytd-button-renderer, div[role=\'button\'], .yt-spec-button-shape-next');
                                btns.forEach(el => {
                                    if (el.id === 'zenritec-click-overlay') return;
                                    const txt = (el.textContent || '').trim();
                                    const label = el.getAttribute('aria-label') || '';
                                    if (txt.includes('通知') || label.includes('通知') || label.includes('リマインダー') || txt.includes('リマインダー')) {
                                        try { el.remove(); } catch(e) { el.style.display = 'none'; }
                                    }
                                });

                                const all = root.querySelectorAll('*');
                                all.forEach(el => {
                                    if (el.shadowRoot) {
                                        eradicateBellButtons(el.shadowRoot);
                                    }
                                });
                            } catch(err) {}
                        }

                        eradicateBellButtons(document);
                        setInterval(() => eradicateBellButtons(document), 200);

                        try {
                            const observer = new MutationObserver(() => eradicateBellButtons(document));
                            observer.observe(document.body || document.documentElement, { childList: true, subtree: true });
                        } catch(e) {}

                        function triggerOpen(e) {
                            if (e && e.target && (e.target.closest('#zenritec-overlay-controls') || e.target.id === 'zenritec-overlay-btn-stop' || e.target.id === 'zenritec-overlay-btn-ext')) {
                                return;
                            }
                            if (e) {
                                try { e.preventDefault(); } catch(err){}
                                try { e.stopPropagation(); } catch(err){}
                                try { e.stopImmediatePropagation(); } catch(err){}
                            }
                            if (window.chrome && window.chrome.webview) {
                                window.chrome.webview.postMessage('open_live');
                            }
                        }

                        function ensureOverlay() {
                            let overlay = document.getElementById('zenritec-click-overlay');
                            if (!overlay) {
                                overlay = document.createElement('div');
                                overlay.id = 'zenritec-click-overlay';
                                overlay.title = 'クリックして通常のブラウザで大きく開く';
                                overlay.addEventListener('click', triggerOpen, true);
                                overlay.addEventListener('mousedown', triggerOpen, true);
                                (document.body || document.documentElement).appendChild(overlay);
                            }
                        }
                        ensureOverlay();
                        setInterval(ensureOverlay, 500);

                        function ensureOverlayButtons() {
                            let wrap = document.getElementById('zenritec-overlay-controls');
                            const targetParent = document.documentElement || document.body;

                            if (!wrap) {
                                wrap = document.createElement('div');
                                wrap.id = 'zenritec-overlay-controls';

                                // 1. ■ / ▶ ボタン (一時停止 / 再生) - くっきり極太完全不透明
                                const btnStop = document.createElement('button');
                                btnStop.id = 'zenritec-overlay-btn-stop';
                                btnStop.textContent = '■';
                                btnStop.title = '一時停止 / 再生';
                                btnStop.style.cssText = `
                                    background: #ff0000 !important;
                                    color: #ffffff !important;
                                    border: 1px solid #ffffff !important;
                                    border-radius: 3px !important;
                                    width: 22px !important;
                                    height: 18px !important;
                                    font-size: 10px !important;
                                    font-weight: 900 !important;
                                    cursor: pointer !important;
                                    display: flex !important;
                                    align-items: center !important;
                                    justify-content: center !important;
                                    padding: 0 !important;
                                    box-shadow: 0 1px 3px rgba(0,0,0,0.8) !important;
                                    transition: transform 0.1s !important;
                                `;
                                btnStop.addEventListener('mouseenter', () => { btnStop.style.transform = 'scale(1.1)'; });
                                btnStop.addEventListener('mouseleave', () => { btnStop.style.transform = 'scale(1)'; });
                                btnStop.addEventListener('mousedown', (e) => { e.stopPropagation(); }, true);
                                btnStop.addEventListener('click', (e) => {
                                    e.stopPropagation();
                                    e.preventDefault();
                                    const isStopped = btnStop.dataset.stopped === 'true';
                                    if (isStopped) {
                                        document.querySelectorAll('video, audio').forEach(v => { try { v.play(); } catch(err){} });
                                        btnStop.textContent = '■';
                                        btnStop.style.background = '#ff0000';
                                        btnStop.dataset.stopped = 'false';
                                    } else {
                                        document.querySelectorAll('video, audio').forEach(v => { try { v.pause(); } catch(err){} });
                                        btnStop.textContent = '▶';
                                        btnStop.style.background = '#00cc44';
                                        btnStop.dataset.stopped = 'true';
                                    }
                                }, true);

                                // 2. ↗ ボタン (別ウインドウで大きく開く) - コンパクトかつ鮮明
                                const btnExt = document.createElement('button');
                                btnExt.id = 'zenritec-overlay-btn-ext';
                                btnExt.textContent = '↗';
                                btnExt.title = '別ウインドウで大きく開く';
                                btnExt.style.cssText = `
                                    background: #0066ff !important;
                                    color: #ffffff !important;
                                    border: 1px solid #ffffff !important;
                                    border-radius: 3px !important;
                                    width: 22px !important;
                                    height: 18px !important;
                                    font-size: 12px !important;
                                    font-weight: 900 !important;
                                    cursor: pointer !important;
                                    display: flex !important;
                                    align-items: center !important;
                                    justify-content: center !important;
                                    padding: 0 !important;
                                    box-shadow: 0 1px 3px rgba(0,0,0,0.8) !important;
                                    transition: transform 0.1s !important;
                                `;
                                btnExt.addEventListener('mouseenter', () => { btnExt.style.transform = 'scale(1.1)'; });
                                btnExt.addEventListener('mouseleave', () => { btnExt.style.transform = 'scale(1)'; });
                                btnExt.addEventListener('mousedown', (e) => { e.stopPropagation(); }, true);
                                btnExt.addEventListener('click', (e) => {
                                    e.stopPropagation();
                                    e.preventDefault();
                                    if (window.chrome && window.chrome.webview) {
                                        window.chrome.webview.postMessage('open_live');
                                    }
                                }, true);

                                wrap.appendChild(btnStop);
                                wrap.appendChild(btnExt);
                                targetParent.appendChild(wrap);
                            } else {
                                if (wrap.parentElement !== targetParent) {
                                    targetParent.appendChild(wrap);
                                }
                            }

                            // 画面最上端ギリギリ（top: 4px, right: 4px）に配置
                            wrap.style.cssText = `
                                position: fixed !important;
                                top: 4px !important;
                                right: 4px !important;
                                z-index: 2147483647 !important;
                                display: flex !important;
                                gap: 3px !important;
                                align-items: center !important;
                                background: transparent !important;
                                padding: 0 !important;
                                border: none !important;
                                box-shadow: none !important;
                                pointer-events: auto !important;
                            `;
                        }
                        ensureOverlayButtons();
                        setInterval(ensureOverlayButtons, 500);

                        function forceFillPlayer() {
                            try {
                                const player = document.querySelector('#movie_player') || document.querySelector('.html5-video-player');
                                if (player) {
                                    player.style.setProperty('position', 'fixed', 'important');
                                    player.style.setProperty('top', '0px', 'important');
                                    player.style.setProperty('left', '0px', 'important');
                                    player.style.setProperty('width', '100vw', 'important');
                                    player.style.setProperty('height', '100vh', 'important');
                                    player.style.setProperty('max-width', '100vw', 'important');
                                    player.style.setProperty('max-height', '100vh', 'important');
                                    player.style.setProperty('z-index', '1000', 'important');
                                }
                                const video = document.querySelector('.html5-video-player video') || document.querySelector('video');
                                if (video) {
                                    video.style.setProperty('position', 'absolute', 'important');
                                    video.style.setProperty('top', '0px', 'important');
                                    video.style.setProperty('left', '0px', 'important');
                                    video.style.setProperty('width', '100%', 'important');
                                    video.style.setProperty('height', '100%', 'important');
                                    video.style.setProperty('object-fit', 'cover', 'important');
                                }
                            } catch(e) {}
                        }
                        forceFillPlayer();
                        setInterval(forceFillPlayer, 200);

                        window.addEventListener('click', triggerOpen, true);
                        window.addEventListener('mousedown', triggerOpen, true);
                    })();
                ");
                    }
                    catch { }
                };

                // Navigation starts only after every handler and the document-created script are
                // registered, so the first page is filtered and scripted like any later one.
                // Navigate returns as soon as loading has begun; the page arrives later through
                // the events above. This address starts with the first allowed prefix in the
                // navigation filter, which is why the load stays in the view instead of being
                // cancelled and handed to the system browser.
                _webViewYoutube.CoreWebView2.Navigate("https://www.youtube.com/@jraofficial/live");
            }
            catch { }
        }

        /// <summary>
        /// Launches an address in the system's default handler, but only if it parses as an
        /// absolute URI with the http or https scheme; anything else returns without doing
        /// anything. Examples: a relative path fails TryCreate, and a mailto address parses but has
        /// the mailto scheme, so neither launches. The method is static and reads no form state, so
        /// the WebView2 event handlers can call it directly. Those callers wrap it in try-catch
        /// because the launch step itself can throw.
        /// </summary>
        private static void OpenInDefaultBrowser(string uri)
        {
            // Uri.Scheme is lowercase after parsing, so comparing it with the lowercase scheme
            // constants also accepts an input written with a capitalized scheme such as HTTPS. A
            // null or empty input makes TryCreate return false, and the method then returns
            // without launching anything.
            if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
                (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps))
            {
                // UseShellExecute must be true for a bare address to be opened this way, since the
                // shell then picks the registered browser. On .NET Core and later its default is
                // false, so this setting is required there. The normalized AbsoluteUri is passed
                // rather than the raw input, so escaping is as the Uri parser produced it. Errors
                // from the launch, such as no registered handler, propagate to the caller. The
                // returned Process is not kept.
                Process.Start(new ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
            }
        }
    }
}

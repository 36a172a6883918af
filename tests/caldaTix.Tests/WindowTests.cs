/*
 * Tests the main form's browser panes, side panel, status box and self-update by reaching private
 * members through reflection and the shared UI helpers. Each test opens Form1 from a list of
 * settings lines, acts on named controls or calls protected handlers directly, then waits on
 * visible effects such as status text, colours, script results or files. The update test writes
 * version and program files under Server.Data and the local publish path and removes them
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using caldaTix.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static caldaTix.Tests.Ui;

namespace caldaTix.Tests;

public class WindowTests
{
    [Fact]
    public void J11_IpatBrowserSiteSwitchAndZoom() => Run(async () =>
    {
        using var pages = new PageServer();
        var form = await OpenMain("Email=", "HideStartup=True", "ZoomFactor=1.00");
        var status = Get<TextBox>(form, "_txtStatus");
        var view = Get<WebView2>(form, "_webView");
        var switchSite = Get<Button>(form, "_btnSwitchSite");
        // Status text changes several times while a page loads, so every value is kept in seen;
        // checking Text once could miss a message that was already replaced.
        var seen = new List<string> { status.Text };
        status.TextChanged += (s, e) => seen.Add(status.Text);
        await WaitFor(() => seen.Contains("表示完了: https://www.ipat.jra.go.jp/"), "ipat page");

        // Each click flips _isTaikenMode, and the caption names the site the next click would
        // open; the panel colour shows which mode is active.
        switchSite.PerformClick();
        Assert.Equal(("本番即PATを開く", true), (switchSite.Text, Get<bool>(form, "_isTaikenMode")));
        await WaitFor(() => Get<Panel>(form, "_pnlBrowser").BackColor.ToArgb() == System.Drawing.Color.FromArgb(255, 232, 232).ToArgb(), "pink theme");
        await WaitFor(() => seen.Contains("読み込み中: https://www.jra.go.jp/IPAT_TAIKEN/s-pat/pw_010_i.html"), "trial site");
        switchSite.PerformClick();
        Assert.Equal(("体験サイトを開く", false), (switchSite.Text, Get<bool>(form, "_isTaikenMode")));
        await WaitFor(() => Get<Panel>(form, "_pnlBrowser").BackColor.ToArgb() == System.Drawing.Color.FromArgb(245, 247, 250).ToArgb(), "live theme");

        // 体験の URL に着けばモードが自動で切り替わる
        view.CoreWebView2.Navigate(pages.Url("IPAT_TAIKEN/page.html"));
        await WaitFor(() => Get<bool>(form, "_isTaikenMode") && switchSite.Text == "本番即PATを開く", "mode from URL");

        // The zoom buttons are found by their caption because no field name is used for them here.
        var zoomIn = Find<Button>(form, "＋");
        var zoomOut = Find<Button>(form, "－");
        zoomIn.PerformClick();
        zoomIn.PerformClick();
        // Two steps up from 1.00 reach 1.20, which shows as 120%, is applied to the view and is
        // written to the settings file at once.
        Assert.Equal(("120%", 1.2, "1.20"), (Get<Button>(form, "_btnZoomReset").Text, view.ZoomFactor, ReadIni()["ZoomFactor"]));
        await WaitForScript(view, "Math.round(window.devicePixelRatio * 100)", "120");
        // From 0.55, two steps down would go below the lower bound, and the label stops at 50%;
        // from 2.95, two steps up stop at 300%, so both ends are clamped.
        Set(form, "_zoomFactor", 0.55);
        zoomOut.PerformClick();
        zoomOut.PerformClick();
        Assert.Equal("50%", Get<Button>(form, "_btnZoomReset").Text);
        Set(form, "_zoomFactor", 2.95);
        zoomIn.PerformClick();
        zoomIn.PerformClick();
        Assert.Equal("300%", Get<Button>(form, "_btnZoomReset").Text);
        Click(form, "_btnZoomReset");
        Assert.Equal(("100%", "1.00"), (Get<Button>(form, "_btnZoomReset").Text, ReadIni()["ZoomFactor"]));
    });

    [Fact]
    public void J12_LiveVideoPaneRunsThePageScriptAndKeepsToTheAllowlist() => Run(async () =>
    {
        using var pages = new PageServer();
        // The variable is read when the browser process starts, so the host mapping sends the live
        // page to the local PageServer; finally restores only the certificate flag for forms
        // opened later.
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", $"--host-resolver-rules=\"MAP www.youtube.com 127.0.0.1:{pages.Port}\" --ignore-certificate-errors");
        Form1 form;
        try { form = await OpenMain("Email=", "HideStartup=True"); }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--ignore-certificate-errors"); }
        const string live = "https://www.youtube.com/@jraofficial/live";
        var yt = Get<WebView2>(form, "_webViewYoutube");
        await WaitFor(() => yt.CoreWebView2 != null && yt.Source?.ToString() == live, "live page");
        // The injected script adds these four element ids, so their presence shows it ran on the
        // served page.
        await WaitForScript(yt, "['zenritec-live-style', 'zenritec-click-overlay', 'zenritec-overlay-btn-stop', 'zenritec-overlay-btn-ext'].every(id => document.getElementById(id))", "true");

        var messages = new List<string>();
        // The overlay's external button posts open_live back to the host through the web message
        // channel.
        yt.CoreWebView2.WebMessageReceived += (s, e) => messages.Add(e.TryGetWebMessageAsString());
        await yt.ExecuteScriptAsync("document.getElementById('zenritec-overlay-btn-ext').click()");
        await WaitFor(() => messages.Contains("open_live"), "open_live message");

        // 読み込み後にもページ内の遷移でもスクリプトを流し直すが、タイマーは増やさない（live のページが setInterval を数える）
        await WaitForScript(yt, "window.intervalsAfterLoad > 0", "true");
        // The pause lets any extra timers start before the count is taken; an unchanged count
        // after a pushState and replaceState round trip shows that re-injection added none.
        await Task.Delay(1000);
        string intervals = await yt.ExecuteScriptAsync("window.intervalsAfterLoad");
        await yt.ExecuteScriptAsync("history.pushState(null, '', '?route'); 1");
        await WaitFor(() => yt.Source.ToString() == live + "?route", "in-page route");
        await yt.ExecuteScriptAsync("history.replaceState(null, '', location.pathname); 1");
        await WaitFor(() => yt.Source.ToString() == live, "route back");
        await Task.Delay(1000);
        Assert.Equal(intervals, await yt.ExecuteScriptAsync("window.intervalsAfterLoad"));

        // 許可リストの外への遷移は止められ、ペインは元のページのまま
        var cancelled = new List<string>();
        // Only navigations already cancelled when this handler runs are recorded, so the list
        // holds those blocked by an earlier handler.
        yt.CoreWebView2.NavigationStarting += (s, e) => { if (e.Cancel) cancelled.Add(e.Uri); };
        await yt.ExecuteScriptAsync("location.href = 'https://www.example.org/other'");
        await WaitFor(() => cancelled.Contains("https://www.example.org/other"), "navigation cancelled");
        await Task.Delay(500);
        Assert.Equal(live, yt.Source.ToString());

        var popups = new List<CoreWebView2NewWindowRequestedEventArgs>();
        yt.CoreWebView2.NewWindowRequested += (s, e) => popups.Add(e);
        await yt.ExecuteScriptAsync("window.open('https://www.example.org/popup'); 1");
        await WaitFor(() => popups.Count == 1, "window.open");
        // Handled being set shows the form consumed the popup request instead of letting a new
        // window open.
        Assert.True(popups[0].Handled);
    });

    [Fact]
    public void J13_RightPanelToggleIsSaved() => Run(async () =>
    {
        var form = await OpenMain("Email=", "HideStartup=True", "IsLeftPanelVisible=True");
        var split = Get<SplitContainer>(form, "_splitContainer");
        Click(form, "_btnToggleSide");
        // The button text and the saved flag follow Panel2Collapsed, so one click hides the right
        // pane and the next shows it again, each saved at once.
        Assert.Equal((true, "📺 右パネルを表示", "False"), (split.Panel2Collapsed, Get<Button>(form, "_btnToggleSide").Text, ReadIni()["IsLeftPanelVisible"]));
        Click(form, "_btnToggleSide");
        Assert.Equal((false, "📺 右パネルを隠す", "True"), (split.Panel2Collapsed, Get<Button>(form, "_btnToggleSide").Text, ReadIni()["IsLeftPanelVisible"]));
        Assert.Equal((split.SplitterDistance.ToString(), Get<SplitContainer>(form, "_sideSplit").SplitterDistance.ToString()),
            (ReadIni()["SplitterDistance"], ReadIni()["LeftSplitterDistance"]));
    });

    [Fact]
    public void J14_SmartphoneLinkReportsTheBrowserFailure() => Run(async () =>
    {
        var form = await OpenMain("Email=j14@example.jp", "HideStartup=True");
        var link = Find<LinkLabel>(form, "📱スマホ確認");
        // The protected OnLinkClicked is called through reflection to raise LinkClicked without a
        // mouse; the failed browser launch is then reported under an error caption.
        Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
        Assert.StartsWith("ブラウザの起動に失敗しました", (await WaitMessage("エラー")).Text);
    });

    [Fact]
    public void J15_DoubleClickOnStatusCopiesItAndFlashes() => Run(async () =>
    {
        var form = await OpenMain("Email=", "HideStartup=True");
        var status = Get<TextBox>(form, "_txtStatus");
        var flashes = new List<Control>();
        var removed = new List<Control>();
        // A flash is recognised as a control added to the form that holds a label with the flash
        // text; removal of that same control shows it was taken down.
        form.ControlAdded += (s, e) => { if (e.Control.Controls.OfType<Label>().Any(l => l.Text.Contains("カメラフラッシュ"))) flashes.Add(e.Control); };
        form.ControlRemoved += (s, e) => removed.Add(e.Control);
        await WaitFor(() => status.Text.StartsWith("表示完了"), "page shown");
        string text = status.Text;
        Call(status, "OnDoubleClick", EventArgs.Empty);
        await WaitFor(() => flashes.Count == 1 && removed.Contains(flashes[0]), "flash shown and removed");
        Assert.Equal(text, Clipboard.GetText());
    });

    [Fact]
    public void J16_NewerVersionIsOfferedAndDownloaded() => Run(async () =>
    {
        string arch = Environment.Is64BitProcess ? "x64" : "x86";
        string dir = Path.Combine(Server.Data, "update", "caldaTix_IPAT", arch);
        string local = Path.GetFullPath((string)Call(typeof(AutoUpdateService), "get_LocalPublishPath"));
        string newExe = Path.Combine(Dir, Path.GetFileName(Application.ExecutablePath) + ".new");
        Directory.CreateDirectory(dir);
        File.Delete(newExe);
        // The offered program is 4096 bytes, so the downloaded copy can be identified by its
        // length.
        File.WriteAllBytes(Path.Combine(dir, "caldaTix_ipat.exe"), new byte[4096]);
        try
        {
            // The version line carries a byte order mark, a build suffix and a line break, which
            // must be stripped before the comparison.
            File.WriteAllText(Path.Combine(dir, "version.txt"), "\uFEFF999.0.0+build\r\n");
            // Answers supplies the reply to the next confirmation box; No here means nothing is
            // fetched.
            Answers.Enqueue(DialogResult.No);
            AutoUpdateService.CheckForUpdates(false);
            await WaitMessage("バージョンアップ確認");
            Assert.False(File.Exists(newExe));

            var form = await OpenMain("Email=", "HideStartup=True");
            await WaitFor(() => Messages.Count(m => m.Caption == "バージョンアップ確認") == 2, "second offer");
            await WaitFor(() => File.Exists(Path.Combine(Dir, "update.bat")) && File.Exists(newExe), "download");
            Assert.Equal(4096, new FileInfo(newExe).Length);
            // Mono は update.bat を起動できないので、失敗を知らせる
            await WaitMessage("エラー");

            Messages.Clear();
            // An older server version must produce no message at all, which is checked after a
            // two-second wait.
            File.WriteAllText(Path.Combine(dir, "version.txt"), "0.0.1");
            AutoUpdateService.CheckForUpdates(false);
            await Task.Delay(2000);
            Assert.Empty(Messages);

            // サーバーに届かないときは、手元の publish の CPU 別フォルダーの版とプログラムを使う
            File.Delete(Path.Combine(dir, "version.txt"));
            File.Delete(Path.Combine(dir, "caldaTix_ipat.exe"));
            File.Delete(newExe);
            // Its 2048-byte program tells the copy from the publish folder apart from the earlier
            // 4096-byte download.
            Directory.CreateDirectory(Path.Combine(local, arch));
            File.WriteAllText(Path.Combine(local, arch, "version.txt"), "999.0.0");
            File.WriteAllBytes(Path.Combine(local, arch, "caldaTix_ipat.exe"), new byte[2048]);
            AutoUpdateService.CheckForUpdates(false);
            await WaitMessage("バージョンアップ確認");
            await WaitFor(() => File.Exists(newExe), "copy from the publish folder");
            Assert.Equal(2048, new FileInfo(newExe).Length);
            await WaitMessage("エラー");
        }
        finally
        {
            // Cleanup runs even when an assertion fails, so leftover files cannot make a later run
            // see a newer version.
            if (Directory.Exists(local)) Directory.Delete(local, true);
            File.Delete(Path.Combine(dir, "version.txt"));
            File.Delete(newExe);
            File.Delete(Path.Combine(Dir, "update.bat"));
        }
    });

    /// <summary>
    /// Each row gives the raw server text, its cleaned form, the running version and whether an
    /// update is due; 1.2.10 beats 1.2.9 because the parts compare as numbers, 1.2.9+local equals
    /// 1.2.9, and unparsable text is never newer.
    /// </summary>
    [Theory]
    [InlineData("\uFEFF1.2.10+abc\r\n", "1.2.10", "1.2.9", true)]
    [InlineData(" 2.0.0\t", "2.0.0", "1.9.9", true)]
    [InlineData("1.2.9", "1.2.9", "1.2.9+local", false)]
    [InlineData("1.2.8", "1.2.8", "1.2.9", false)]
    [InlineData("abc", "abc", "1.0.0", false)]
    public void IsNewerVersionCleansBothSides(string latest, string cleaned, string current, bool newer)
    {
        Assert.Equal(cleaned, (string)Call(typeof(AutoUpdateService), "CleanVersion", latest));
        Assert.Equal(newer, (bool)Call(typeof(AutoUpdateService), "IsNewerVersion", latest, current));
    }
}

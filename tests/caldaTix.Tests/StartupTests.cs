/*
 * Tests the licence dialog that decides whether the program launches, and the settings file that
 * carries user choices and window size from one run to the next. Each test reads and writes the
 * shared settings file at IniPath, so each one first deletes or rewrites it before acting.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static caldaTix.Tests.Ui;

namespace caldaTix.Tests;

public class StartupTests
{
    [Fact]
    public void J1_LicenceDialogDecidesWhetherTheProgramStarts() => Run(() =>
    {
        // Both files are removed so the dialog behaves as on a first launch; a settings file left
        // by another test would count as prior acceptance.
        string eulaTxt = Path.Combine(Dir, "使用許諾.txt");
        File.Delete(IniPath);
        File.Delete(eulaTxt);

        OnForm<EulaForm>(f => { Click(f, "_btnDecline"); return Task.CompletedTask; });
        Assert.False(EulaForm.CheckAndShowEula());
        // Declining must leave no settings file behind, yet the licence text file is still written
        // out.
        Assert.False(File.Exists(IniPath));
        Assert.Contains("使用許諾契約書", File.ReadAllText(eulaTxt));

        OnForm<EulaForm>(f =>
        {
            // Accept stays disabled until the agree box is ticked, so the box is set before the
            // click.
            Assert.False(Get<Button>(f, "_btnAccept").Enabled);
            Get<CheckBox>(f, "_chkAgree").Checked = true;
            Click(f, "_btnAccept");
            return Task.CompletedTask;
        });
        Assert.True(EulaForm.CheckAndShowEula());
        Assert.Equal("1", ReadIni()["EulaAccepted"]);

        // 既存の設定ファイルは同意済み扱い。EulaAccepted=1 は一度だけ足される
        WriteIni("Email=a@example.jp");
        Assert.True(EulaForm.CheckAndShowEula());
        // Called twice to show that the second call finds the flag already present and does not
        // append it again.
        Assert.True(EulaForm.CheckAndShowEula());
        Assert.Single(File.ReadAllLines(IniPath), l => l == "EulaAccepted=1");
        return Task.CompletedTask;
    });

    [Fact]
    public void J2_SettingsAndWindowSizeSurviveARestart() => Run(async () =>
    {
        string line = "U0123456789abcdef0123456789abcdef";
        var form = await OpenMain("Email=", "NotifyTarget=all", "NotifyTiming=summary", "NotifyMethod=line", "LineUserId=" + line,
            "HideStartup=True", "LeftSplitterDistance=300", "IsBetPanelVisible=False", "ZoomFactor=1.30", "WindowWidth=1100", "WindowHeight=700");
        Assert.Equal(new System.Drawing.Size(1100, 700), form.Size);
        Assert.Equal("130%", Get<Button>(form, "_btnZoomReset").Text);
        Assert.Equal(1.3, Get<Microsoft.Web.WebView2.WinForms.WebView2>(form, "_webView").ZoomFactor);
        Assert.True(Get<SplitContainer>(form, "_splitContainer").Panel2Collapsed);
        await WaitFor(() => Get<TextBox>(form, "_txtStatus").Text.Contains("https://www.ipat.jra.go.jp/"), "ipat navigation");

        form.Size = new System.Drawing.Size(1200, 750);
        Close(form);
        var ini = ReadIni();
        // After Close, the saved size is the one set just before closing, not the 1100 by 700 the
        // form opened with.
        Assert.Equal(("1200", "750", "1.30"), (ini["WindowWidth"], ini["WindowHeight"], ini["ZoomFactor"]));
        Assert.Equal(("all", "summary", "line", line, "True", "False"),
            (ini["NotifyTarget"], ini["NotifyTiming"], ini["NotifyMethod"], ini["LineUserId"], ini["HideStartup"], ini["IsLeftPanelVisible"]));
        Assert.True(ini.ContainsKey("SplitterDistance") && ini.ContainsKey("LeftSplitterDistance"));

        form = await OpenMain(File.ReadAllLines(IniPath));
        Assert.Equal(new System.Drawing.Size(1200, 750), form.Size);
        Assert.Equal("130%", Get<Button>(form, "_btnZoomReset").Text);
        Close(form);
    });
}

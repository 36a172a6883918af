using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static caldaTix.Tests.Ui;

namespace caldaTix.Tests;

public class AccountTests
{
    private const string LineId = "U0123456789abcdef0123456789abcdef";

    private static string Account(string email) => (string)Server.State()["accounts"][email]?.ToJsonString();

    [Fact]
    public void J3_PasswordIssueLoginAndLogout() => Run(async () =>
    {
        Server.Seed("other@example.jp", new[] { "\"notify_target\":\"hit_only\"" });
        var form = await OpenMain("Email=", "HideStartup=True");
        const string email = "j3@example.jp";

        OnForm<SetupForm>(async f =>
        {
            var txtEmail = Get<TextBox>(f, "txtEmail");
            var txtPassword = Get<TextBox>(f, "txtPassword");
            string outbox = Server.Outbox();
            // 空欄・@ のないアドレスはリクエストせずに断る
            Click(f, "btnLogin");
            txtEmail.Text = "j3.example.jp";
            Click(f, "btnRegister");
            Assert.Equal(new[] { "入力エラー", "入力エラー" }, Messages.Select(m => m.Caption));
            Assert.Equal(outbox, Server.Outbox());

            txtEmail.Text = email;
            Click(f, "btnRegister");
            await WaitMessage("メール送信完了");
            string password = Regex.Match(Server.Outbox().Split('\n').Last(l => l.StartsWith(email)), "パスワード: (\\w+)").Groups[1].Value;

            txtPassword.Text = "wrong";
            Click(f, "btnLogin");
            Assert.Equal("メールアドレスまたはパスワードが正しくありません。", (await WaitMessage("エラー")).Text);

            txtPassword.Text = password;
            Click(f, "btnLogin");
            await WaitMessage("ログイン完了");
            Assert.Equal("ログアウト", Get<Button>(f, "btnLogin").Text);
            Click(f, "closeButton");
        });
        Click(form, "_btnSettings");
        Assert.Equal(email, ReadIni()["Email"]);
        Assert.Equal("● ログイン中: " + email, Get<Label>(form, "_lblUserBottom").Text);

        OnForm<SetupForm>(async f =>
        {
            Click(f, "btnLogin");
            await WaitMessage("かみのつうち");
            Assert.Equal("ログイン", Get<Button>(f, "btnLogin").Text);
            f.Close();
        });
        Click(form, "_btnSettings");
        Assert.Equal("", ReadIni()["Email"]);
        Assert.Equal("● 未ログイン", Get<Label>(form, "_lblUserBottom").Text);
        Close(form);
    });

    [Fact]
    public void J4_NotificationSettingsAreLoadedAndSavedOnTheServer() => Run(async () =>
    {
        const string email = "j4@example.jp";
        Server.Seed(email, new[] { "\"notify_target\":\"hit_only\"" });
        var form = await OpenMain("Email=" + email, "HideStartup=True");
        Server.Seed(email, new[] { "\"notify_target\":\"all\"", "\"notify_timing\":\"summary\"", "\"notify_method\":\"mail\"", "\"line_user_id\":\"\"" });

        OnForm<SetupForm>(async f =>
        {
            await WaitFor(() => Get<RadioButton>(f, "rdoAll").Checked && Get<RadioButton>(f, "rdoSummary").Checked, "server settings shown");
            Assert.Same(f, Get<CheckBox>(f, "chkUseRacingViewer").Parent);

            Get<RadioButton>(f, "rdoHitOnly").Checked = true;
            await WaitFor(() => Account(email).Contains("\"notify_target\":\"hit_only\""), "target saved");
            Get<RadioButton>(f, "rdoPerRace").Checked = true;
            await WaitFor(() => Account(email).Contains("\"notify_timing\":\"per_race\""), "timing saved");

            // LINE は ID を保存するまで選べず、メールに戻る
            Get<RadioButton>(f, "rdoMethodLine").Checked = true;
            await WaitMessage("LINEユーザーID未保存");
            Assert.True(Get<RadioButton>(f, "rdoMethodMail").Checked);

            Server.Seed(email, new[] { "\"notify_target\":\"all\"" });
            Click(f, "btnSaveSettings");
            await WaitMessage("保存完了");
            Assert.Contains("\"notify_target\":\"hit_only\"", Account(email));
            f.Close();
        });
        Click(form, "_btnSettings");
        Assert.Equal(("hit_only", "per_race", "mail"), (ReadIni()["NotifyTarget"], ReadIni()["NotifyTiming"], ReadIni()["NotifyMethod"]));
        Close(form);
    });

    [Fact]
    public void J5_LineIdAndTestMessages() => Run(async () =>
    {
        const string email = "j5@example.jp";
        Server.Seed(email, new[] { "\"notify_target\":\"hit_only\"" });
        var form = await OpenMain("Email=" + email, "HideStartup=True");
        const string shownId = "Ufedcba9876543210fedcba9876543210";
        Server.Seed(email, new[] { "\"notify_target\":\"hit_only\"", $"\"line_user_id\":\"{shownId}\"" });

        OnForm<SetupForm>(async f =>
        {
            var txtLine = Get<TextBox>(f, "txtLineUserId");
            await WaitFor(() => txtLine.Text == shownId, "server settings shown");
            txtLine.Text = "U123";
            Click(f, "btnSaveLineId");
            await WaitMessage("LINEユーザーID入力エラー");
            Assert.DoesNotContain("U123", Account(email));

            txtLine.Text = LineId;
            Click(f, "btnSaveLineId");
            await WaitMessage("保存完了");
            Assert.Contains(LineId, Account(email));

            Click(f, "btnTestLine");
            await WaitMessage("LINEテスト送信成功");
            Assert.Contains("LINE:" + LineId, Server.Outbox());

            Click(f, "btnTestMail");
            await WaitMessage("テストメール送信完了");
            Assert.Contains(email + "\t【かみのつうち】テストメール", Server.Outbox());

            // サーバーが断ったときはその文言を出す
            Server.Seed("other@example.jp", new string[0]);
            Click(f, "btnTestMail");
            Assert.Equal("アカウントが見つかりません。", (await WaitMessage("送信エラー")).Text);
            f.Close();
        });
        Click(form, "_btnSettings");
        Close(form);
    });

    [Fact]
    public void J6_StartupShowsSetupAndSyncsServerSettings() => Run(async () =>
    {
        const string email = "j6@example.jp";
        Server.Seed(email, new[] { "\"notify_target\":\"all\"", "\"notify_timing\":\"summary\"", "\"notify_method\":\"both\"", $"\"line_user_id\":\"{LineId}\"" });
        bool shown = false;
        OnForm<SetupForm>(async f =>
        {
            shown = true;
            await WaitFor(() => ReadIni()["NotifyMethod"] == "both", "server settings synced into caldaTix.ini");
            Assert.Equal(("all", "summary", LineId), (ReadIni()["NotifyTarget"], ReadIni()["NotifyTiming"], ReadIni()["LineUserId"]));
            Get<CheckBox>(f, "chkShowOnStartup").Checked = true;
            Click(f, "closeButton");
        });
        var form = await OpenMain("Email=" + email, "NotifyTarget=hit_only", "NotifyTiming=per_race", "NotifyMethod=mail");
        Assert.True(shown);
        Assert.Equal("True", ReadIni()["HideStartup"]);
        Close(form);

        // この画面を起動時に表示しない → 次の起動では開かない
        bool again = false;
        OnForm<SetupForm>(f => { again = true; f.Close(); return Task.CompletedTask; });
        form = await OpenMain(System.IO.File.ReadAllLines(IniPath));
        Assert.False(again);
        Close(form);
    });
}

using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static caldaTix.Tests.Ui;

namespace caldaTix.Tests;

public class BetListTests
{
    private static string Day(DateTime d) => $"{d:yyyy-MM-dd} ({d.ToString("ddd", new CultureInfo("ja-JP"))})";

    private static string[] Rows(DataGridView grid, string column) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[column].Value?.ToString()).ToArray();

    [Fact]
    public void J7_SidePanelListsTheWeeksBetsByDate() => Run(async () =>
    {
        const string email = "j7@example.jp";
        var today = DateTime.Today;
        Server.Seed(email, new[] { "\"notify_target\":\"hit_only\"" },
            Server.Bet(1, email, today),
            Server.Bet(2, email, today, ",\"is_settled\":1,\"is_hit\":1,\"payoff_amount\":1500"),
            Server.Bet(3, email, today.AddDays(-1), ",\"is_settled\":1"),
            Server.Bet(4, email, today.AddDays(-1), ",\"is_settled\":1,\"is_hit\":1,\"payoff_amount\":800,\"is_notified\":1"),
            Server.Bet(5, email, today, ",\"is_settled\":1,\"is_notified\":1"),
            Server.Bet(6, email, today.AddDays(-30)),
            Server.Bet(7, "someone@example.jp", today));
        var form = await OpenMain("Email=" + email, "HideStartup=True");
        var grid = Get<DataGridView>(form, "_gridBets");
        var dates = Get<ComboBox>(form, "_cmbDateFilter");
        var summary = Get<Label>(form, "_lblBetSummary");
        await WaitFor(() => grid.Rows.Count == 5, "five bets");

        Assert.Equal(new[] { "全日付 (計5点: ¥500)", Day(today) + "  [計3点: ¥300]", Day(today.AddDays(-1)) + "  [計2点: ¥200]" }, dates.Items.Cast<string>());
        var statuses = new[] { "監視中", "確定(的中¥1,500)", "確定(不的中)", "通知済(的中¥800)", "通知不要(不的中)" };
        Assert.Equal(statuses.OrderBy(x => x), Rows(grid, "status_str").OrderBy(x => x));

        dates.SelectedIndex = 2;
        Assert.Equal(2, grid.Rows.Count);
        Assert.Equal("点数: 2点 | 購入: ¥200 | 的中: 1点(¥800)", summary.Text);

        dates.SelectedIndex = 0;
        Get<CheckBox>(form, "_chkShowNotifiedBets").Checked = false;
        await WaitFor(() => grid.Rows.Count == 3, "notified bets left out");
        Assert.Equal("点数: 3点 | 購入: ¥300 | 的中: 1点(¥1,500)", summary.Text);

        Server.Seed(email, new string[0], Server.Bet(1, email, today));
        Click(form, "_btnRefreshBets");
        await WaitFor(() => grid.Rows.Count == 1 && summary.Text == "点数: 1点  |  合計: ¥100", "reload");

        Set(form, "_loggedInEmail", "");
        await CallAsync(form, "LoadSidePanelBetsAsync");
        await WaitFor(() => dates.Text == "未ログイン" && grid.Rows.Count == 0, "logged out");
    });

    [Fact]
    public void J8_DeleteFromNotices() => Run(async () =>
    {
        const string email = "j8@example.jp";
        var today = DateTime.Today;
        Server.Seed(email, new string[0], Server.Bet(1, email, today), Server.Bet(2, email, today), Server.Bet(3, email, today.AddDays(-1)), Server.Bet(4, email, today.AddDays(-1)));
        var form = await OpenMain("Email=" + email, "HideStartup=True");
        var grid = Get<DataGridView>(form, "_gridBets");
        await WaitFor(() => grid.Rows.Count == 4, "four bets");

        // 行を選ばずに押すと選び方を知らせ、何も送らない
        Click(form, "_btnDeleteBet");
        Assert.Contains("行をクリックして選択", (await WaitMessage("通知削除")).Text);
        Assert.Equal(4, Server.Bets(email).Count);

        grid.CurrentCell = grid.Rows[0].Cells[1];
        int id = Convert.ToInt32(grid.Rows[0].Cells["id"].Value);
        Answers.Enqueue(DialogResult.No);
        Click(form, "_btnDeleteBet");
        await WaitMessage("通知削除の確認");
        Assert.Equal(4, Server.Bets(email).Count);

        Click(form, "_btnDeleteBet");
        await WaitFor(() => grid.Rows.Count == 3, "row removed");
        Assert.DoesNotContain(Server.Bets(email), b => (int)b["id"] == id);

        // 日別通知削除: クリックした行の日付
        int row = Rows(grid, "id").ToList().IndexOf("3");
        grid.CurrentCell = grid.Rows[row].Cells[1];
        Click(form, "_btnDeleteByDateBet");
        await WaitMessage("一括通知削除完了");
        Assert.Equal(new[] { 2 }, Server.Bets(email).Select(b => (int)b["id"]));

        // 日付リストで選んだ日付
        Get<ComboBox>(form, "_cmbDateFilter").SelectedIndex = 1;
        Click(form, "_btnDeleteByDateBet");
        await WaitFor(() => Messages.Count(m => m.Caption == "一括通知削除完了") == 2, "second date removed");
        Assert.Empty(Server.Bets(email));
    });

    [Fact]
    public void J9_BetListDialog() => Run(async () =>
    {
        const string email = "j9@example.jp";
        var today = DateTime.Today;
        Server.Seed(email, new string[0],
            Server.Bet(1, email, today, ",\"notify_method\":\"line\",\"notify_target\":\"all\",\"notify_timing\":\"summary\""),
            Server.Bet(2, email, today), Server.Bet(3, email, today.AddDays(-1)));
        var form = await OpenMain("Email=" + email, "HideStartup=True");
        var listButton = Find<Button>(form, "一覧");

        OnForm<BetListForm>(async f =>
        {
            var grid = Get<DataGridView>(f, "_grid");
            await WaitFor(() => grid.Rows.Count == 3, "three bets");
            var first = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["id"].Value.ToString() == "1");
            Assert.Equal(("LINE", "不適中レース含む", "全レースまとめ"), (first.Cells["notify_target"].Value, first.Cells["notify_cond"].Value, first.Cells["notify_timing"].Value));
            Assert.Equal(Day(today) + "  [計2点: ¥200]", Get<ComboBox>(f, "_cmbDateFilter").Items[1]);

            grid.CurrentCell = first.Cells[1];
            Click(f, "_btnDelete");
            await WaitFor(() => grid.Rows.Count == 2, "row removed");
            Assert.Equal(2, Server.Bets(email).Count);

            Get<ComboBox>(f, "_cmbDateFilter").SelectedIndex = 1;
            Click(f, "_btnDeleteByDate");
            await WaitMessage("一括削除完了");
            Assert.Equal(new[] { 3 }, Server.Bets(email).Select(b => (int)b["id"]));
            Click(f, "_btnClose");
        });
        listButton.PerformClick();
        Assert.Contains(Messages, m => m.Caption == "一括削除完了");

        // 未ログインなら警告して設定画面を開く
        Set(form, "_loggedInEmail", "");
        bool setupOpened = false;
        OnForm<SetupForm>(f => { setupOpened = true; f.Close(); return Task.CompletedTask; });
        listButton.PerformClick();
        Assert.Contains(Messages, m => m.Caption == "未ログイン");
        Assert.True(setupOpened);
    });

    [Theory]
    [InlineData("2024-05-10", "2024-05-08", "2024-05-16")]
    [InlineData("2024-05-11", "2024-05-09", "2024-05-16")]
    [InlineData("2024-05-12", "2024-05-10", "2024-05-16")]
    [InlineData("2024-05-13", "2024-05-10", "2024-05-17")]
    [InlineData("2024-05-14", "2024-05-10", "2024-05-18")]
    [InlineData("2024-05-15", "2024-05-10", "2024-05-19")]
    [InlineData("2024-05-16", "2024-05-10", "2024-05-20")]
    public void FilterDateRangeAcrossTheWeek(string day, string from, string to)
    {
        var range = ((DateTime, DateTime))Call(typeof(Form1), "GetFilterDateRange", DateTime.Parse(day).AddHours(15));
        Assert.Equal((DateTime.Parse(from), DateTime.Parse(to)), range);
    }
}

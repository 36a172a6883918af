/*
 * Removes bets from the remote notification list, either every bet on one race date or a single
 * bet by id. Both methods pick the row from _selectedBetRowIndex, or else the grid's current row,
 * and ask the user to confirm. They then POST a JSON payload carrying the logged-in email and
 * refresh the side panel through LoadSidePanelBetsAsync. Failures are shown in message boxes, not
 * rethrown.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace caldaTix
{
	public partial class Form1 : Form
	{
		private async Task RemoveFromNotificationByDateAsync()
		{
			// A value of -1 means no row is selected, which leads to the date-filter fallback
			// below.
			int selectedRowIndex = _selectedBetRowIndex >= 0 ? _selectedBetRowIndex : (_gridBets.CurrentRow?.Index ?? -1);
			string targetRawDate = "";
			string targetDateDisplay = "";
			if (selectedRowIndex >= 0 && selectedRowIndex < _gridBets.Rows.Count)
			{
				var id = Convert.ToInt32(_gridBets.Rows[selectedRowIndex].Cells["id"].Value);
				var bet = _allBets.FirstOrDefault(b => b.Id == id);
				if (bet != null) { targetDateDisplay = bet.DateDisplay; targetRawDate = bet.RaceDate; }
			}
			// Used when no row was resolved or its id matched no bet; index 0 of the filter is
			// never read as a date.
			if (string.IsNullOrEmpty(targetRawDate) && _cmbDateFilter.SelectedIndex > 0)
			{
				string selectedDateStr = _cmbDateFilter.SelectedItem?.ToString() ?? "";
				// Keeps the text before the first "  [" suffix, so an item "label  [n]" yields
				// "label", which is then matched against DateDisplay.
				targetDateDisplay = selectedDateStr.Split(new[] { "  [" }, StringSplitOptions.None)[0].Trim();
				var bet = _allBets.FirstOrDefault(b => b.DateDisplay == targetDateDisplay);
				if (bet != null) targetRawDate = bet.RaceDate;
			}
			if (string.IsNullOrEmpty(targetRawDate))
			{
				MessageBox.Show("削除対象の行をクリックして選択するか、「日付選択」から対象日を選んでください。", "日付未選択", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// The count comes from the locally loaded _allBets and appears in the confirmation,
			// while the server deletes by race_date on its own side.
			int countInDate = _allBets.Count(b => b.RaceDate == targetRawDate);
			if (countInDate == 0) return;
			var result = MessageBox.Show($"【日付一括 通知削除の確認】\n\n対象日付: {targetDateDisplay}\n対象件数: {countInDate}件\n\nこの日付の馬券をすべて通知対象から削除しますか？\n※JRAの購入データが消えるわけではありません（本アプリの通知対象から解除されます）。", "日別通知削除の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
			if (result != DialogResult.Yes) return;
			try
			{
				// Sends the raw RaceDate rather than the display text shown to the user.
				var payload = new { action = "delete_by_date", email = _loggedInEmail, race_date = targetRawDate };
				var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
				var response = await _http.PostAsync("https://notify.example/api/tuti/bets", content);
				if (response.IsSuccessStatusCode) { MessageBox.Show($"{targetDateDisplay} の馬券 ({countInDate}件) を通知対象から削除しました。", "一括通知削除完了", MessageBoxButtons.OK, MessageBoxIcon.Information); await LoadSidePanelBetsAsync(); }
				else { MessageBox.Show("削除処理に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
			}
			catch (Exception ex) { MessageBox.Show("一括削除エラー: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
		}
		private async Task RemoveFromNotificationAsync()
		{
			int selectedRowIndex = _selectedBetRowIndex >= 0 ? _selectedBetRowIndex : (_gridBets.CurrentRow?.Index ?? -1);
			// An index outside the grid's rows is treated the same as no selection.
			if (selectedRowIndex < 0 || selectedRowIndex >= _gridBets.Rows.Count) { MessageBox.Show("通知対象から削除する馬券の行をクリックして選択してください。", "通知削除", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
			var id = Convert.ToInt32(_gridBets.Rows[selectedRowIndex].Cells["id"].Value);
			var raceInfo = _gridBets.Rows[selectedRowIndex].Cells["race_info"].Value?.ToString() ?? "";
			var ticketTypeStr = _gridBets.Rows[selectedRowIndex].Cells["ticket_type"].Value?.ToString() ?? "";
			var betNumbers = _gridBets.Rows[selectedRowIndex].Cells["bet_numbers"].Value?.ToString() ?? "";
			var amt = _gridBets.Rows[selectedRowIndex].Cells["amount"].Value?.ToString() ?? "";
			var result = MessageBox.Show($"以下の馬券を通知対象から削除しますか？\n\nレース: {raceInfo}\n券種: {ticketTypeStr}\n組番: {betNumbers}\n金額: {amt}\n\n※JRAの購入データが消えるわけではありません（本アプリの通知対象から解除されます）。", "通知削除の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
			if (result != DialogResult.Yes) return;
			try
			{
				var payload = new { action = "delete", email = _loggedInEmail, id };
				var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
				var response = await _http.PostAsync("https://notify.example/api/tuti/bets", content);
				// A non-success status throws here, so control goes to the catch message and the
				// reload is skipped.
				response.EnsureSuccessStatusCode();
				await LoadSidePanelBetsAsync();
			}
			catch (Exception ex) { MessageBox.Show("削除エラー: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
		}
	}
}

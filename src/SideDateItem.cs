/*
 * Sidebar date entry; ToString returns DisplayText, so list controls show that text.
 */
using System.Windows.Forms;

namespace caldaTix
{
    // サイドバー日付項目管理用クラス
    public class SideDateItem
    {
        public string DisplayText { get; set; } = "";
        public string DateKey { get; set; } = "";
        public override string ToString() => DisplayText;
    }
}

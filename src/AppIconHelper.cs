/*
 * Gives a form the running executable's associated icon.
 */
namespace caldaTix;

/// <summary>
/// 各フォームにプログラムのアイコン（実行ファイルの関連付けアイコン）を設定する
/// </summary>
internal static class AppIconHelper
{
    public static void Apply(Form form)
    {
        // Any failure is swallowed, so the form keeps its previous icon.
        try
        {
            form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch { }
    }
}

/*
 * Entry point that runs Form1 on an STA thread once EulaForm.CheckAndShowEula returns true.
 */
namespace caldaTix;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // 使用許諾に同意しなければ終了
        if (!EulaForm.CheckAndShowEula()) return;
        Application.Run(new Form1());
    }
}

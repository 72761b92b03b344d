using System.Windows;

/// <summary>
/// 简单的提示框：先消息、后标题。
/// </summary>
internal static class MyMsg
{
    public static void ShowMsg(string message, string title)
    {
        // There is always a single OK button with the information icon, and nothing is returned to
        // the caller.
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }
}

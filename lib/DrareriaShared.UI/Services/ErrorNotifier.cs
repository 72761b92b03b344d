using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Services
{
    /// <summary>
    /// Shows the back end's coded errors to the user. An error that a plan upgrade would lift
    /// offers to open the subscription page through <see cref="ConfirmAction"/>.
    /// </summary>
    public static class ErrorNotifier
    {
        /// <summary>The codes the back end uses when the store's plan does not allow the action.</summary>
        private static readonly int[] PlanLimitCodes = { 40233, 40251, 40252 };

        /// <summary>Opens the subscription page for the given owner window; set by the store window.</summary>
        public static Func<Window, Task> ConfirmAction { get; set; }

        public static bool IsServiceError(Exception ex) => ex is CodedException;

        /// <summary>Shows a service error and returns true; any other exception is left to the caller.</summary>
        public static bool TryShowError(Exception ex, string title, string dialogHostId)
        {
            if (!(ex is CodedException coded)) return false;
            ShowErrorDialog(coded.GetCode(), title, dialogHostId, coded.Message);
            return true;
        }

        public static void ShowErrorDialog(int code, string title, string dialogHostId, string message)
        {
            var app = Application.Current;
            if (app == null) return;
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => ShowErrorDialog(code, title, dialogHostId, message)));
                return;
            }
            Window owner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
            string text = string.IsNullOrEmpty(message) ? "操作失败（错误码 " + code + "）" : message;
            if (PlanLimitCodes.Contains(code) && ConfirmAction != null)
            {
                var answer = owner == null
                    ? MessageBox.Show(text + "\n\n是否查看套餐？", title ?? string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Information)
                    : MessageBox.Show(owner, text + "\n\n是否查看套餐？", title ?? string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (answer == MessageBoxResult.Yes) ConfirmAction(owner);
                return;
            }
            if (owner == null) MessageBox.Show(text, title ?? string.Empty, MessageBoxButton.OK, MessageBoxImage.Warning);
            else MessageBox.Show(owner, text, title ?? string.Empty, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

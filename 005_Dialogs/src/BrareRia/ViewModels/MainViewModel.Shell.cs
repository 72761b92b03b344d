using System;
using Newtonsoft.Json.Linq;
using Prism.Regions;
using Dialogs;
using SilverUtil.Logging;

namespace BrareRia.ViewModels
{
    /// <summary>
    /// The shell's side of the main window: the notification list from the user-info reply, the toast
    /// area, the end of a menu navigation, and the work that waits for the store module.
    /// </summary>
    internal sealed partial class MainViewModel
    {
        private Action _deferredDispatch;

        /// <summary>
        /// Replaces the notification list with the messages of the reply and shows each as a toast.
        /// Anything but an array leaves the list empty.
        /// </summary>
        private void ApplyNotifications(JToken messages)
        {
            NotificationMessages.Clear();
            if (!(messages is JArray items))
            {
                return;
            }

            foreach (JToken item in items)
            {
                if (!(item is JObject entry))
                {
                    continue;
                }

                var message = new MessageModel
                {
                    Title = entry.Value<string>("title"),
                    Content = entry.Value<string>("content")
                };
                message.SetTag(entry.Value<string>("level"));
                NotificationMessages.Add(message);
                AddToast(FormatMessage(message), ParseMessageLevel(message.GetTag()));
            }
        }

        private void ShowToastEntry(LogEntry toast)
        {
            ActiveToasts.Add(toast);
        }

        private void RemoveToastEntry(LogEntry toast)
        {
            ActiveToasts.Remove(toast);
        }

        /// <summary>
        /// A finished menu navigation selects its item and keeps the region's journal for Back and
        /// Forward; a failed one is shown as a toast.
        /// </summary>
        private void OnMenuNavigated(ToolItemViewModel navItem, NavigationResult result)
        {
            if (result.Result == true)
            {
                SelectedMenuBar = navItem;
                NavigationState.navigationJournal = result.Context.NavigationService.Journal;
                return;
            }

            if (result.Error != null)
            {
                AddToast(ResourceStrings.Get(-1226063248) + result.Error.Message, MessageLevel.Error);
                LogUi(string.Format(ResourceStrings.Get(-1226062953), result.Error), LogLevel.Info);
            }
        }

        private void OnProfileViewRefreshed(NavigationResult result)
        {
            OnNavigationCompleted(result);
        }

        /// <summary>
        /// Keeps one piece of work until the store module reports ready; a later call replaces it.
        /// </summary>
        internal void DeferUntilSelroNexReady(Action action)
        {
            _deferredDispatch = action;
        }

        /// <summary>
        /// Runs the kept work once, on the dispatcher, after the store module is ready.
        /// </summary>
        private void RunDeferredDispatch()
        {
            Action action = _deferredDispatch;
            _deferredDispatch = null;
            action?.Invoke();
        }
    }
}

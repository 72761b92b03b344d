using System.Windows.Input;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// One card of the store settings page: its icon or the shop's avatar, its texts, the command of
    /// its button (none when the user may not open it), the tab it belongs to and its search words.
    /// </summary>
    public sealed class SettingModule
    {
        public string Icon { get; set; }

        public bool UseAvatar { get; set; }

        public string AvatarUrl { get; set; }

        public string AvatarColor { get; set; }

        public string AvatarInitial { get; set; }

        public string Title { get; set; }

        public string Subtitle { get; set; }

        public string Description { get; set; }

        public string ButtonText { get; set; }

        public ICommand OpenCommand { get; set; }

        public bool IsReadOnly { get; set; }

        public string Group { get; set; }

        public string Keywords { get; set; }
    }
}

/*
 * View model for the settings panel. It exposes menu-label visibility, feature badges, dark theme
 * and version text for binding, plus relay commands for the version check, the about page and the
 * indicator position window. Each setter raises PropertyChanged and then pushes the value outward,
 * to a messenger broadcast, the badge singleton, or the theme manager together with persisted
 * state. ThemeManager.ThemeChanged keeps IsDarkTheme in step with theme changes made elsewhere.
 */
using LordaFen.Common;
using LordaFen.Services;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DrareriaShared.UI.Services;
using System;
using System.Windows;
using SilverUtil.Logging;


sealed class SettingsViewModel : ViewModelBase
{
    bool _menu_btn_name_visibility;
    string _version_info;
    bool _show_feature_badges;
    /// <summary>
    /// Seeded from the current theme so the toggle shows the active theme before any change event
    /// arrives.
    /// </summary>
    bool _is_dark_theme = ThemeManager.Current == DrareriaTheme.Dark;
    /// <summary>
    /// Starts true so that the first assignment of MenuBtnNameVisibility, made in the constructor,
    /// is not broadcast; every later assignment is.
    /// </summary>
    bool _first_init = true;

    public SettingsViewModel()
    {
        this.MenuBtnNameVisibility = true;
        // Unlike the menu flag, this first assignment already writes through to
        // FeatureBadgeSettings.Instance.
        this.ShowFeatureBadges = true;

        ThemeManager.ThemeChanged += OnThemeChanged;

        VersionInfo = GetCurrentVersion();

        CheckHoldVersionCommand = new RelayCommand(CheckHoldVersion);
        OpenAboutWebPageCommand = new RelayCommand(OpenAboutWebPage); 
        OpenIndicatorPositionCommand = new RelayCommand(LordaFen.Common.DrareriaMenuVisibility.OpenWindow);

    }

    static string GetCurrentVersion() => DrareriaVersion.Hold.ToString();

    void OpenAboutWebPage()
    {
        WebPageOpener.Open(new LordaFen.Bridge.WebPageOpenRequest
        {
            Url = "https://drareria.cloud",
            Title = "Drareria Cloud"
        });
    }

    void CheckHoldVersion()
    {
        VersionInfo = GetCurrentVersion();
        // Shows only the locally known version; no server is queried.
        MessageBox.Show("当前Hold版本:" + VersionInfo + " 如需查询，请登陆Cora官网，查看服务端最新版本.","版本查询");
    }

    public bool MenuBtnNameVisibility
    {
        get { return _menu_btn_name_visibility; }
        set
        {
            _menu_btn_name_visibility = value;
            RaisePropertyChanged("MenuBtnNameVisibility");

            // There is no equality check, so assigning the same value again still sends the
            // message.
            if (!_first_init)
            {
                ToolboxMessenger.Current.Send(_menu_btn_name_visibility, DrareriaMenuVisibility.ShowMenuBtnNameToken);
            }
            else
            {
                _first_init = false;
            }
        }
    }

    public string VersionInfo
    {
        get { return _version_info; }
        set
        {
            _version_info = value;
            RaisePropertyChanged("VersionInfo");
        }
    }

    public bool ShowFeatureBadges
    {
        get { return _show_feature_badges; }
        set
        {
            _show_feature_badges = value;
            RaisePropertyChanged("ShowFeatureBadges");
            FeatureBadgeSettings.Instance.ShowBadges = value;
        }
    }

    /// <summary>
    /// 是否为暗色主题。true=暗色，false=亮色。切换时立即生效并持久化。
    /// </summary>
    public bool IsDarkTheme
    {
        get { return _is_dark_theme; }
        set
        {
            // Stops a write-back of the same value from applying and saving the theme a second
            // time.
            if (_is_dark_theme == value) return;
            _is_dark_theme = value;
            RaisePropertyChanged("IsDarkTheme");
            ThemeManager.Apply(value ? DrareriaTheme.Dark : DrareriaTheme.Light);
            // Services or State may be null; in that case the theme is applied but not persisted.
            var store = LordaFen.AttachBridge.Services?.State;
            try
            {
                if (store != null) store.Theme = ThemeManager.CurrentName;
            }
            catch (Exception ex)
            {
                // The failure is only logged as a warning, and the theme that was already applied
                // stays in effect.
                LocalLogger.Warn("ThemeToggle", "保存主题首选项失败: " + ex.Message, "", 0);
            }
        }
    }

    private void OnThemeChanged(object sender, EventArgs e)
    {
        // Only updates the field and notifies; it neither calls Apply nor persists, so an external
        // change does not loop back through the setter.
        _is_dark_theme = ThemeManager.Current == DrareriaTheme.Dark;
        RaisePropertyChanged("IsDarkTheme");
    }

    public RelayCommand CheckHoldVersionCommand { get; private set; }
    public RelayCommand OpenAboutWebPageCommand { get; private set; }
    public RelayCommand OpenIndicatorPositionCommand { get; private set; }
}

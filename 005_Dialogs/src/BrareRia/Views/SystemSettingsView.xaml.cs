/*
 * Lets the user view and rebind two hotkey settings, CdrPreview and ToolboxToggle, and install or
 * open the toolbox runtime folder. Key handlers capture a keypress, turn WPF modifiers into a
 * bitmask, reject bindings that have no modifier or that match the other enabled hotkey, and then
 * write through SettingsStore.UpdateSettings. Every path that changes settings calls LoadSettings
 * afterward so the checkboxes, text boxes and clear buttons match the stored values. Only then
 * does it show a toast, because several toasts append the refreshed text box text. Toasts reach
 * MainViewModel through the main window, and failures while toasting or loading are swallowed.
 */
using BrareRia.ViewModels;
using BrareRia.Common;
using BrareRia.Common.Utils;
using BrareRia.Common.Models;
using System;
using System.IO;
using LordaFen.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dialogs;
namespace BrareRia.Views;

public sealed partial class SystemSettingsView : UserControl
{
    /// <summary>
    /// Modifier bits that ConvertMods combines into the stored ModifiersMask. The values 1, 2, 4
    /// and 8 match the Win32 MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN flags, so Ctrl+Alt is
    /// stored as 2|1 = 3.
    /// </summary>
    private const int ModAlt = 1;
    private const int ModControl = 2;
    private const int ModShift = 4;
    private const int ModWin = 8;
    /// <summary>
    /// Virtual-key code of Q, the main key in both default bindings.
    /// </summary>
    private const int VkQ = 0x51;
    /// <summary>
    /// Folder names that OpenToolboxFolder_Click joins under LocalApplicationData.
    /// </summary>
    private const string AppDataFolderName = "AppFolder";
    private const string ToolboxFolderName = "ToolboxFolder";

    /// <summary>
    /// Shared by both focus handlers to limit capture-hint toasts to one per two seconds across
    /// both boxes. MinValue makes sure the very first focus shows the hint.
    /// </summary>
    private DateTime _lastHotkeyEditToastAt = DateTime.MinValue;

    public SystemSettingsView()
    {
        InitializeComponent();
        // Fills the controls from the stored settings as soon as the XAML is built.
        LoadSettings();
    }

    /// <summary>
    /// Captures a new CdrPreview binding from a keypress in its text box. Every branch sets
    /// Handled, so the keystroke is never typed into the box as text.
    /// </summary>
    private void CaptureHotkey(object sender, KeyEventArgs e)
    {
        // Checked means the hotkey is disabled (LoadSettings sets it that way), so the input is
        // swallowed and nothing is saved.
        if (_cdrPreviewCheckBox.IsChecked == true)
        {
            e.Handled = true;
            return;
        }
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so without
        // this Alt+Q would be seen as System.
        var key    = e.Key == Key.System ? e.SystemKey : e.Key;
        // Bare modifier presses are ignored, so the user can hold Ctrl or Alt before pressing the
        // main key without saving a half-finished combination.
        if (IsModifierKey(key))
        {
            e.Handled = true;
            return;
        }

        var modifiers = ConvertMods(Keyboard.Modifiers);
        // A plain key with no modifier is rejected with a warning.
        if (modifiers == 0)
        {
            ShowToast(L10n.T("system.common.toast.hotkey_need_modifier"), MessageLevel.Warning);
            e.Handled = true;
            return;
        }

        var vk = KeyInterop.VirtualKeyFromKey(key);
        // Rejects a combination equal to the enabled ToolboxToggle binding so the two hotkeys
        // cannot collide. A disabled ToolboxToggle does not block anything.
        if (IsReservedHotkey(
            SettingsStore.GetSettings()?.Hotkeys?.ToolboxToggle,
            modifiers,
            vk))
        {
            ShowToast(L10n.T("system.common.toast.hotkey_reserved_toolbox"), MessageLevel.Warning);
            e.Handled = true;
            return;
        }

        // Changes the stored settings in place, creating Hotkeys if it is absent, and passes
        // Hotkeys as the changed field. Capturing a key also re-enables the hotkey.
        SettingsStore.UpdateSettings(settings =>
        {
            settings.Hotkeys ??= new Common.Models.HotkeySettingsModel();
            settings.Hotkeys.CdrPreview.Enabled     = true;
            settings.Hotkeys.CdrPreview.ModifiersMask = modifiers;
            settings.Hotkeys.CdrPreview.VirtualKey    = vk;
        }, new[] { MetadataField.Hotkeys });

        // The reload must come first, because the toast reads the text box that LoadSettings
        // refills through FormatHotkey with the new binding.
        LoadSettings();
        ShowToast(L10n.T("system.common.toast.hotkey_updated_format") + _cdrPreviewTextBox.Text, MessageLevel.Success);
        e.Handled = true;
    }

    /// <summary>
    /// True only for a non-null, enabled binding with exactly the same mask and key. For example,
    /// Ctrl+Q (mask 2) and Ctrl+Shift+Q (mask 6) do not match.
    /// </summary>
    private static bool IsReservedHotkey(Common.Models.HotkeyBindingModel? hotkey, int modifiers, int virtualKey)
    {
        return hotkey is not null && hotkey.Enabled && hotkey.ModifiersMask == modifiers && hotkey.VirtualKey == virtualKey;
    }

    /// <summary>
    /// Same flow as CaptureHotkey but for ToolboxToggle, checking against CdrPreview instead and
    /// using its own disable box and text box.
    /// </summary>
    private void CaptureToolboxHotkey(object sender, KeyEventArgs e)
    {
        if (_toolboxToggleCheckBox.IsChecked == true)
        {
            e.Handled = true;
            return;
        }
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (IsModifierKey(key))
        {
            e.Handled = true;
            return;
        }

        var modifiers = ConvertMods(Keyboard.Modifiers);
        if (modifiers == 0)
        {
            ShowToast(L10n.T("system.common.toast.hotkey_need_modifier"), MessageLevel.Warning);
            e.Handled = true;
            return;
        }

        var vk = KeyInterop.VirtualKeyFromKey(key);
        if (IsReservedHotkey(
            SettingsStore.GetSettings()?.Hotkeys?.CdrPreview,
            modifiers,
            vk))
        {
            ShowToast(L10n.T("system.common.toast.hotkey_reserved_preview"), MessageLevel.Warning);
            e.Handled = true;
            return;
        }

        SettingsStore.UpdateSettings(settings =>
        {
            settings.Hotkeys ??= new Common.Models.HotkeySettingsModel();
            settings.Hotkeys.ToolboxToggle.Enabled      = true;
            settings.Hotkeys.ToolboxToggle.ModifiersMask = modifiers;
            settings.Hotkeys.ToolboxToggle.VirtualKey    = vk;
        }, new[] { MetadataField.Hotkeys });

        LoadSettings();
        ShowToast(L10n.T("system.common.toast.hotkey_updated_format") + _toolboxToggleTextBox.Text, MessageLevel.Success);
        e.Handled = true;
    }

    /// <summary>
    /// Shows the capture hint when the box gains focus, throttled through the shared timestamp. Any
    /// toast error is swallowed.
    /// </summary>
    private void CdrPreviewHotkeyBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        try
        {
            var now = DateTime.Now;
            if ((now - _lastHotkeyEditToastAt).TotalSeconds < 2)
                return;

            _lastHotkeyEditToastAt = now;
            ShowToast(L10n.T("system.common.toast.cdr_preview_capture_hint"), MessageLevel.Info);
        }
        catch
        {
            // ignore — toast is best-effort
        }
    }

    /// <summary>
    /// Resets CdrPreview to its default, Ctrl+Alt+Q (mask 2|1 = 3, key 0x51), and enables it.
    /// </summary>
    private void RestoreCdrPreviewHotkey(object sender, RoutedEventArgs e)
    {
        SettingsStore.UpdateSettings(settings =>
        {
            settings.Hotkeys ??= new HotkeySettingsModel();
            settings.Hotkeys.CdrPreview.Enabled        = true;
            settings.Hotkeys.CdrPreview.ModifiersMask  = ModControl | ModAlt;
            settings.Hotkeys.CdrPreview.VirtualKey     = VkQ;
        }, new[] { MetadataField.Hotkeys });

        LoadSettings();
        ShowToast(L10n.T("system.common.toast.hotkey_reset_to_default") + _cdrPreviewTextBox.Text, MessageLevel.Success);
    }

    private void ToggleToolboxHotkeyBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        try
        {
            var now = DateTime.Now;
            if ((now - _lastHotkeyEditToastAt).TotalSeconds < 2)
                return;

            _lastHotkeyEditToastAt = now;
            ShowToast(L10n.T("system.common.toast.hotkey_capture_hint"), MessageLevel.Info);
        }
        catch
        {
            // ignore — toast is best-effort
        }
    }

    /// <summary>
    /// Checking the disable box only clears Enabled, leaving the stored mask and key unchanged.
    /// </summary>
    private void CdrPreviewHotkeyDisabled_Checked(object sender, RoutedEventArgs e)
    {
        SettingsStore.UpdateSettings(settings =>
        {
            settings.Hotkeys ??= new HotkeySettingsModel();
            settings.Hotkeys.CdrPreview.Enabled = false;
        }, new[] { MetadataField.Hotkeys });

        LoadSettings();
        ShowToast(L10n.T("system.common.toast.hotkey_cdr_preview_disabled"), MessageLevel.Info);
    }

    /// <summary>
    /// Unchecking writes the default Ctrl+Alt+Q binding, the same as RestoreCdrPreviewHotkey,
    /// instead of re-enabling whatever combination was stored.
    /// </summary>
    private void CdrPreviewHotkeyDisabled_Unchecked(object sender, RoutedEventArgs e)
    {
        SettingsStore.UpdateSettings(settings =>
        {
            settings.Hotkeys ??= new HotkeySettingsModel();
            settings.Hotkeys.CdrPreview.Enabled        = true;
            settings.Hotkeys.CdrPreview.ModifiersMask  = ModControl | ModAlt;
            settings.Hotkeys.CdrPreview.VirtualKey     = VkQ;
        }, new[] { MetadataField.Hotkeys });

        LoadSettings();
        ShowToast(L10n.T("system.common.toast.hotkey_cdr_preview_enabled_format") + _cdrPreviewTextBox.Text, MessageLevel.Info);
    }

    private void ToggleToolboxHotkeyDisabled_Checked(object sender, RoutedEventArgs e)
    {
        SettingsStore.UpdateSettings(settings =>
        {
            settings.Hotkeys ??= new Common.Models.HotkeySettingsModel();
            settings.Hotkeys.ToolboxToggle.Enabled = false;
        }, new[] { MetadataField.Hotkeys });

        LoadSettings();
        ShowToast(L10n.T("system.common.toast.hotkey_toolbox_disabled"), MessageLevel.Info);
    }

    /// <summary>
    /// Re-enabling writes the toolbox default, Ctrl+Shift+Q (mask 2|4 = 6), the same values as
    /// RestoreToolboxHotkey.
    /// </summary>
    private void ToggleToolboxHotkeyDisabled_Unchecked(object sender, RoutedEventArgs e)
    {
        SettingsStore.UpdateSettings(settings =>
        {
            settings.Hotkeys ??= new Common.Models.HotkeySettingsModel();
            settings.Hotkeys.ToolboxToggle.Enabled       = true;
            settings.Hotkeys.ToolboxToggle.ModifiersMask  = ModControl | ModShift;
            settings.Hotkeys.ToolboxToggle.VirtualKey     = VkQ;
        }, new[] { MetadataField.Hotkeys });

        LoadSettings();
        ShowToast(L10n.T("system.common.toast.hotkey_toolbox_enabled_format") + _toolboxToggleTextBox.Text, MessageLevel.Info);
    }

    private void RestoreToolboxHotkey(object sender, RoutedEventArgs e)
    {
        SettingsStore.UpdateSettings(settings =>
        {
            settings.Hotkeys ??= new Common.Models.HotkeySettingsModel();
            settings.Hotkeys.ToolboxToggle.Enabled       = true;
            settings.Hotkeys.ToolboxToggle.ModifiersMask  = ModControl | ModShift;
            settings.Hotkeys.ToolboxToggle.VirtualKey     = VkQ;
        }, new[] { MetadataField.Hotkeys });

        LoadSettings();
        ShowToast(L10n.T("system.common.toast.hotkey_reset_to_default") + _toolboxToggleTextBox.Text, MessageLevel.Success);
    }

    /// <summary>
    /// async void event handler. The button stays disabled while the download runs so a second
    /// click cannot start another one, and the finally block re-enables it on every path.
    /// </summary>
    private async void InstallToolbox_Click(object sender, RoutedEventArgs e)
    {
        _installButton.IsEnabled = false;
        ShowToast(L10n.T("system.toolbox.install.toast_start"), MessageLevel.Info);

        SilverUtil.Logging.LocalLogger.Info(
            "SystemSettingsView",
            L10n.T("system.toolbox.install.log_entering_service_method"),
            string.Empty,
            0);

        try
        {
            var success = await BrowserWindow.DownloadRuntimeAsync(true);

            SilverUtil.Logging.LocalLogger.Info(
                "SystemSettingsView",
                string.Format(L10n.T("system.toolbox.install.log_result_format"), success),
                string.Empty,
                0);

            if (success)
            {
                // After a successful download, registers the state listener and then chooses a
                // toast based on whether IsRuntimeInstalled already reports the runtime.
                BrowserWindow.RegisterStateListener();

                if (BrowserWindow.IsRuntimeInstalled())
                {
                    ShowToast(L10n.T("system.toolbox.install.toast_installed_saved"), MessageLevel.Success);
                }
                else
                {
                    ShowToast(L10n.T("system.toolbox.install.toast_installed_refreshing"), MessageLevel.Success);
                }
            }
            else
            {
                ShowToast(L10n.T("system.toolbox.install.toast_install_failed"), MessageLevel.Error);
            }
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, but only its message appears in the toast.
            SilverUtil.Logging.LocalLogger.Error(
                "SystemSettingsView",
                string.Format(L10n.T("system.toolbox.install.log_exception_format"), ex),
                string.Empty,
                0);

            ShowToast(L10n.T("system.toolbox.install.toast_failed_format") + ex.Message, MessageLevel.Error);
        }
        finally
        {
            _installButton.IsEnabled = true;
        }
    }

    private void OpenToolboxFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Resolves to LocalApplicationData\AppFolder\ToolboxFolder.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppDataFolderName,
                ToolboxFolderName);

            // Creates the folder first so it can be opened even before anything has been installed
            // there.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            ExplorerUtil.OpenFolder(folder);
            ShowToast(L10n.T("system.toolbox.folder.toast_opened"), MessageLevel.Info);
        }
        catch (Exception ex)
        {
            ShowToast(L10n.T("system.toolbox.folder.toast_open_failed") + ex.Message, MessageLevel.Error);
        }
    }

    /// <summary>
    /// For each hotkey, a null or disabled binding checks the disable box and disables the text box
    /// and clear button. Errors are ignored, so the controls keep their previous state.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            var cdrPreview  = SettingsStore.GetSettings()?.Hotkeys?.CdrPreview;
            var disabled    = cdrPreview is null || !cdrPreview.Enabled;
            _cdrPreviewCheckBox.IsChecked = disabled;
            _cdrPreviewTextBox.Text     = SettingsStore.FormatHotkey(cdrPreview);
            _cdrPreviewTextBox.IsEnabled  = !disabled;
            _cdrPreviewClearButton.IsEnabled  = !disabled;

            var toolboxToggle  = SettingsStore.GetSettings()?.Hotkeys?.ToolboxToggle;
            var toggleDisabled = toolboxToggle is null || !toolboxToggle.Enabled;
            _toolboxToggleCheckBox.IsChecked = toggleDisabled;
            _toolboxToggleTextBox.Text       = SettingsStore.FormatHotkey(toolboxToggle);
            _toolboxToggleTextBox.IsEnabled   = !toggleDisabled;
            _toolboxToggleClearButton.IsEnabled = !toggleDisabled;
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Sends the toast to MainViewModel.AddToast through the main window's DataContext. If there is
    /// no main window, or its context is not a MainViewModel, nothing is shown.
    /// </summary>
    private static void ShowToast(string message, MessageLevel kind)
    {
        try
        {
            (Application.Current?.MainWindow?.DataContext as MainViewModel)?.AddToast(message, kind);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Called after the Key.System mapping, so Alt arrives here as LeftAlt or RightAlt.
    /// </summary>
    private static bool IsModifierKey(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
    }

    /// <summary>
    /// Maps WPF ModifierKeys flags to the mask bits. For example, Control|Shift gives 2|4 = 6, and
    /// no modifiers gives 0, which both capture handlers reject.
    /// </summary>
    private static int ConvertMods(ModifierKeys modifierKeys)
    {
        var mask = 0;
        if ((modifierKeys & ModifierKeys.Control) != 0)
        {
            mask |= ModControl;
        }

        if ((modifierKeys & ModifierKeys.Alt) != 0)
        {
            mask |= ModAlt;
        }

        if ((modifierKeys & ModifierKeys.Shift) != 0)
        {
            mask |= ModShift;
        }

        if ((modifierKeys & ModifierKeys.Windows) != 0)
        {
            mask |= ModWin;
        }

        return mask;
    }
}

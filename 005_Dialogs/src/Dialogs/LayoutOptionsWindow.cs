/*
 * Window that loads and saves three print options in a JSON file under the application's base
 * directory. The constructor reads the file into two check boxes and a four-way radio group.
 * SaveSettings rebuilds the whole JSON object from the controls and overwrites the file. Confirm
 * closes the window only after a successful save. Print saves regardless of the result and then
 * runs the confirmation callback without closing. Cancel only runs the cancel callback.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace Dialogs
{
    /// <summary>
    /// 打印设置窗口：读取并保存报价单与面单的打印选项。
    /// </summary>
    public sealed partial class LayoutOptionsWindow : Window
    {
        private readonly Action _onConfirmed;
        private readonly Action _onCancelled;

        /// <param name="onConfirmed">保存勾选状态后调用</param>
        /// <param name="onCancelled">点击取消按钮时调用</param>
        public LayoutOptionsWindow(Action onConfirmed, Action onCancelled = null)
        {
            InitializeComponent();
            _onConfirmed = onConfirmed;
            _onCancelled = onCancelled;

            LoadSettings();
        }

        // ── 配置读取 ──────────────────────────────────────────────

        private void LoadSettings()
        {
            try
            {
                string path = GetConfigPath();
                // A missing file leaves every control at its markup default.
                if (!File.Exists(path)) return;

                var root = JObject.Parse(File.ReadAllText(path));

                var quotToggle = root["QuotationPreview"]?["OpenPrintOnButtonClick"]?.ToObject<bool>();
                // A missing section or key yields null, so this box defaults to checked and the
                // courier box below defaults to unchecked.
                primaryCheckBox.IsChecked = quotToggle ?? true;

                // 加载面单打印开关
                var courierToggle = root["CourierPreview"]?["PrintWithQuotation"]?.ToObject<bool>();
                secondaryCheckBox.IsChecked = courierToggle ?? false;

                int mode = root["QuotationPreview"]?["A4PrintMode"]?.ToObject<int>() ?? 0;
                // Modes 1 to 3 pick a radio button; 0, a missing value, or any other number
                // selects the none option, so a stored 7 shows as none.
                switch (mode)
                {
                    case 1:  optionOneRadioButton.IsChecked   = true; break;
                    case 2:  optionTwoRadioButton.IsChecked   = true; break;
                    case 3:  optionThreeRadioButton.IsChecked = true; break;
                    default: noneRadioButton.IsChecked        = true; break;
                }
            }
            catch { }
        }

        private bool SaveSettings()
        {
            // 获取当前打印模式
            int currentMode = 0;
            // Reverse of the load mapping; with no option checked the mode stays 0.
            if (optionOneRadioButton.IsChecked   == true) currentMode = 1;
            else if (optionTwoRadioButton.IsChecked == true) currentMode = 2;
            else if (optionThreeRadioButton.IsChecked == true) currentMode = 3;

            // The object is built from scratch, so any other keys the file held are not written
            // back.
            var root = new JObject
            {
                ["QuotationPreview"] = new JObject
                {
                    ["OpenPrintOnButtonClick"] = primaryCheckBox.IsChecked ?? false,
                    ["A4PrintMode"] = currentMode
                },
                ["CourierPreview"] = new JObject
                {
                    ["PrintWithQuotation"] = secondaryCheckBox.IsChecked ?? false
                }
            };

            try
            {
                string path = GetConfigPath();
                // Creates the UserConfig subfolders on first save and does nothing when they
                // already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path, root.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存设置失败：" + ex.Message, "提示",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                // The error is reported here, so callers only need the boolean result.
                return false;
            }
        }

        // ── 事件处理 ──────────────────────────────────────────────

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (!SaveSettings()) return;

            DialogResult = true;
            Close();
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();   // 勾选状态无论如何都保存
            // The callback runs even when saving failed, and the window stays open.
            _onConfirmed?.Invoke();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Neither closes the window nor sets DialogResult.
            _onCancelled?.Invoke();
        }

        private static string GetConfigPath()
        {
            // One path segment comes from a ResourceStrings lookup, and SysConfig.json sits
            // beneath it.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserConfig", ResourceStrings.fqv(-1226076446), "SysConfig.json");
        }
    }
}

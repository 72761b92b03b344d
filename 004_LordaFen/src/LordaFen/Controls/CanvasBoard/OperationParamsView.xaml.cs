/*
 * Builds a parameter form for one OperationSpec at a time. Show clears the panel and renders one
 * row per ParamDef through RenderParam. Each control's handler writes its value as a string into
 * the bound EditRequest through Persist, which then raises Changed. Starting values come from
 * Resolved, which prefers a non-empty stored value over the definition's DefaultValue. Every
 * handler is attached only after its control's starting value is set, so building the form writes
 * nothing back; the request changes only when a control's value changes afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using LordaFen.Common;
using LordaFen.Services.CanvasBoard;
using SilverUtil.Logging;

namespace LordaFen.Controls.CanvasBoard
{
    /// <summary>
    /// 操作参数表单 —— 按 <see cref="OperationSpec.Params"/> 的声明动态渲染控件。
    ///
    /// <para>职责：把声明的参数（Slider/Choice/Bool/Text）渲染为表单，用户调整后
    /// 实时写回 <see cref="EditRequest"/> 的参数，并触发 <see cref="Changed"/>。
    /// 参数读写只经 <see cref="ParamAccessor"/>。</para>
    /// </summary>
    public partial class OperationParamsView : UserControl
    {
        /// <summary>当前展示的操作；为 null 表示未命中任何操作。</summary>
        private OperationSpec _spec;

        /// <summary>参数承载体。</summary>
        private EditRequest _request;

        /// <summary>是否正在从模型加载值（抑制回写，防止递归）。</summary>
        private bool _loading;

        public OperationParamsView()
        {
            this.InitializeComponent();
        }

        /// <summary>参数变更事件（Slider 实时 / Choice 选中 / Text 输入 / Bool 切换）。</summary>
        public event EventHandler Changed;

        /// <summary>
        /// 当前展示的操作规格（只读）。
        /// </summary>
        public OperationSpec Spec { get { return _spec; } }

        /// <summary>
        /// 绑定操作与参数承载体，按 <see cref="OperationSpec.Params"/> 逐项渲染表单。
        /// </summary>
        /// <param name="spec">命中的操作；传 null 时只清空表单。</param>
        /// <param name="request">参数承载体；传 null 时只清空表单。</param>
        public void Show(OperationSpec spec, EditRequest request)
        {
            // The fields and the panel are reset before the null checks. A null spec or request
            // therefore leaves an empty form, and the previous controls are dropped together with
            // their handlers.
            this._spec = spec;
            this._request = request;
            this.parameterPanel.Children.Clear();
            if (spec == null || request == null)
            {
                return;
            }
            ParamDef[] defs = spec.Params;
            if (defs == null || defs.Length == 0)
            {
                return;
            }
            // Null entries in Params are skipped rather than rendered.
            for (int i = 0; i < defs.Length; i++)
            {
                ParamDef d = defs[i];
                if (d == null)
                {
                    continue;
                }
                // Each row is built in its own try block. A definition whose control throws is
                // logged and replaced by a caption reading "<Label> render failed", and the
                // remaining rows are still rendered.
                try
                {
                    this.parameterPanel.Children.Add(this.RenderParam(d));
                }
                catch (Exception ex)
                {
                    LocalLogger.Warn("OperationParams", "control:" + d.Key + " failed:" + ex.Message, string.Empty, 0);
                    this.parameterPanel.Children.Add(MakeCaption(d.Label + " render failed"));
                }
            }
        }

        /// <summary>清空表单并解绑。</summary>
        public void Clear()
        {
            this.parameterPanel.Children.Clear();
            this._spec = null;
            this._request = null;
        }

        // ------------------------------ 渲染 ------------------------------

        /// <summary>按 ParamKind 分派到各类型控件构造，返回已布局好的行元素。</summary>
        private FrameworkElement RenderParam(ParamDef def)
        {
            // Slider, Choice and Bool have their own builders; every other kind, Text included,
            // gets the multi-line text box.
            switch (def.Kind)
            {
                case ParamKind.Slider:
                    return this.RenderSlider(def);
                case ParamKind.Choice:
                    return this.RenderChoice(def);
                case ParamKind.Bool:
                    return this.RenderBool(def);
                default:
                    return this.RenderText(def);
            }
        }

        /// <summary>
        /// 文本框：多行可编辑输入，未输入时叠加灰字占位提示（<see cref="ParamDef.Placeholder"/>）。
        /// </summary>
        private FrameworkElement RenderText(ParamDef def)
        {
            Grid editor = new Grid();

            TextBox box = new TextBox();
            // Resolved returns null when nothing is stored and there is no DefaultValue, and the
            // box then starts empty.
            box.Text = this.Resolved(def) ?? string.Empty;
            box.Height = 64;
            box.TextWrapping = TextWrapping.Wrap;
            box.AcceptsReturn = true;
            box.Padding = new Thickness(6, 4, 6, 4);
            box.FontSize = 12;
            box.SetResourceReference(Control.BorderBrushProperty, "ToggleTrackOffBorderBrushTheme");
            box.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrushTheme");
            editor.Children.Add(box);

            // 占位提示叠在 TextBox 上方，不参与命中测试。
            TextBlock overlay = CreateTextPlaceholder(def, box);
            if (overlay != null)
            {
                editor.Children.Add(overlay);
            }

            // Every keystroke writes the whole text back and raises Changed. The placeholder hides
            // once the text is non-empty and shows again when it is cleared.
            box.TextChanged += (s, e) =>
            {
                this.Persist(def, box.Text);
                if (overlay != null)
                {
                    overlay.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
                }
            };

            StackPanel panel = MakeRow();
            panel.Children.Add(MakeLabel(def));
            panel.Children.Add(editor);
            return panel;
        }

        /// <summary>
        /// 构造 TextBox 的占位 TextBlock：叠在 <see cref="TextBox"/> 上方、IsHitTestVisible = false，
        /// Margin 与 TextBox 的 Padding(6,4,6,4) + FontSize 12 对齐。无占位文本时返回 null。
        /// </summary>
        private static TextBlock CreateTextPlaceholder(ParamDef def, TextBox box)
        {
            // A placeholder made only of spaces counts as none. No overlay is built, and the
            // TextChanged handler skips the visibility toggle.
            if (string.IsNullOrWhiteSpace(def.Placeholder))
            {
                return null;
            }
            TextBlock overlay = new TextBlock();
            overlay.Text = def.Placeholder;
            overlay.TextWrapping = TextWrapping.Wrap;
            overlay.Margin = new Thickness(7, 5, 6, 4);
            overlay.VerticalAlignment = VerticalAlignment.Top;
            overlay.IsHitTestVisible = false;
            overlay.FontSize = 12;
            // The box's Text is already set when this runs, so a prefilled value starts with the
            // hint hidden.
            overlay.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            overlay.SetResourceReference(TextBlock.ForegroundProperty, "TextHintBrushTheme");
            return overlay;
        }

        /// <summary>
        /// 滑块：标题行（左侧参数名 + 右侧当前数值）+ Slider。
        /// Min/Max 取自参数声明；当前值无法解析时回退 Min。
        /// </summary>
        private FrameworkElement RenderSlider(ParamDef def)
        {
            TextBlock valueLabel = new TextBlock();
            valueLabel.FontSize = 11;
            valueLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            valueLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            valueLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrushTheme");

            Slider slider = new Slider();
            slider.Minimum = def.Min;
            slider.Maximum = def.Max;
            double raw;
            // Resolved has already fallen back to DefaultValue, so this parses the stored value or
            // the default. Text that is not an invariant-culture number, such as "abc" or "1,5",
            // starts the slider at Min.
            if (!double.TryParse(this.Resolved(def) ?? def.DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out raw))
            {
                raw = def.Min;
            }
            // _loading is set only here, around the initial assignment. A clamped starting value
            // is displayed but not persisted: with Min 0 and Max 100, a stored "150" shows 100.0
            // while the request keeps "150" until the slider moves.
            this._loading = true;
            try
            {
                slider.Value = Clamp(raw, def.Min, def.Max);
            }
            finally
            {
                this._loading = false;
            }
            valueLabel.Text = FormatValue(slider.Value);

            // The value label follows every change, but Persist runs only outside loading. The
            // value is stored in the same one-decimal form, so 12.34 is saved as "12.3".
            slider.ValueChanged += (s, e) =>
            {
                valueLabel.Text = FormatValue(e.NewValue);
                if (this._loading)
                {
                    return;
                }
                this.Persist(def, FormatValue(e.NewValue));
            };

            // The label takes an auto-width column and the number takes the star column, where its
            // right alignment pushes it to the far edge.
            Grid header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.Children.Add(MakeLabel(def));
            Grid.SetColumn(valueLabel, 1);
            header.Children.Add(valueLabel);

            StackPanel panel = MakeRow();
            panel.Children.Add(header);
            panel.Children.Add(slider);
            return panel;
        }

        /// <summary>
        /// 选项：ComboBox（下拉样式）。高度 26、字号 12、最小宽度 130，靠右放置。
        /// </summary>
        private FrameworkElement RenderChoice(ParamDef def)
        {
            ComboBox combo = new ComboBox();
            combo.Height = 26;
            combo.FontSize = 12;
            combo.MinWidth = 130;
            combo.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            combo.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            IList<string> options = def.Options;
            if (options != null)
            {
                for (int i = 0; i < options.Count; i++)
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = options[i];
                    combo.Items.Add(item);
                }
            }
            // Matching is ordinal and case-sensitive. When nothing matches, the first option is
            // selected: with options a and b and a stored c, the combo shows a while the request
            // keeps c until the user picks an item. With no options, nothing is selected.
            int index = IndexOfOption(options, this.Resolved(def));
            combo.SelectedIndex = index < 0 ? (combo.Items.Count > 0 ? 0 : -1) : index;

            StackPanel panel = MakeRow();
            panel.Margin = new Thickness(0, 0, 0, 8);
            Grid editor = new Grid();
            editor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            editor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            editor.Children.Add(MakeLabel(def));
            Grid.SetColumn(combo, 1);
            editor.Children.Add(combo);
            panel.Children.Add(editor);

            combo.SelectionChanged += (s, e) =>
            {
                // A null SelectedItem, as when the selection is cleared, writes nothing.
                if (this._loading || combo.SelectedItem == null)
                {
                    return;
                }
                ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
                // Items are built with string Content, so that text is normally stored; ToString
                // is used only when Content is not a string.
                string value = item == null ? null : item.Content as string;
                if (value == null)
                {
                    value = combo.SelectedItem.ToString();
                }
                this.Persist(def, value);
            };
            return panel;
        }

        /// <summary>
        /// 开关：CheckBox，映射语义值 "1"（开）/ "0"（关）写入参数；
        /// 当前值不为 "1" 时默认关闭。
        /// </summary>
        private FrameworkElement RenderBool(ParamDef def)
        {
            // The label is the CheckBox's own Content, so bool rows skip MakeLabel and never show
            // the required star.
            CheckBox box = new CheckBox();
            box.Content = def.Label;
            box.FontSize = 12;
            box.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            string current = this.Resolved(def);
            // Only "1" counts as on; values such as "true", "yes" or an empty default all start
            // unchecked.
            box.IsChecked = string.Equals(current, "1", StringComparison.OrdinalIgnoreCase);
            box.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrushTheme");

            // Checked and Unchecked store "1" and "0", the same form that is read back above.
            box.Checked += (s, e) =>
            {
                this.Persist(def, "1");
            };
            box.Unchecked += (s, e) =>
            {
                this.Persist(def, "0");
            };

            StackPanel panel = MakeRow();
            panel.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(box);
            return panel;
        }

        // ------------------------------ 构件 ------------------------------

        /// <summary>构造一行外边距统一的 StackPanel。</summary>
        private static StackPanel MakeRow()
        {
            return new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        }

        /// <summary>构造参数行标签。必填参数追加星号。</summary>
        private static TextBlock MakeLabel(ParamDef def)
        {
            TextBlock lbl = new TextBlock();
            // A required parameter labelled X is shown as "X *".
            lbl.Text = def.Required ? def.Label + " *" : def.Label;
            lbl.FontSize = 11;
            lbl.VerticalAlignment = VerticalAlignment.Center;
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextHintBrushTheme");
            return lbl;
        }

        /// <summary>构造纯文本说明行（与参数标签同色）。</summary>
        private static TextBlock MakeCaption(string text)
        {
            TextBlock tb = new TextBlock();
            tb.Text = text;
            tb.FontSize = 11;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Margin = new Thickness(0, 0, 0, 8);
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextHintBrushTheme");
            return tb;
        }

        // ------------------------------ 读写 ------------------------------

        /// <summary>读取当前参数值（优先已写入的值，回退 DefaultValue）。</summary>
        private string Resolved(ParamDef def)
        {
            string value;
            // A stored empty string counts as missing. A text field the user has cleared therefore
            // shows DefaultValue again the next time Show renders it.
            if (ParamAccessor.TryGetString(this._request, def.Key, out value) && !string.IsNullOrEmpty(value))
            {
                return value;
            }
            return def.DefaultValue;
        }

        /// <summary>把用户值写回参数承载体并触发 <see cref="Changed"/>。</summary>
        private void Persist(ParamDef def, string value)
        {
            // Persist does not compare against the old value, so every handler call writes the
            // value and raises Changed.
            ParamAccessor.SetString(this._request, def.Key, value);
            this.RaiseChanged();
        }

        /// <summary>通知宿主参数已变化。</summary>
        private void RaiseChanged()
        {
            // Copying the delegate to a local means the null check and the call use the same
            // handler list, even if subscribers change in between.
            EventHandler handler = this.Changed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>滑块数值格式化为无区域性 0.0 字符串，保证参数解析与本地化解耦。</summary>
        private static string FormatValue(double value)
        {
            // The "0.0" format keeps exactly one decimal with a period separator in any locale,
            // which matches the invariant-culture parse in RenderSlider.
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>在选项列表中按序号比较定位字符串值，未命中返回 -1。</summary>
        private static int IndexOfOption(IList<string> options, string value)
        {
            // A null list or an empty value never matches, which makes RenderChoice fall back to
            // the first item.
            if (options == null || string.IsNullOrEmpty(value))
            {
                return -1;
            }
            for (int i = 0; i < options.Count; i++)
            {
                if (string.Equals(options[i], value, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>将 value 钳制到 [min, max] 闭区间。</summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }
    }
}

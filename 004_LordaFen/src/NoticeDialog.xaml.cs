/*
 * Drives a notice dialog that asks the user to acknowledge terms before using one of two AI
 * features. Configure must run before display: it picks the storage key for the feature, preloads
 * the checkboxes from the saved acceptance flag, fills the texts and raises change notifications,
 * because those property setters are silent. Confirming needs every visible checkbox ticked;
 * confirming or dismissing saves state under the same key and raises Closed, which listeners join
 * through AddClosed and RemoveClosed. Unticking a box when acceptance is optional clears the saved
 * acceptance at once.
 */
using System;
using System.Windows;
using LordaFen.Common.Models;

internal sealed class NoticeViewModel : GalaSoft.MvvmLight.ViewModelBase
{
    private AiFeatureKind _noticeId;
    private bool _requireAcceptance;
    private bool _checkbox1Checked;
    private string _title;
    private System.Collections.Generic.List<string> _descriptionItems;
    private string _checkbox1Text;

    private CheckboxStyle _checkbox1UncheckedStyle;

    private bool _checkbox2Checked;
    private string _checkbox2Text;
    private CheckboxStyle _checkbox2UncheckedStyle;
    /// <summary>
    /// Decides whether CanConfirm needs both boxes or only the first.
    /// </summary>
    private Visibility _checkbox2Visible;

    public NoticeViewModel()
    {
        // CanConfirmClick is re-checked only when RaiseCanExecuteChanged is called, which
        // Configure and both checkbox setters do.
        ConfirmCommand = new GalaSoft.MvvmLight.Command.RelayCommand(OnConfirmClick, CanConfirmClick);
        DismissCommand = new GalaSoft.MvvmLight.Command.RelayCommand(OnDismissClick);
    }

    public void Configure(AiFeatureKind id, bool requireAcceptance)
    {
        _noticeId = id;
        _requireAcceptance = requireAcceptance;
        // Resets the outcome flags so a reused instance does not report the previous result.
        Confirmed = false;
        Dismissed = false;

        // The key mapping matches GetNoticeKey; an unknown id loads the prompt-template key here
        // before the switch below throws.
        var approvedNoticeModel = NoticeStateStorage.LoadNoticeState(id == AiFeatureKind.AiPainting ? "notice_ai_painting" : "notice_prompt_template");
        // Both boxes start ticked if the feature was accepted before; writing the fields directly
        // skips the setters' save logic.
        _checkbox1Checked = approvedNoticeModel.Accepted;
        _checkbox2Checked = approvedNoticeModel.Accepted;

        switch (id)
        {
            case AiFeatureKind.AiPainting:
                Title = "AI 手绘";
                // Hiding box 2 makes CanConfirm depend on box 1 alone.
                Checkbox2Visible = Visibility.Collapsed;
                Checkbox1Text = "我已知悉以上提示";
                Checkbox1UncheckedStyle = CheckboxStyle.ContentRemovalRule;
                DescriptionItems = new System.Collections.Generic.List<string>
                {
                    "第1框：AI使用用户的私有数据来创建和优化内容。此应用运营方不会使用用户的私有数据，百炼 API 运营方的数据使用政策请参考官方说明。",
                    "在第2框确认后继续向帝王签名与 CoralDraw 互动。",
                    "不要生成或共享不当内容。了解AI生成的图像的最佳方法是亲自尝试。",
                    "生成无被列为违法犯罪的图像的保证，如果你遇到问题，记得仔细确认。",
                };
                break;
            case AiFeatureKind.PromptTemplate:
                Title = "提示词模板";
                // Showing box 2 means both boxes must be ticked to confirm.
                Checkbox2Visible = Visibility.Visible;
                Checkbox1Text = "我已知悉以上提示，以便参与代理式工作流程";
                Checkbox1UncheckedStyle = CheckboxStyle.ContentRemovalRule;
                Checkbox2Text = "我已知悉以上提示";
                Checkbox2UncheckedStyle = CheckboxStyle.Vacant;
                DescriptionItems = new System.Collections.Generic.List<string>
                {
                    "第1框：本案提示词必变代码遭修改时可被第3方追踪，武力强制权为有限制，验证环境布局表需要在月度向律师事务所更新。",
                    "在第2框确认后继续向帝王签名与 CoralDraw 互动。",
                    "不要生成或共享不当内容。了解AI生成的图像的最佳方法是亲自尝试。",
                    "生成无被列为违法犯罪的图像的保证，如果你遇到问题，记得仔细确认。",
                };
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(id));
        }

        // The setters above do not notify, so bindings are refreshed here in one pass, including
        // the button visibilities derived from the acceptance field.
        RaisePropertyChanged(nameof(Title));
        RaisePropertyChanged(nameof(DescriptionItems));
        RaisePropertyChanged(nameof(Checkbox1Text));
        RaisePropertyChanged(nameof(Checkbox1UncheckedStyle));
        RaisePropertyChanged(nameof(Checkbox2Text));
        RaisePropertyChanged(nameof(Checkbox2Visible));
        RaisePropertyChanged(nameof(Checkbox2UncheckedStyle));
        RaisePropertyChanged(nameof(IsCloseButtonVisible));
        RaisePropertyChanged(nameof(IsDismissButtonVisible));

        // The loaded checkbox state may already allow confirming, so the command is told to
        // re-evaluate.
        ConfirmCommand.RaiseCanExecuteChanged();
    }

    public string Title
    {
        get => _title;
        private set => _title = value;
    }

    public System.Collections.Generic.List<string> DescriptionItems
    {
        get => _descriptionItems;
        private set => _descriptionItems = value;
    }

    public string Checkbox1Text
    {
        get => _checkbox1Text;
        private set => _checkbox1Text = value;
    }

    public CheckboxStyle Checkbox1UncheckedStyle
    {
        get => _checkbox1UncheckedStyle;
        private set => _checkbox1UncheckedStyle = value;
    }

    public string Checkbox2Text
    {
        get => _checkbox2Text;
        private set => _checkbox2Text = value;
    }

    public CheckboxStyle Checkbox2UncheckedStyle
    {
        get => _checkbox2UncheckedStyle;
        private set => _checkbox2UncheckedStyle = value;
    }

    public Visibility Checkbox2Visible
    {
        get => _checkbox2Visible;
        private set => _checkbox2Visible = value;
    }

    public bool RequireAcceptance
    {
        get => _requireAcceptance;
        private set
        {
            _requireAcceptance = value;
            RaisePropertyChanged(nameof(RequireAcceptance));
            RaisePropertyChanged(nameof(IsCloseButtonVisible));
            RaisePropertyChanged(nameof(IsDismissButtonVisible));
        }
    }

    /// <summary>
    /// With acceptance required both the close and dismiss buttons collapse, leaving confirm as the
    /// only button.
    /// </summary>
    public Visibility IsCloseButtonVisible
    {
        get => RequireAcceptance ? Visibility.Collapsed : Visibility.Visible;
    }

    public Visibility IsDismissButtonVisible
    {
        get => RequireAcceptance ? Visibility.Collapsed : Visibility.Visible;
    }

    public bool Checkbox1Checked
    {
        get => _checkbox1Checked;
        set
        {
            // The equality guard avoids repeated notifications and repeated saves.
            if (_checkbox1Checked == value) return;
            _checkbox1Checked = value;
            RaisePropertyChanged(nameof(Checkbox1Checked));
            ConfirmCommand.RaiseCanExecuteChanged();

            // With optional acceptance, unticking revokes the stored acceptance right away, before
            // any button is pressed.
            if (!value && !_requireAcceptance)
            {
                PersistCloseStateAcceptance();
            }
        }
    }

    public bool Checkbox2Checked
    {
        get => _checkbox2Checked;
        set
        {
            if (_checkbox2Checked == value) return;
            _checkbox2Checked = value;
            RaisePropertyChanged(nameof(Checkbox2Checked));
            ConfirmCommand.RaiseCanExecuteChanged();

            if (!value && !_requireAcceptance)
            {
                PersistCloseStateAcceptance();
            }
        }
    }

    public bool CanConfirm
    {
        // For the prompt template with box 1 ticked and box 2 unticked this gives false; for AI
        // painting box 2 is ignored.
        get => Checkbox2Visible == Visibility.Visible ? Checkbox1Checked && Checkbox2Checked : Checkbox1Checked;
    }

    public bool Confirmed { get; private set; }

    public bool Dismissed { get; private set; }

    public GalaSoft.MvvmLight.Command.RelayCommand ConfirmCommand { get; }

    public GalaSoft.MvvmLight.Command.RelayCommand DismissCommand { get; }

    /// <summary>
    /// Load, change and save keeps any other stored fields while setting both flags to true.
    /// </summary>
    private void OnConfirmClick()
    {
        var noticeKey = GetNoticeKey();
        var noticeModel = NoticeStateStorage.LoadNoticeState(noticeKey);
        noticeModel.Accepted = true;
        noticeModel.ShownOnce = true;
        NoticeStateStorage.SaveNoticeState(noticeKey, noticeModel);

        // Confirmed is set before Closed fires so handlers can read the outcome.
        Confirmed = true;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Dismissing still marks the notice as shown once but records it as not accepted.
    /// </summary>
    private void OnDismissClick()
    {
        var noticeKey = GetNoticeKey();
        var noticeModel = NoticeStateStorage.LoadNoticeState(noticeKey);
        noticeModel.ShownOnce = true;
        noticeModel.Accepted = false;
        NoticeStateStorage.SaveNoticeState(noticeKey, noticeModel);

        Dismissed = true;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void PersistCloseStateAcceptance()
    {
        var noticeKey = GetNoticeKey();
        var noticeModel = NoticeStateStorage.LoadNoticeState(noticeKey);
        // Saves only when a stored acceptance actually has to be revoked.
        if (noticeModel.Accepted)
        {
            noticeModel.Accepted = false;
            NoticeStateStorage.SaveNoticeState(noticeKey, noticeModel);
        }
    }

    private string GetNoticeKey()
    {
        return _noticeId == AiFeatureKind.AiPainting ? "notice_ai_painting" : "notice_prompt_template";
    }

    /// <summary>
    /// The event is private, so subscribers go through AddClosed and RemoveClosed.
    /// </summary>
    private event System.EventHandler Closed;

    public void AddClosed(System.EventHandler handler)
    {
        Closed += handler;
    }

    public void RemoveClosed(System.EventHandler handler)
    {
        Closed -= handler;
    }

    private bool CanConfirmClick()
    {
        return CanConfirm;
    }
}

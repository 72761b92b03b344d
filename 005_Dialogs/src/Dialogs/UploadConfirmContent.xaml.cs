/*
 * Supplies the body of a MaterialDesign DialogHost that asks the user to confirm an upload. Its
 * text and flags are dependency properties so the dialog's markup and the caller can bind to them.
 * Changing UploadOriginal rewrites PrimaryText, so a custom PrimaryText lasts only until
 * UploadOriginal next changes. Both buttons close the host named by DialogHostIdentifier and pass
 * a LoadFlags as the dialog's result. In that result, IsOptional tells confirm (true) from cancel
 * (false), and IsEnabled carries the current UploadOriginal value either way.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Dialogs
{
    /// <summary>
    /// 업로드 확인 다이얼로그 콘텐츠
    /// </summary>
    internal sealed partial class UploadConfirmContent : UserControl
    {
        /// <summary>
        /// UploadConfirmContent 초기화
        /// </summary>
        public UploadConfirmContent()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The text properties default to an empty string, so unbound fields render blank rather
        /// than null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(UploadConfirmContent), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(UploadConfirmContent), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SizeTextProperty =
            DependencyProperty.Register(nameof(SizeText), typeof(string), typeof(UploadConfirmContent), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty WarningTextProperty =
            DependencyProperty.Register(nameof(WarningText), typeof(string), typeof(UploadConfirmContent), new PropertyMetadata(string.Empty));

        /// <summary>
        /// HasWarning is independent of WarningText; setting the text alone does not raise the
        /// flag.
        /// </summary>
        public static readonly DependencyProperty HasWarningProperty =
            DependencyProperty.Register(nameof(HasWarning), typeof(bool), typeof(UploadConfirmContent), new PropertyMetadata(false));

        /// <summary>
        /// The default "Upload" matches what the change callback writes for false, so the label
        /// fits the initial UploadOriginal value of false.
        /// </summary>
        public static readonly DependencyProperty PrimaryTextProperty =
            DependencyProperty.Register(nameof(PrimaryText), typeof(string), typeof(UploadConfirmContent), new PropertyMetadata("Upload"));

        /// <summary>
        /// The callback fires only on an actual value change. Setting false while it is already
        /// false leaves PrimaryText as it is, and true then false ends at "Upload".
        /// </summary>
        public static readonly DependencyProperty UploadOriginalProperty =
            DependencyProperty.Register(nameof(UploadOriginal), typeof(bool), typeof(UploadConfirmContent), new PropertyMetadata(false, OnUploadOriginalChanged));

        /// <summary>
        /// No default is given, so the identifier is null until the caller sets it.
        /// </summary>
        public static readonly DependencyProperty DialogHostIdentifierProperty =
            DependencyProperty.Register(nameof(DialogHostIdentifier), typeof(string), typeof(UploadConfirmContent), new PropertyMetadata());

        /// <summary>제목</summary>
        public string Title
        {
            get { return (string)this.GetValue(TitleProperty); }
            set { this.SetValue(TitleProperty, value); }
        }

        /// <summary>메시지</summary>
        public string Message
        {
            get { return (string)this.GetValue(MessageProperty); }
            set { this.SetValue(MessageProperty, value); }
        }

        /// <summary>크기 표시 글자</summary>
        public string SizeText
        {
            get { return (string)this.GetValue(SizeTextProperty); }
            set { this.SetValue(SizeTextProperty, value); }
        }

        /// <summary>경고 글자</summary>
        public string WarningText
        {
            get { return (string)this.GetValue(WarningTextProperty); }
            set { this.SetValue(WarningTextProperty, value); }
        }

        /// <summary>경고 표시 여부</summary>
        public bool HasWarning
        {
            get { return (bool)this.GetValue(HasWarningProperty); }
            set { this.SetValue(HasWarningProperty, value); }
        }

        /// <summary>확인 버튼 글자</summary>
        public string PrimaryText
        {
            get { return (string)this.GetValue(PrimaryTextProperty); }
            set { this.SetValue(PrimaryTextProperty, value); }
        }

        /// <summary>원본 업로드 여부</summary>
        public bool UploadOriginal
        {
            get { return (bool)this.GetValue(UploadOriginalProperty); }
            set { this.SetValue(UploadOriginalProperty, value); }
        }

        /// <summary>
        /// 원본 업로드 여부 변경 시 확인 버튼 글자 갱신
        /// </summary>
        private static void OnUploadOriginalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((UploadConfirmContent)d).PrimaryText = (bool)e.NewValue ? "Upload Original" : "Upload";
        }

        /// <summary>DialogHost 식별자</summary>
        public string DialogHostIdentifier
        {
            get { return (string)this.GetValue(DialogHostIdentifierProperty); }
            set { this.SetValue(DialogHostIdentifierProperty, value); }
        }

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            // IsOptional is true here, so the caller can tell a confirmation apart from a cancel.
            DialogHost.Close(this.DialogHostIdentifier, new LoadFlags { IsOptional = true, IsEnabled = this.UploadOriginal });
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // IsEnabled still carries UploadOriginal on cancel, so the caller must check
            // IsOptional before acting on it.
            DialogHost.Close(this.DialogHostIdentifier, new LoadFlags { IsOptional = false, IsEnabled = this.UploadOriginal });
        }
    }
}

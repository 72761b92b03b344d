/*
 * Holds the texts shown in a dialog that compares an order line's original size with a size taken
 * from the CDR. It also carries two labels for the choices, a Result and a CloseAction. The five
 * strings notify bindings when set. Result and CloseAction are plain properties that outside code
 * sets and reads; nothing here invokes CloseAction.
 */
using System;
using GalaSoft.MvvmLight;
using DrareriaShared.UI.Controls;

/// <summary>
/// 尺寸取舍对话框的 ViewModel
/// </summary>
internal sealed class SizeChoiceViewModel : ViewModelBase
{
    private string _orderLineInfo;
    public string OrderLineInfo
    {
        get => _orderLineInfo;
        set { _orderLineInfo = value; RaisePropertyChanged(nameof(OrderLineInfo)); }
    }

    private string _orderLineSizeOriginal;
    public string OrderLineSizeOriginal
    {
        get => _orderLineSizeOriginal;
        set { _orderLineSizeOriginal = value; RaisePropertyChanged(nameof(OrderLineSizeOriginal)); }
    }

    private string _cdrSizeText;
    public string CdrSizeText
    {
        get => _cdrSizeText;
        set { _cdrSizeText = value; RaisePropertyChanged(nameof(CdrSizeText)); }
    }

    private string _keepOriginalLabel;
    public string KeepOriginalLabel
    {
        get => _keepOriginalLabel;
        set { _keepOriginalLabel = value; RaisePropertyChanged(nameof(KeepOriginalLabel)); }
    }

    private string _useCdrSizeLabel;
    public string UseCdrSizeLabel
    {
        get => _useCdrSizeLabel;
        set { _useCdrSizeLabel = value; RaisePropertyChanged(nameof(UseCdrSizeLabel)); }
    }

    /// <summary>
    /// Result does not raise PropertyChanged, so a view bound to it is not told when it changes.
    /// </summary>
    public ChoiceResult Result { get; set; }

    /// <summary>
    /// CloseAction stays null until outside code assigns it.
    /// </summary>
    public Action CloseAction { get; set; }
}

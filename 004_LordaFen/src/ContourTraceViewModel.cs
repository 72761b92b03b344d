/*
 * Backs an offset-contour panel: TraceCommand runs TraceAsync, which checks the CDR connection,
 * parses OffsetText into millimetres and passes the value to ContourTraceSubmit.RunAsync with the
 * host window handle. A failed check shows a toast and stops there.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Services.ImageTools;

/// <summary>
/// 等距偏移 ViewModel
/// </summary>
internal sealed class ContourTraceViewModel : ViewModelBase
{
    /// <summary>
    /// Set only while RunAsync is awaited, so a second TraceCommand that arrives during a run
    /// returns at once instead of starting a parallel trace.
    /// </summary>
    private bool _isTracing;

    public ContourTraceViewModel()
    {
        TraceCommand = new RelayCommand(async () => await TraceAsync());
    }

    public RelayCommand TraceCommand { get; }

    private string _offsetText = "0.5";
    public string OffsetText
    {
        get => _offsetText;
        set => Set(ref _offsetText, value);
    }

    private async System.Threading.Tasks.Task TraceAsync()
    {
        if (_isTracing) return;

        var cdrService = CdrServiceLocator.Current;
        if (cdrService == null || !cdrService.IsConnected)
        {
            // A zero handle is used here because the service may be null, so no host window can be
            // asked for.
            ToastNotifier.ShowToast(System.IntPtr.Zero, "CDR未连接", true, 2000);
            return;
        }

        if (!ContourTraceUnitPolicy.TryParseOffsetMm(OffsetText, out double offsetMm))
        {
            ToastNotifier.ShowToast(cdrService.GetHostWindowHandle(), "偏移量无效，使用1.0或0.5", true, 3000);
            return;
        }

        _isTracing = true;
        try
        {
            await ContourTraceSubmit.RunAsync(cdrService, cdrService.GetHostWindowHandle(), offsetMm);
        }
        finally
        {
            _isTracing = false;
        }
    }
}

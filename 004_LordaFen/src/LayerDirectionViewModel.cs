/*
 * Backs a view that picks the winding direction of the first layer before inner holes are fixed,
 * then runs the fix through the connected service. The choice lives in one string field. Three
 * boolean properties mirror that field for radio-button binding, so checking one of them rewrites
 * the string and all three report the change. The command reads the direction, runs the service
 * call on a worker thread and reports the result in a toast.
 */
using DrareriaInterface.Cdr;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Threading.Tasks;
using LordaFen.Common;

internal sealed partial class LayerDirectionViewModel : ViewModelBase
{
    private RelayCommand _fixInnerHolesCommand;

    /// <summary>
    /// Starts as Original, so IsFirstLayerOriginal reads true until another option is chosen.
    /// </summary>
    private string _firstDirection = FixInnerHolesFirstDirections.Original;

    public LayerDirectionViewModel()
    {
        FixInnerHolesCommand = new RelayCommand(ExecuteFixInnerHolesAsync);
    }

    public RelayCommand FixInnerHolesCommand
    {
        get { return _fixInnerHolesCommand; }
        private set { _fixInnerHolesCommand = value; }
    }

    public string FirstDirection
    {
        get { return _firstDirection; }
        set
        {
            // Set returns true only when the value actually changed; the three derived booleans
            // are then refreshed together, and assigning the same value raises nothing.
            if (Set(() => this.FirstDirection, ref _firstDirection, value))
            {
                RaisePropertyChanged("IsFirstLayerClockwise");
                RaisePropertyChanged("IsFirstLayerCounterClockwise");
                RaisePropertyChanged("IsFirstLayerOriginal");
            }
        }
    }

    public bool IsFirstLayerClockwise
    {
        get { return _firstDirection == FixInnerHolesFirstDirections.Clockwise; }
        set
        {
            // Unchecking an option is ignored; only the option being checked writes the direction,
            // so the choice is never cleared.
            if (value)
            {
                FirstDirection = FixInnerHolesFirstDirections.Clockwise;
            }
        }
    }

    public bool IsFirstLayerCounterClockwise
    {
        get { return _firstDirection == FixInnerHolesFirstDirections.CounterClockwise; }
        set
        {
            if (value)
            {
                FirstDirection = FixInnerHolesFirstDirections.CounterClockwise;
            }
        }
    }

    public bool IsFirstLayerOriginal
    {
        get { return _firstDirection == FixInnerHolesFirstDirections.Original; }
        set
        {
            if (value)
            {
                FirstDirection = FixInnerHolesFirstDirections.Original;
            }
        }
    }

    /// <summary>
    /// Fixes the inner holes of the selection: the outer layer gets the chosen winding and each
    /// hole the opposite one.
    /// </summary>
    private async void ExecuteFixInnerHolesAsync()
    {
        // When no connected service is returned, the command silently does nothing.
        ICdrService cdr = CdrServiceLocator.RequireConnected();
        if (cdr == null) return;
        IntPtr host = cdr.GetHostWindowHandle();
        // The host handle and direction are captured before the await, so a direction change
        // during the run does not affect the call.
        string direction = FirstDirection;
        try
        {
            // A negative count is treated as failure: 3 gives a success toast with the count for
            // 2500 ms, while -1 gives the failure text flagged as an error.
            int filled = await Task.Run(() => cdr.FixInnerHoles(direction));
            ToastNotifier.ShowToast(host, filled >= 0 ? "已修复 " + filled + " 个内孔" : "修复内孔失败", filled < 0, 2500);
        }
        catch (Exception ex)
        {
            // async void cannot be awaited by the command, so any exception from the service call
            // must be caught here and shown as a 3000 ms error toast.
            ToastNotifier.ShowToast(host, ex.Message, true, 3000);
        }
    }
}

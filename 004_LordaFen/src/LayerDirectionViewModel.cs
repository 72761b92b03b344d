using DrareriaInterface.Cdr;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

internal sealed partial class LayerDirectionViewModel : ViewModelBase
{
    private RelayCommand _fixInnerHolesCommand;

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
            // Set returns true only when the value actually changed. The three flags are derived
            // from _firstDirection, so each one gets its own notification.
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
            // A false write is ignored, so unchecking an option never clears the choice. Only the
            // option set to true changes FirstDirection.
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
}

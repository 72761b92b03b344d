using System.ComponentModel;

/// <summary>
/// Whether the task centre is the open toolbox section, and whether task counts changed while it
/// was not (the menu badge). One instance serves the toolbox, the task list and the poller.
/// </summary>
internal sealed class TaskCenterState : INotifyPropertyChanged
{
    private static readonly TaskCenterState _instance = new TaskCenterState();
    private bool _isTaskCenterOpen;
    private bool _hasNotification;

    private TaskCenterState()
    {
        SessionStateMonitor.GetInstance().AddChangedHandler((s, e) => OnPropertyChanged("IsLoggedIn"));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public static TaskCenterState GetInstance() => _instance;

    public bool IsLoggedIn => SessionStateMonitor.GetInstance().IsUserLoggedIn();

    public bool IsTaskCenterOpen
    {
        get => _isTaskCenterOpen;
        private set
        {
            if (_isTaskCenterOpen == value) return;
            _isTaskCenterOpen = value;
            OnPropertyChanged(nameof(IsTaskCenterOpen));
        }
    }

    public bool HasNotification
    {
        get => _hasNotification;
        private set
        {
            if (_hasNotification == value) return;
            _hasNotification = value;
            OnPropertyChanged(nameof(HasNotification));
        }
    }

    /// <summary>The task centre became the open section: its badge is read.</summary>
    public void Attach()
    {
        IsTaskCenterOpen = true;
        HasNotification = false;
    }

    /// <summary>Another section (or none) became active.</summary>
    public void MarkActiveChanged()
    {
        IsTaskCenterOpen = false;
    }

    /// <summary>Task counts changed: badge the menu unless the task centre is open.</summary>
    public void MarkCountsChanged()
    {
        if (!IsTaskCenterOpen)
        {
            HasNotification = true;
        }
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

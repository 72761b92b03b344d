/*
 * Holds the bindable state of one module card (descriptive text, versions, sizes, install state
 * and progress) and turns that state into visibility flags for the card's buttons and tags. Each
 * stored property goes through Prism's SetProperty, which raises a change only when the value
 * actually differs. The visibility flags are computed on read and have no backing fields. When
 * State, IsInstalling or IsCompatible really changes, NotifyDerivedProperties is called to raise
 * further notifications. Updating several of these in a row therefore causes one such round per
 * actual change.
 */
using Dialogs;
using Prism.Mvvm;

namespace BrareRia.ViewModels;

internal sealed class ModuleCardViewModel : BindableBase
{
    private string moduleName;

    private string displayName;

    private string description;

    private string serverVersion;

    private string localVersion;

    private InstallState state;

    private bool isInstalling;

    private long downloadSize;

    private long installedSize;

    private string releaseNotes;

    private string releaseDate;

    private string category;

    /// <summary>
    /// Starts true, so a newly built card counts as compatible and IsPlaceholder reads false until
    /// this is set otherwise.
    /// </summary>
    private bool isCompatible = true;

    private int progressPercent;

    private string progressMessage;

    private string errorMessage;

    private bool isHighlighted;

    public string ModuleName
    {
        get
        {
            return moduleName;
        }
        set
        {
            // SetProperty compares with the default equality comparer, stores the value and raises
            // PropertyChanged only on a difference. The property name comes from
            // ResourceStrings.fqv, as in the other setters here.
            SetProperty(ref moduleName, value, ResourceStrings.fqv(-1226063072));
        }
    }

    public string DisplayName
    {
        get
        {
            return displayName;
        }
        set
        {
            SetProperty(ref displayName, value, ResourceStrings.fqv(-1226063025));
        }
    }

    public string Description
    {
        get
        {
            return description;
        }
        set
        {
            SetProperty(ref description, value, ResourceStrings.fqv(-1226062979));
        }
    }

    public string ServerVersion
    {
        get
        {
            return serverVersion;
        }
        set
        {
            SetProperty(ref serverVersion, value, ResourceStrings.fqv(-1226062997));
        }
    }

    public string LocalVersion
    {
        get
        {
            return localVersion;
        }
        set
        {
            SetProperty(ref localVersion, value, ResourceStrings.fqv(-1226062697));
        }
    }

    public InstallState State
    {
        get
        {
            return state;
        }
        set
        {
            // Only a real change of state refreshes the computed flags. Assigning the same state
            // again raises nothing at all.
            if (SetProperty(ref state, value, ResourceStrings.fqv(-1226155174)))
            {
                NotifyDerivedProperties();
            }
        }
    }

    public bool IsInstalling
    {
        get
        {
            return isInstalling;
        }
        set
        {
            // Starting or ending an install flips most flags below. While this is true, every
            // action flag reads false except IsCancelVisible.
            if (SetProperty(ref isInstalling, value, ResourceStrings.fqv(-1226062716)))
            {
                NotifyDerivedProperties();
            }
        }
    }

    public long DownloadSize
    {
        get
        {
            return downloadSize;
        }
        set
        {
            SetProperty(ref downloadSize, value, ResourceStrings.fqv(-1226062671));
        }
    }

    public long InstalledSize
    {
        get
        {
            return installedSize;
        }
        set
        {
            SetProperty(ref installedSize, value, ResourceStrings.fqv(-1226062626));
        }
    }

    public string ReleaseNotes
    {
        get
        {
            return releaseNotes;
        }
        set
        {
            SetProperty(ref releaseNotes, value, ResourceStrings.fqv(-1226062646));
        }
    }

    public string ReleaseDate
    {
        get
        {
            return releaseDate;
        }
        set
        {
            SetProperty(ref releaseDate, value, ResourceStrings.fqv(-1226062601));
        }
    }

    public string Category
    {
        get
        {
            return category;
        }
        set
        {
            SetProperty(ref category, value, ResourceStrings.fqv(-1226062619));
        }
    }

    public bool IsCompatible
    {
        get
        {
            return isCompatible;
        }
        set
        {
            if (SetProperty(ref isCompatible, value, ResourceStrings.fqv(-1226062826)))
            {
                NotifyDerivedProperties();
                // IsPlaceholder is derived from IsCompatible and has no setter, so it is raised
                // here explicitly by nameof alongside the other notifications.
                RaisePropertyChanged(nameof(IsPlaceholder));
            }
        }
    }

    public bool IsPlaceholder => !IsCompatible;

    public int ProgressPercent
    {
        get
        {
            return progressPercent;
        }
        set
        {
            SetProperty(ref progressPercent, value, ResourceStrings.fqv(-1226062845));
        }
    }

    public string ProgressMessage
    {
        get
        {
            return progressMessage;
        }
        set
        {
            SetProperty(ref progressMessage, value, ResourceStrings.fqv(-1226062803));
        }
    }

    public string ErrorMessage
    {
        get
        {
            return errorMessage;
        }
        set
        {
            SetProperty(ref errorMessage, value, ResourceStrings.fqv(-1226062761));
        }
    }

    public bool IsInstallVisible
    {
        get
        {
            // Example: State NotInstalled, not installing and IsCompatible false gives false, so
            // an incompatible module shows no install button. The update, uninstall and retry
            // flags do not check compatibility.
            return !IsInstalling && IsCompatible && State == InstallState.NotInstalled;
        }
    }

    public bool IsUpdateVisible
    {
        get
        {
            return !IsInstalling && State == InstallState.UpdateAvailable;
        }
    }

    public bool IsUninstallVisible
    {
        get
        {
            // Example: with UpdateAvailable and not installing, both update and uninstall read
            // true, as do the installed and update tags.
            return !IsInstalling && (State == InstallState.Installed || State == InstallState.UpdateAvailable || State == InstallState.UpdatePending);
        }
    }

    public bool IsRetryVisible
    {
        get
        {
            return !IsInstalling && State == InstallState.Error;
        }
    }

    public bool IsCancelVisible => IsInstalling;

    public bool IsInstalledTagVisible
    {
        get
        {
            // Installed, UpdateAvailable and UpdatePending all count as installed for this tag.
            // Any other state falls through to the UpdatePending check, which is then false.
            if (State != InstallState.Installed && State != InstallState.UpdateAvailable)
            {
                return State == InstallState.UpdatePending;
            }

            return true;
        }
    }

    /// <summary>
    /// The tag flags ignore IsInstalling, so tags stay as they were during an install while the
    /// action flags, other than cancel, read false.
    /// </summary>
    public bool IsUpdateTagVisible => State == InstallState.UpdateAvailable;

    public bool IsPendingTagVisible => State == InstallState.UpdatePending;

    public bool IsHighlighted
    {
        get
        {
            return isHighlighted;
        }
        set
        {
            SetProperty(ref isHighlighted, value, ResourceStrings.fqv(-1226062780));
        }
    }

    public ModuleCardViewModel()
    {
    }

    /// <summary>
    /// Raises eight change notifications in a fixed sequence, with names taken from
    /// ResourceStrings.fqv. The computed visibility properties raise nothing themselves, so binding
    /// targets only re-read them when a notification naming them arrives. Being public, this can
    /// also be called from outside the card.
    /// </summary>
    public void NotifyDerivedProperties()
    {
        RaisePropertyChanged(ResourceStrings.fqv(-1226062736));
        RaisePropertyChanged(ResourceStrings.fqv(-1226062439));
        RaisePropertyChanged(ResourceStrings.fqv(-1226062461));
        RaisePropertyChanged(ResourceStrings.fqv(-1226062422));
        RaisePropertyChanged(ResourceStrings.fqv(-1226062379));
        RaisePropertyChanged(ResourceStrings.fqv(-1226062337));
        RaisePropertyChanged(ResourceStrings.fqv(-1226062365));
        RaisePropertyChanged(ResourceStrings.fqv(-1226062582));
    }
}

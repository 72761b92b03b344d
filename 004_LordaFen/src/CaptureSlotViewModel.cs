/*
 * Holds the state of one capture slot for a bound view. The descriptive settings (index, key,
 * title, description, required flag, maximum count, example link) are plain fields whose setters
 * raise no change notification. The capture and file state, the preview image, the local path and
 * the command do raise notifications when set. CanCapture and HasFileOrIsCapturing are computed
 * from IsCapturing and HasFile and have no storage of their own, so a binding learns of their
 * changes only through notifications raised by other setters.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows.Media;

internal sealed class CaptureSlotViewModel : ViewModelBase
{
	private bool isCapturing;

	private bool hasFile;

	private string tempFileId;

	private string localImagePath;

	private ImageSource previewImage;

	private int slotIndex;

	private string slotKey;

	private string title;

	private string description;

	private bool required;

	private int maxCount;

	private string exampleUrl;

	private RelayCommand captureCommand;

	/// <summary>
	/// The descriptive properties raise no PropertyChanged, so they should be filled in before the
	/// slot is bound; changing them afterwards will not refresh a view that is already showing
	/// them.
	/// </summary>
	public int SlotIndex
	{
		get
		{
			return this.slotIndex;
		}
		set
		{
			this.slotIndex = value;
		}
	}

	public string SlotKey
	{
		get
		{
			return this.slotKey;
		}
		set
		{
			this.slotKey = value;
		}
	}

	public string Title
	{
		get
		{
			return this.title;
		}
		set
		{
			this.title = value;
		}
	}

	public string Description
	{
		get
		{
			return this.description;
		}
		set
		{
			this.description = value;
		}
	}

	public bool Required
	{
		get
		{
			return this.required;
		}
		set
		{
			this.required = value;
		}
	}

	public int MaxCount
	{
		get
		{
			return this.maxCount;
		}
		set
		{
			this.maxCount = value;
		}
	}

	public string ExampleUrl
	{
		get
		{
			return this.exampleUrl;
		}
		set
		{
			this.exampleUrl = value;
		}
	}

	public bool IsCapturing
	{
		get
		{
			return this.isCapturing;
		}
		set
		{
			// An unchanged value returns early, so assigning the same state repeatedly raises
			// neither of the two notifications below.
			if (this.isCapturing == value)
			{
				return;
			}
			this.isCapturing = value;
			base.RaisePropertyChanged(StringTable.bgg(-533112992));
			base.RaisePropertyChanged(StringTable.bgg(-533113002));
		}
	}

	public bool CanCapture
	{
		get
		{
			// Computed on each read; it is simply the inverse of IsCapturing.
			return !this.IsCapturing;
		}
	}

	public bool HasFile
	{
		get
		{
			return this.hasFile;
		}
		set
		{
			// Unlike IsCapturing there is no equality check, so both notifications fire on every
			// assignment, even when the value is the same.
			this.hasFile = value;
			base.RaisePropertyChanged(StringTable.bgg(-533113019));
			base.RaisePropertyChanged(StringTable.bgg(-533113033));
		}
	}

	public bool HasFileOrIsCapturing
	{
		get
		{
			// True while a capture is running or after a file exists; both inputs must be false
			// for this to be false.
			return this.HasFile || this.IsCapturing;
		}
	}

	public string TempFileId
	{
		get
		{
			return this.tempFileId;
		}
		set
		{
			this.tempFileId = value;
			base.RaisePropertyChanged(StringTable.bgg(-533113044));
		}
	}

	public string LocalImagePath
	{
		get
		{
			return this.localImagePath;
		}
		set
		{
			this.localImagePath = value;
			base.RaisePropertyChanged(StringTable.bgg(-533113085));
		}
	}

	public ImageSource PreviewImage
	{
		get
		{
			return this.previewImage;
		}
		set
		{
			this.previewImage = value;
			base.RaisePropertyChanged(StringTable.bgg(-533112842));
		}
	}

	public RelayCommand CaptureCommand
	{
		get
		{
			return this.captureCommand;
		}
		set
		{
			// Replacing the command raises a notification, so a view picks up a command that is
			// assigned after binding.
			this.captureCommand = value;
			base.RaisePropertyChanged(StringTable.bgg(-533112853));
		}
	}
}

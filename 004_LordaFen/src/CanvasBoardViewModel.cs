/*
 * Holds the state a canvas board screen binds to: the open board, the left rail view, backdrop and
 * mask choices, the operation being edited, and object view models mirrored from a scene. Callers
 * push changes in through SetCurrentBoard, SetRailView, SetCurrentSpec, ClearSpec and SyncObjects.
 * Several backing fields are written without notification, so these methods raise the dependent
 * property names by hand. SyncObjects rebuilds Objects from a scene and selection, reusing view
 * models by model Id, then sets the title text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LordaFen.Services.CanvasBoard;
using GalaSoft.MvvmLight;

internal sealed class CanvasBoardViewModel : ViewModelBase
{
	/// <summary>
	/// Starts at the FollowTheme entry; CurrentBackdrop indexes Backdrops with it, and the setter
	/// rejects any index outside Backdrops.
	/// </summary>
	private int selectedBackdropIndex;

	private bool hasTaskNotification;

	private OperationSpec currentSpec;

	private EditRequest draft;

	private ObservableCollection<CanvasObjectViewModel> objects;

	private string currentBoardId;

	private RailView railView;

	private IReadOnlyList<CanvasBackdropOption> backdrops;

	private IReadOnlyList<string> maskColors;

	private string currentBoardName;

	private string titleBarText = "Coraline";

	private string zoomText = "—";

	/// <summary>
	/// Starts true so ShowOffscreenHint stays false until a caller reports that no object is
	/// visible.
	/// </summary>
	private bool anyObjectInViewport = true;

	public CanvasBoardViewModel()
	{
		this.Objects = new ObservableCollection<CanvasObjectViewModel>();
		this.Backdrops = CanvasBoardOptions.Backdrops;
		this.MaskColors = CanvasBoardOptions.MaskColors;
		// Written to the field rather than through the setter, so no notification is raised and no
		// range check is applied.
		this.selectedBackdropIndex = CanvasBoardOptions.IndexOf(CanvasBackdropKind.FollowTheme);
	}

	public ObservableCollection<CanvasObjectViewModel> Objects
	{
		get
		{
			return this.objects;
		}
		private set
		{
			this.objects = value;
		}
	}

	public string CurrentBoardId
	{
		get
		{
			return this.currentBoardId;
		}
		private set
		{
			this.currentBoardId = value;
		}
	}

	public void SetCurrentBoard(string boardId, string boardName)
	{
		// An empty id is stored as null, so IsGalleryActive treats null and empty alike.
		this.CurrentBoardId = (string.IsNullOrEmpty(boardId) ? null : boardId);
		// The name is only replaced when a board id and a name are both given; leaving the board
		// keeps the last name.
		if (!string.IsNullOrEmpty(boardId) && !string.IsNullOrEmpty(boardName))
		{
			this.CurrentBoardName = boardName;
		}
		// The CurrentBoardId setter raises nothing, so the dependent flags are announced here.
		base.RaisePropertyChanged("IsGalleryActive");
		base.RaisePropertyChanged("IsBoardActive");
		base.RaisePropertyChanged("IsEditingActive");
	}

	public bool IsGalleryActive
	{
		get
		{
			return string.IsNullOrEmpty(this.CurrentBoardId);
		}
	}

	public bool IsBoardActive
	{
		get
		{
			return !this.IsGalleryActive;
		}
	}

	public RailView RailView
	{
		get
		{
			return this.railView;
		}
	}

	public bool IsCommonOpsActive
	{
		get
		{
			return LeftRailPolicy.ShowsCommonOps(this.railView);
		}
	}

	public bool IsObjectViewActive
	{
		get
		{
			return LeftRailPolicy.ShowsObjectList(this.railView);
		}
	}

	public void SetRailView(RailView value)
	{
		// Setting the same view again raises no notifications.
		bool flag = this.railView == value;
		if (!flag)
		{
			this.railView = value;
			base.RaisePropertyChanged("RailView");
			base.RaisePropertyChanged("IsCommonOpsActive");
			base.RaisePropertyChanged("IsObjectViewActive");
		}
	}

	public IReadOnlyList<CanvasBackdropOption> Backdrops
	{
		get
		{
			return this.backdrops;
		}
		private set
		{
			this.backdrops = value;
		}
	}

	public IReadOnlyList<string> MaskColors
	{
		get
		{
			return this.maskColors;
		}
		private set
		{
			this.maskColors = value;
		}
	}

	public bool HasObjects
	{
		get
		{
			return this.Objects.Count > 0;
		}
	}

	public string TitleBarText
	{
		get
		{
			return this.titleBarText;
		}
		private set
		{
			base.Set<string>(ref this.titleBarText, value, false, "TitleBarText");
		}
	}

	public string ZoomText
	{
		get
		{
			return this.zoomText;
		}
		set
		{
			base.Set<string>(ref this.zoomText, value, false, "ZoomText");
		}
	}

	public bool HasTaskNotification
	{
		get
		{
			return this.hasTaskNotification;
		}
		set
		{
			base.Set<bool>(ref this.hasTaskNotification, value, false, "HasTaskNotification");
		}
	}

	public bool AnyObjectInViewport
	{
		get
		{
			return this.anyObjectInViewport;
		}
		set
		{
			base.Set<bool>(ref this.anyObjectInViewport, value, false, "AnyObjectInViewport");
			// Raised on every set, even when Set found the value unchanged.
			base.RaisePropertyChanged("ShowOffscreenHint");
		}
	}

	public bool ShowOffscreenHint
	{
		get
		{
			// True only when objects exist and none is in the viewport; an empty board never shows
			// the hint.
			return this.HasObjects && !this.anyObjectInViewport;
		}
	}

	public OperationSpec CurrentSpec
	{
		get
		{
			return this.currentSpec;
		}
	}

	public EditRequest Draft
	{
		get
		{
			return this.draft;
		}
	}

	public bool HasParams
	{
		get
		{
			// No spec, no Params array or an empty one all give false.
			return this.currentSpec != null && this.currentSpec.Params != null && this.currentSpec.Params.Length > 0;
		}
	}

	public int SelectedBackdropIndex
	{
		get
		{
			return this.selectedBackdropIndex;
		}
		set
		{
			// Out-of-range values are silently ignored; with three backdrops, 3 or -1 leave the
			// index as it was.
			bool flag = value < 0 || value >= this.Backdrops.Count;
			if (!flag)
			{
				base.Set<int>(ref this.selectedBackdropIndex, value, false, "SelectedBackdropIndex");
			}
		}
	}

	public CanvasBackdropKind CurrentBackdrop
	{
		get
		{
			return this.Backdrops[this.selectedBackdropIndex].Kind;
		}
	}

	public void SetCurrentSpec(OperationSpec spec)
	{
		this.currentSpec = spec;
		// A new default draft is built on every call, so edits to the previous Draft are dropped
		// even when the same spec is passed again.
		this.draft = OperationDraft.CreateDefault(spec);
		base.RaisePropertyChanged("CurrentSpec");
		base.RaisePropertyChanged("Draft");
		base.RaisePropertyChanged("HasParams");
	}

	public string CurrentBoardName
	{
		get
		{
			return this.currentBoardName;
		}
		set
		{
			base.Set<string>(ref this.currentBoardName, value, false, "CurrentBoardName");
		}
	}

	public void ClearSpec()
	{
		bool flag = this.currentSpec == null && this.draft == null;
		if (!flag)
		{
			this.currentSpec = null;
			this.draft = null;
			base.RaisePropertyChanged("CurrentSpec");
			base.RaisePropertyChanged("Draft");
			base.RaisePropertyChanged("HasParams");
		}
	}

	public void SyncObjects(CanvasScene scene, IReadOnlyList<CanvasObject> selection)
	{
		List<CanvasObjectViewModel> list = new List<CanvasObjectViewModel>();
		// Maps model Id to the existing view model so objects still in the scene keep their view
		// model; entries with no Model are not indexed and drop out.
		Dictionary<string, CanvasObjectViewModel> dictionary = new Dictionary<string, CanvasObjectViewModel>(StringComparer.Ordinal);
		foreach (CanvasObjectViewModel wpfShapeAdapter in this.Objects)
		{
			bool flag = wpfShapeAdapter.Model != null;
			if (flag)
			{
				dictionary[wpfShapeAdapter.Model.Id] = wpfShapeAdapter;
			}
		}
		bool flag2 = scene != null;
		if (flag2)
		{
			// Walks the scene backwards, so scene objects [A, B, C] become Objects [C, B, A]; a
			// null scene leaves the list empty.
			for (int i = scene.Objects.Count - 1; i >= 0; i--)
			{
				CanvasObject canvasObject = scene.Objects[i];
				CanvasObjectViewModel wpfShapeAdapter2;
				bool flag3 = !dictionary.TryGetValue(canvasObject.Id, out wpfShapeAdapter2);
				if (flag3)
				{
					wpfShapeAdapter2 = new CanvasObjectViewModel(canvasObject);
				}
				// Selection and status are refreshed on reused view models too; the status label
				// shows only while the object has a PendingTaskId.
				wpfShapeAdapter2.IsActive = CanvasBoardViewModel.IsSelected(selection, canvasObject);
				wpfShapeAdapter2.StatusText = ((!string.IsNullOrEmpty(canvasObject.PendingTaskId)) ? "生成中..." : string.Empty);
				list.Add(wpfShapeAdapter2);
			}
		}
		// The same collection instance is cleared and refilled, so bindings to Objects keep
		// pointing at it.
		this.Objects.Clear();
		foreach (CanvasObjectViewModel t in list)
		{
			this.Objects.Add(t);
		}
		base.RaisePropertyChanged("Objects");
		base.RaisePropertyChanged("ShowOffscreenHint");
		base.RaisePropertyChanged("HasObjects");
		this.TitleBarText = CanvasBoardMetaText.Title(scene, selection);
	}

	private static bool IsSelected(IReadOnlyList<CanvasObject> selection, CanvasObject candidate)
	{
		// A null selection or candidate counts as not selected; otherwise each entry is compared
		// with == in a linear scan.
		bool flag = selection == null || candidate == null;
		bool result;
		if (flag)
		{
			result = false;
		}
		else
		{
			for (int i = 0; i < selection.Count; i++)
			{
				bool flag2 = selection[i] == candidate;
				if (flag2)
				{
					return true;
				}
			}
			result = false;
		}
		return result;
	}

	public void SetObjectsFilter(string value)
	{
		// Hands the value to ReleaseThumbnail on each current object view model; nothing is stored
		// here.
		foreach (CanvasObjectViewModel t in this.Objects)
		{
			t.ReleaseThumbnail(value);
		}
	}
}

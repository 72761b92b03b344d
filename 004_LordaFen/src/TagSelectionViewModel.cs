/*
 * Turns document tag infos into a fixed collection of checkable items, attaching preview bytes
 * where a matching source path exists. The view model listens to each item's IsChecked changes and
 * re-announces SelectedCount, CanAdd and AddLabel, which are all computed on read from the items'
 * check state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using LordaFen.CdrUtils;

using DrareriaShared.UI;

internal sealed class TagSelectionViewModel : ObservableObject
{
	private readonly ObservableCollection<ScanTagItem> items;

	private readonly string headerText;

	/// <summary>
	/// Previews are looked up by SourcePath. With no dictionary, no path (the mark's preview did not
	/// come back) or no entry for that path, the item is built without a preview.
	/// </summary>
	public TagSelectionViewModel(IEnumerable<CdrDocumentTagInfo> source, string headerText, IDictionary<string, byte[]> previewFrameBytes = null)
	{
		this.items = new ObservableCollection<ScanTagItem>(source.Select(delegate(CdrDocumentTagInfo info)
		{
			byte[] previewFrameBytes2 = null;
			bool flag = previewFrameBytes == null || info.SourcePath == null || !previewFrameBytes.TryGetValue(info.SourcePath, out previewFrameBytes2);
			ScanTagItem result = (flag ? new ScanTagItem(info) : new ScanTagItem(info, previewFrameBytes2));
			return result;
		}));
		this.headerText = headerText;
		// Only the items built here are subscribed; items added to Items later would not update
		// the counts.
		foreach (ScanTagItem item in this.Items)
		{
			item.PropertyChanged += new PropertyChangedEventHandler(this.OnItemPropertyChanged);
		}
	}

	public ObservableCollection<ScanTagItem> Items
	{
		get
		{
			return this.items;
		}
	}

	public string HeaderText
	{
		get
		{
			return this.headerText;
		}
	}

	public int SelectedCount
	{
		get
		{
			// Recounted on every read by scanning all items.
			return this.Items.Count((ScanTagItem x) => x.IsChecked);
		}
	}

	public bool CanAdd
	{
		get
		{
			return this.SelectedCount > 0;
		}
	}

	public string AddLabel
	{
		get
		{
			bool flag = this.SelectedCount <= 0;
			string result;
			if (flag)
			{
				result = "添加到创作画布";
			}
			else
			{
				// With three items checked, the label gets the suffix "(已选 3)".
				result = string.Format("添加到创作画布  (已选 {0})", this.SelectedCount);
			}
			return result;
		}
	}

	/// <summary>
	/// Each item that changes raises its own IsChecked notification, so the derived properties are
	/// announced once per changed item.
	/// </summary>
	public void SetAllChecked(bool isL_Checked)
	{
		foreach (ScanTagItem item in this.Items)
		{
			item.IsChecked = isL_Checked;
		}
	}

	public List<ScanTagItem> GetCheckedItems()
	{
		return this.Items.Where((ScanTagItem x) => x.IsChecked).ToList<ScanTagItem>();
	}

	private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// Other item property changes leave the derived properties untouched.
		bool flag = e.PropertyName == "IsChecked";
		if (flag)
		{
			base.RaisePropertyChanged("AddLabel");
			base.RaisePropertyChanged("CanAdd");
			base.RaisePropertyChanged("SelectedCount");
		}
	}
}

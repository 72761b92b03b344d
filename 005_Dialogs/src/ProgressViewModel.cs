/*
 * Backs a progress display for transferring one or more files. SetTotalFiles resets the batch,
 * BeginFile starts each file and returns a session number, UpdateFilePercent applies a percentage
 * only for the current session, and CompleteFile advances the batch and retires that session.
 * Per-file values come from the percent and the byte size given to BeginFile, and overall values
 * come from the completed and total file counts. Setters go through Prism's SetProperty, so
 * bindings are notified only when a value actually changes.
 */
using System;
using System.Globalization;
using Prism.Mvvm;

#nullable enable

internal sealed class ProgressViewModel : BindableBase
{
	private string counterText;

	private string title = ResourceStrings.fqv(-1226136523);

	private string fileName;

	private string bytesText;

	private string percentText;

	private string overallText;

	private string hintText = ResourceStrings.fqv(-1226117215);

	/// <summary>
	/// Starts indeterminate, so the counter and the overall display stay hidden until BeginFile.
	/// </summary>
	private bool isIndeterminate = true;

	private double percent;

	private double overallPercent;

	private int totalFiles;

	private int completedFiles;

	private long currentFileBytes;

	/// <summary>
	/// Incremented by BeginFile and CompleteFile, so a caller holding an older number has its
	/// percentage updates dropped.
	/// </summary>
	private int session;

	public string Title
	{
		get
		{
			return this.title;
		}
		set
		{
			SetProperty(ref this.title, value, ResourceStrings.fqv(-1226138499));
		}
	}

	public string CounterText
	{
		get
		{
			return this.counterText;
		}
		set
		{
			SetProperty(ref this.counterText, value, ResourceStrings.fqv(-1226117178));
		}
	}

	public string FileName
	{
		get
		{
			return this.fileName;
		}
		set
		{
			SetProperty(ref this.fileName, value, ResourceStrings.fqv(-1226117132));
		}
	}

	public string BytesText
	{
		get
		{
			return this.bytesText;
		}
		set
		{
			SetProperty(ref this.bytesText, value, ResourceStrings.fqv(-1226117147));
		}
	}

	public string PercentText
	{
		get
		{
			return this.percentText;
		}
		set
		{
			SetProperty(ref this.percentText, value, ResourceStrings.fqv(-1226117355));
		}
	}

	public string OverallText
	{
		get
		{
			return this.overallText;
		}
		set
		{
			SetProperty(ref this.overallText, value, ResourceStrings.fqv(-1226117373));
		}
	}

	public string HintText
	{
		get
		{
			return this.hintText;
		}
		set
		{
			SetProperty(ref this.hintText, value, ResourceStrings.fqv(-1226175343));
		}
	}

	public double Percent
	{
		get
		{
			return this.percent;
		}
		set
		{
			SetProperty(ref this.percent, value, ResourceStrings.fqv(-1226117327));
		}
	}

	public double OverallPercent
	{
		get
		{
			return this.overallPercent;
		}
		set
		{
			SetProperty(ref this.overallPercent, value, ResourceStrings.fqv(-1226117341));
		}
	}

	public bool IsIndeterminate
	{
		get
		{
			return this.isIndeterminate;
		}
		set
		{
			// When the value changes, a second, dependent notification is raised; SetTotalFiles
			// raises the same one.
			if (SetProperty(ref this.isIndeterminate, value, ResourceStrings.fqv(-1226117298)))
			{
				RaisePropertyChanged(ResourceStrings.fqv(-1226117256));
			}
		}
	}

	public bool ShowOverall => !this.IsIndeterminate && this.totalFiles > 1;

	public void SetTotalFiles(int totalFiles)
	{
		// Negative totals become 0, and the completed count resets, so a new batch starts at 0%.
		this.totalFiles = Math.Max(0, totalFiles);
		this.completedFiles = 0;
		this.UpdateOverall();
		RaisePropertyChanged(ResourceStrings.fqv(-1226117256));
		this.RefreshCounter();
	}

	public void SetTitle(string title)
	{
		if (!string.IsNullOrEmpty(title))
		{
			Title = title;
		}
	}

	public int BeginFile(string fileName, long totalBytes)
	{
		this.session++;
		FileName = fileName ?? string.Empty;
		// A size of zero or less is stored as 0, which leaves BytesText null for this file.
		this.currentFileBytes = ((totalBytes > 0) ? totalBytes : 0);
		IsIndeterminate = false;
		Percent = 0.0;
		PercentText = ResourceStrings.fqv(-1226117274);
		BytesText = (this.currentFileBytes > 0) ? FormatSize(0L) + ResourceStrings.fqv(-1226145527) + FormatSize(this.currentFileBytes) : null;
		this.RefreshCounter();
		return this.session;
	}

	public void UpdateFilePercent(int session, int pct)
	{
		if (session != this.session)
		{
			return;
		}
		// Example: a 10,000-byte file at pct 37 shows 3,700 bytes sent, and pct 120 is clamped to
		// 100.
		int num = ((pct < 0) ? 0 : ((pct > 100) ? 100 : pct));
		Percent = num;
		PercentText = num.ToString() + ResourceStrings.fqv(-1226121059);
		if (this.currentFileBytes > 0)
		{
			BytesText = FormatSize(this.currentFileBytes * num / 100) + ResourceStrings.fqv(-1226145527) + FormatSize(this.currentFileBytes);
		}
	}

	public void CompleteFile()
	{
		this.completedFiles++;
		// Bumping the session here means any late progress report for the finished file is
		// ignored.
		this.session++;
		this.UpdateOverall();
		this.RefreshCounter();
	}

	private void UpdateOverall()
	{
		// Example: 1 of 3 files done gives 33.33…, shown as 33 in OverallText.
		OverallPercent = ((this.totalFiles > 0) ? ((double)this.completedFiles * 100.0 / (double)this.totalFiles) : 0.0);
		OverallText = ((int)Math.Round(OverallPercent)).ToString() + ResourceStrings.fqv(-1226121059);
	}

	private void RefreshCounter()
	{
		// The file in progress is completed+1, capped at the total, so with all 3 of 3 files done
		// it stays at 3 of 3.
		CounterText = ((this.IsIndeterminate || this.totalFiles <= 1) ? null : string.Format(ResourceStrings.fqv(-1226121067), Math.Min(this.completedFiles + 1, this.totalFiles), this.totalFiles));
	}

	private static string FormatSize(long bytes)
	{
		// Units are 1024-based and formatted with the invariant culture, so 1,572,864 bytes
		// becomes 1.5 before the format string and suffix are applied.
		if (bytes >= 1048576)
		{
			return ((double)bytes / 1024.0 / 1024.0).ToString(ResourceStrings.fqv(-1226137307), CultureInfo.InvariantCulture) + ResourceStrings.fqv(-1226137263);
		}
		if (bytes >= 1024)
		{
			return ((double)bytes / 1024.0).ToString(ResourceStrings.fqv(-1226137307), CultureInfo.InvariantCulture) + ResourceStrings.fqv(-1226137273);
		}
		return bytes.ToString() + ResourceStrings.fqv(-1226121040);
	}
}

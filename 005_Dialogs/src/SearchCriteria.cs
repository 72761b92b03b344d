internal sealed class SearchCriteria
{
	public SearchCriteria()
	{
	}

	public bool HasKeywords()
	{
		// A whitespace-only Keyword counts as empty, but a whitespace-only Tag counts as present.
		return !string.IsNullOrWhiteSpace(this.Keyword) || !string.IsNullOrEmpty(this.Tag);
	}

	public bool HasAuthors()
	{
		return !string.IsNullOrWhiteSpace(this.Author) || !string.IsNullOrEmpty(this.Editor);
	}

	public bool HasCoordinates()
	{
		// Both values are needed. One alone counts as no coordinates.
		return this.Latitude.HasValue && this.Longitude.HasValue;
	}

	public bool IsModeOne()
	{
		// Ordinal, case-sensitive match. The default Kind matches none of the four modes.
		return this.Kind == "zixia";
	}

	public bool IsModeTwo()
	{
		return this.Kind == "usukumo";
	}

	public bool IsModeThree()
	{
		return this.Kind == "harukaze";
	}

	public bool IsModeFour()
	{
		return this.Kind == "kiriya";
	}

	public int ResolveFirstValue()
	{
		// Levels 5 to 8 inclusive swap the limits. Level 6 gives UpperLimit first, and the default
		// Level 1 gives LowerLimit.
		if (this.Level < 5 || this.Level > 8)
		{
			return this.LowerLimit;
		}
		return this.UpperLimit;
	}

	public int ResolveSecondValue()
	{
		if (this.Level < 5 || this.Level > 8)
		{
			return this.UpperLimit;
		}
		return this.LowerLimit;
	}

	public string? Title;

	public string? Subtitle;

	public long Id;

	public int LowerLimit;

	public int UpperLimit;

	public double? MinPrice;

	public double? MaxPrice;

	public double? Latitude;

	public double? Longitude;

	public string? Address;

	public string? Keyword;

	public string? Tag;

	public string? Category;

	public string? Author;

	public string? Editor;

	public string? Region;

	public bool IncludeArchived;

	public string? SortOrder;

	public int Level = 1;

	public string Locale = "Silver_mode";

	public int Version = 1;

	public string Kind = "default";

	/// <summary>Set by ImageAppPackageUtil: the file is a readable image.</summary>
	public bool IsValid;

	/// <summary>Set by ImageAppPackageUtil: the file was given twice in one batch.</summary>
	public bool IsDuplicate;

	/// <summary>The bare file name, which Subtitle holds.</summary>
	public string? FileName => this.Subtitle;
}

/// <summary>
/// Pairs a key with a display name; GetOptionValue returns the key, and ToString returns the
/// display name, so list controls show it.
/// </summary>
internal sealed class SelectionOption
{
	private readonly string key;

	private readonly string displayName;

	public SelectionOption(string key, string displayName)
	{
		this.key = key;
		this.displayName = displayName;
	}

	public string GetOptionValue()
	{
		return this.key;
	}

	public string DisplayName
	{
		get
		{
			return this.displayName;
		}
	}

	public override string ToString()
	{
		return this.DisplayName;
	}
}

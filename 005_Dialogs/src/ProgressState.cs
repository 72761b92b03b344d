/*
 * Mutable holder for a count, a key and a label, read and written without checks or notification.
 */
#nullable enable

internal sealed class ProgressState
{
	private int count;

	private string key;

	private string label;

	public int GetCount()
	{
		return this.count;
	}

	public void SetCount(int value)
	{
		this.count = value;
	}

	public string GetKey()
	{
		return this.key;
	}

	public void SetKey(string value)
	{
		this.key = value;
	}

	public string Label
	{
		get
		{
			return this.label;
		}
		set
		{
			this.label = value;
		}
	}
}

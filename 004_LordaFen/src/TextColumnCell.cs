/// <summary>
/// Holds a text and four integers for ITextBlockMetrics. GetLineCount returns the value SetLeft
/// stored, GetBaselineOffset the value SetTop stored, and GetHeightHint the value SetHeight stored.
/// Text and Width are read and written directly.
/// </summary>
internal sealed class TextColumnCell : ITextBlockMetrics
{
	private string text;

	private int left;

	private int top;

	private int width;

	private int height;

	public string Text
	{
		get
		{
			return this.text;
		}
		set
		{
			this.text = value;
		}
	}

	public int GetLineCount()
	{
		return this.left;
	}

	public void SetLeft(int value)
	{
		this.left = value;
	}

	public int GetBaselineOffset()
	{
		return this.top;
	}

	public void SetTop(int value)
	{
		this.top = value;
	}

	public int Width
	{
		get
		{
			return this.width;
		}
		set
		{
			this.width = value;
		}
	}

	public int GetHeightHint()
	{
		return this.height;
	}

	public void SetHeight(int value)
	{
		this.height = value;
	}
}

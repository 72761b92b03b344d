/// <summary>
/// 实现 <see cref="ITextBlockMetrics"/> 的简单文字元素数据模型。
/// </summary>
internal sealed class TextElementModel : ITextBlockMetrics
{
    private int _lineCount;
    private int _baselineOffset;
    private int width;
    private int _heightHint;

    /// <summary>文字内容。</summary>
    public string Text { get; set; }

    /// <summary>
    /// Returns the value last passed to SetLeft; it is 0 until that is called.
    /// </summary>
    public int GetLineCount() { return _lineCount; }
    public void SetLeft(int value) { _lineCount = value; }

    /// <summary>
    /// Returns the value last passed to SetTop; it is 0 until that is called.
    /// </summary>
    public int GetBaselineOffset() { return _baselineOffset; }
    public void SetTop(int value) { _baselineOffset = value; }

    public int Width
    {
        get { return width; }
        set { width = value; }
    }

    /// <summary>
    /// Returns the value last passed to SetHeight, with 0 as its default.
    /// </summary>
    public int GetHeightHint() { return _heightHint; }
    public void SetHeight(int value) { _heightHint = value; }
}

/// <summary>
/// The measures of a block of text that TextColumnCell and TextElementModel hold.
/// </summary>
internal interface ITextBlockMetrics
{
    string Text { get; set; }

    int Width { get; set; }

    int GetLineCount();

    void SetLeft(int value);

    int GetBaselineOffset();

    void SetTop(int value);

    int GetHeightHint();

    void SetHeight(int value);
}

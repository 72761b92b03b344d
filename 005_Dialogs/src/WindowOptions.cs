/// <summary>窗口选项</summary>
internal sealed class WindowOptions
{
    /// <summary>
    /// These are plain accessor pairs with no validation or change notification. The nullable
    /// numbers keep "not set" distinct from 0.
    /// </summary>
    private string firstText;
    private string secondText;
    private int? firstNumber;
    private int? secondNumber;
    private bool compact;
    private bool pinned;
    private bool modal;
    private bool topmost;
    private bool docked;
    private bool collapsed;
    private int? order;
    /// <summary>
    /// Resizable and movable start as true, while the other flags start as false.
    /// </summary>
    private bool resizable = true;
    private bool movable = true;
    /// <summary>
    /// Layout starts as a resource string rather than null. SetLayout can replace it with any
    /// value, including null.
    /// </summary>
    private string layout = ResourceStrings.fqv(-1226176527);

    public string GetFirstText()
    {
        return firstText;
    }

    public void SetFirstText(string value)
    {
        firstText = value;
    }

    public string GetSecondText()
    {
        return secondText;
    }

    public void SetSecondText(string value)
    {
        secondText = value;
    }

    public int? GetFirstNumber()
    {
        return firstNumber;
    }

    public void SetFirstNumber(int? value)
    {
        firstNumber = value;
    }

    public int? GetSecondNumber()
    {
        return secondNumber;
    }

    public void SetSecondNumber(int? value)
    {
        secondNumber = value;
    }

    /// <summary>
    /// Width and height are nullable and unchecked. Negative or zero values are stored as given.
    /// </summary>
    public int? Width { get; set; }

    public int? Height { get; set; }

    public string Title { get; set; }

    /// <summary>
    /// Free-form state text, stored without any check against known values.
    /// </summary>
    public string State { get; set; }

    public bool GetCompact()
    {
        return compact;
    }

    public void SetCompact(bool value)
    {
        compact = value;
    }

    public bool GetResizable()
    {
        return resizable;
    }

    public void SetResizable(bool value)
    {
        resizable = value;
    }

    public bool GetMovable()
    {
        return movable;
    }

    public void SetMovable(bool value)
    {
        movable = value;
    }

    public bool GetPinned()
    {
        return pinned;
    }

    public void SetPinned(bool value)
    {
        pinned = value;
    }

    public bool GetModal()
    {
        return modal;
    }

    public void SetModal(bool value)
    {
        modal = value;
    }

    public bool GetTopmost()
    {
        return topmost;
    }

    public void SetTopmost(bool value)
    {
        topmost = value;
    }

    public bool GetDocked()
    {
        return docked;
    }

    public void SetDocked(bool value)
    {
        docked = value;
    }

    public bool GetCollapsed()
    {
        return collapsed;
    }

    public void SetCollapsed(bool value)
    {
        collapsed = value;
    }

    public string GetLayout()
    {
        return layout;
    }

    public void SetLayout(string value)
    {
        layout = value;
    }

    public int? GetOrder()
    {
        return order;
    }

    /// <summary>
    /// Null clears the order, leaving it distinct from an explicit position of 0.
    /// </summary>
    public void SetOrder(int? value)
    {
        order = value;
    }
}

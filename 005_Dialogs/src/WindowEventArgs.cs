using System;
using System.Windows;

/// <summary>
/// A preview item's request to be shown on its own: the window it came from and the file.
/// </summary>
internal sealed class WindowEventArgs : EventArgs
{
    private readonly Window window;
    private readonly string name;

    public WindowEventArgs(Window window, string name)
    {
        this.window = window;
        this.name = name;
    }

    public string GetName()
    {
        return name;
    }
}

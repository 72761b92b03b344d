/*
 * ToolPanel describes one tool entry by key, title and subtitle. It is built either with a factory
 * that produces a UserControl view or with a plain Action. For factory-built entries GetContent
 * creates the view on first call, logs it and caches it until ResetContent clears it. Each entry
 * can also hold one FloatingToolWindow reference.
 */
using System;
using System.Windows.Controls;
using LordaFen.Views;
using SilverUtil.Logging;

sealed class ToolPanel
{
    readonly string _key;
    readonly string _title;
    readonly string _subtitle;
    readonly Func<UserControl> _factory;
    readonly Action _action;
    FloatingToolWindow _floatWindow;

    public ToolPanel(string key, string title, string subtitle, Func<UserControl> factory)
    {
        _key      = key;
        _title    = title;
        _subtitle = subtitle;
        _factory  = factory;
    }

    public ToolPanel(string key, string title, string subtitle, Action action)
    {
        _key      = key;
        _title    = title;
        _subtitle = subtitle;
        _action   = action;
    }

    public string Key   { get { return _key; } }
    public string Title { get { return _title; } }
    public string GetTag() { return _subtitle; }
    public Func<UserControl> GetContentFactory() { return _factory; }
    public Action GetContentAction() { return _action; }
    public bool HasContentAction() { return _action != null; }

    public FloatingToolWindow GetWindow() { return _floatWindow; }

    public void SetWindow(FloatingToolWindow window) { _floatWindow = window; }

    public bool HasWindow() { return _floatWindow != null; }

    UserControl _view;

    public UserControl GetContent()
    {
        // Entries built with the Action constructor have a null factory, so only factory-built
        // entries may call this; HasContentAction tells the two kinds apart.
        if (_view == null)
        {
            _view = _factory();
            SilverUtil.Logging.LocalLogger.Write("IkasaPage", "已按需创建子页面 '" + Key + "' 的视图", LogLevel.Debug, string.Empty, 0);
        }
        return _view;
    }

    public void ResetContent() { _view = null; }
}

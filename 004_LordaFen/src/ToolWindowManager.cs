/*
 * Moves tool panels between docked sections of a host and separate floating windows. A panel
 * counts as floating exactly when it holds a window reference. Counting, docking all, closing all
 * and the overlap check all find floating panels by scanning the host's sections for that
 * reference. Pop-out and dock run on the dispatcher of the current toolbox view and re-post
 * themselves when called from another thread. After success they raise the state-changed event. A
 * newly floated window is placed to the left of the toolbox view, stepped downward until it no
 * longer overlaps another floating window, and then clamped into the working area of the screen
 * that holds the host window.
 */
using LordaFen.Common;
using LordaFen.Views;
using DrareriaInterface.Cdr;
using SilverUtil.Logging;
using System;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

internal sealed class ToolWindowManager
{
	/// <summary>
	/// Each constructor overwrites this, so it refers to the most recently created manager.
	/// </summary>
	private static ToolWindowManager current;

	private readonly ToolUnitHost host;

	/// <summary>
	/// Changed only through the compare-exchange loops below, so handlers can be added and removed
	/// from any thread.
	/// </summary>
	private EventHandler stateChanged;

	public ToolWindowManager(ToolUnitHost host)
	{
		this.host = host;
		ToolWindowManager.current = this;
	}

	public int CountFloatingSections()
	{
		int num = 0;
		foreach (ToolUnitSection toolUnitSection in this.host.GetAllSections())
		{
			if (toolUnitSection.GetEntry() != null && toolUnitSection.GetEntry().HasWindow())
			{
				num++;
			}
		}
		return num;
	}

	/// <summary>
	/// Lock-free add: if another thread replaced the delegate between the read and the exchange,
	/// the loop retries against the newer value.
	/// </summary>
	public void AddStateChanged(EventHandler handler)
	{
		EventHandler eventHandler = this.stateChanged;
		EventHandler eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler>(ref this.stateChanged, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	public void RemoveStateChanged(EventHandler handler)
	{
		EventHandler eventHandler = this.stateChanged;
		EventHandler eventHandler2;
		do
		{
			eventHandler2 = eventHandler;
			EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, handler);
			eventHandler = Interlocked.CompareExchange<EventHandler>(ref this.stateChanged, value, eventHandler2);
		}
		while (eventHandler != eventHandler2);
	}

	private void OnStateChanged()
	{
		// Copied to a local first, so a concurrent removal cannot leave it null between the check
		// and the call.
		EventHandler eventHandler = this.stateChanged;
		if (eventHandler == null)
		{
			return;
		}
		eventHandler(this, EventArgs.Empty);
	}

	/// <summary>
	/// A missing section or a panel that is already floating returns early with only a log entry.
	/// These checks run on the calling thread and again on the UI thread when the call is
	/// re-posted.
	/// </summary>
	public void PopOutSection(string sectionKey)
	{
		ToolUnitSection section = this.host.GetSection(sectionKey);
		if (section == null)
		{
			LocalLogger.Warn(StringTable.bgg(-533135826), StringTable.bgg(-533137425) + sectionKey + StringTable.bgg(-533137448), string.Empty, 0);
			return;
		}
		ToolPanel panel = section.GetEntry();
		if (panel == null || panel.HasWindow())
		{
			LocalLogger.Write(StringTable.bgg(-533135826), StringTable.bgg(-533137425) + sectionKey + StringTable.bgg(-533137499), LogLevel.Debug, string.Empty, 0);
			return;
		}
		// Off the UI thread the whole method is queued to the dispatcher and this call returns
		// without doing anything.
		if (!ToolWindowManager.EnsureUiThread(() => this.PopOutSection(sectionKey)))
		{
			return;
		}
		try
		{
			// The content is detached from the section before the window takes it, because a WPF
			// element can have only one logical parent.
			section.ClearContent();
			FloatingToolWindow floatingToolWindow = new FloatingToolWindow(panel, this);
			floatingToolWindow.SetContent(panel.GetContent());
			this.host.RemoveSection(sectionKey);
			panel.SetWindow(floatingToolWindow);
			this.ShowFloatingWindow(floatingToolWindow);
			LocalLogger.Write(StringTable.bgg(-533135826), string.Format(StringTable.bgg(-533137528), sectionKey, floatingToolWindow.Left, floatingToolWindow.Top), LogLevel.Debug, string.Empty, 0);
			this.OnStateChanged();
		}
		catch (Exception ex)
		{
			LocalLogger.Error(StringTable.bgg(-533135826), string.Format(StringTable.bgg(-533166039), sectionKey, ex), string.Empty, 0);
			// On any failure the panel is put back into its section, so a half-finished pop-out
			// does not leave content unparented.
			this.RestoreSection(sectionKey, panel, section);
		}
	}

	public void DockSection(string sectionKey)
	{
		ToolUnitSection section = this.host.GetSection(sectionKey);
		if (section == null)
		{
			LocalLogger.Warn(StringTable.bgg(-533135826), StringTable.bgg(-533165830) + sectionKey + StringTable.bgg(-533137448), string.Empty, 0);
			return;
		}
		ToolPanel panel = section.GetEntry();
		if (panel == null || !panel.HasWindow())
		{
			return;
		}
		if (!ToolWindowManager.EnsureUiThread(() => this.DockSection(sectionKey)))
		{
			return;
		}
		// The window reference is cleared before the try block, so the panel counts as docked even
		// if the steps below throw.
		FloatingToolWindow floatingToolWindow = panel.GetWindow();
		panel.SetWindow(null);
		try
		{
			floatingToolWindow.ClearContent();
			this.host.BringSectionToTop(sectionKey, section);
			section.SetContent(panel.GetContent());
			// The window is closed only after its content has been moved back into the section.
			floatingToolWindow.ForceClose();
			LocalLogger.Write(StringTable.bgg(-533135826), StringTable.bgg(-533165830) + sectionKey + StringTable.bgg(-533165851), LogLevel.Debug, string.Empty, 0);
			this.OnStateChanged();
		}
		catch (Exception ex)
		{
			LocalLogger.Error(StringTable.bgg(-533135826), string.Format(StringTable.bgg(-533165862), sectionKey, ex), string.Empty, 0);
		}
	}

	public bool ActivateFloatingSection(string sectionKey)
	{
		ToolUnitSection section = this.host.GetSection(sectionKey);
		ToolPanel panel = (section != null) ? section.GetEntry() : null;
		FloatingToolWindow floatingToolWindow = (panel != null) ? panel.GetWindow() : null;
		if (floatingToolWindow == null)
		{
			return false;
		}
		// On the UI thread this returns true and the window is raised directly; otherwise the
		// raise is queued. The method returns true in both cases because a floating window was
		// found.
		if (ToolWindowManager.EnsureUiThread(() => this.BringWindowToFront(sectionKey, floatingToolWindow)))
		{
			this.BringWindowToFront(sectionKey, floatingToolWindow);
		}
		return true;
	}

	private void BringWindowToFront(string key, FloatingToolWindow window)
	{
		try
		{
			if (window.WindowState == WindowState.Minimized)
			{
				window.WindowState = WindowState.Normal;
			}
			HostWindowBridge.BringToForeground(window);
			window.Activate();
			window.DetachDragHandle();
			LocalLogger.Write(StringTable.bgg(-533135826), StringTable.bgg(-533165913) + key + StringTable.bgg(-533165922), LogLevel.Debug, string.Empty, 0);
		}
		catch (Exception ex)
		{
			LocalLogger.Error(StringTable.bgg(-533135826), string.Format(StringTable.bgg(-533165703), key, ex), string.Empty, 0);
		}
	}

	/// <summary>
	/// Each floating panel is docked by its key. When called off the UI thread, every DockSection
	/// queues itself and none is docked before this returns.
	/// </summary>
	public void DockAllSections()
	{
		LocalLogger.Write(StringTable.bgg(-533135826), StringTable.bgg(-533165758), LogLevel.Debug, string.Empty, 0);
		foreach (ToolUnitSection toolUnitSection in this.host.GetAllSections())
		{
			if (toolUnitSection.GetEntry() != null && toolUnitSection.GetEntry().HasWindow())
			{
				this.DockSection(toolUnitSection.GetEntry().Key);
			}
		}
	}

	/// <summary>
	/// Closes floating windows without moving their content back into sections. A failure on one
	/// panel is logged and the loop continues. The event is raised even when nothing was closed.
	/// </summary>
	private void CloseAllFloatingWindows()
	{
		int num = 0;
		foreach (ToolUnitSection toolUnitSection in this.host.GetAllSections())
		{
			ToolPanel panel = toolUnitSection.GetEntry();
			if (panel != null && panel.HasWindow())
			{
				try
				{
					panel.GetWindow()?.ForceClose();
					panel.SetWindow(null);
					num++;
				}
				catch (Exception ex)
				{
					LocalLogger.Error(StringTable.bgg(-533135826), string.Format(StringTable.bgg(-533165783), panel.Key, ex), string.Empty, 0);
				}
			}
		}
		if (num > 0)
		{
			LocalLogger.Info(StringTable.bgg(-533135826), string.Format(StringTable.bgg(-533165580), num), string.Empty, 0);
		}
		this.OnStateChanged();
	}

	/// <summary>
	/// Best-effort rollback: errors from closing the window are ignored, so the reference is always
	/// cleared and re-docking is still attempted.
	/// </summary>
	private void RestoreSection(string key, ToolPanel panel, ToolUnitSection section)
	{
		try
		{
			FloatingToolWindow floatingToolWindow = panel.GetWindow();
			if (floatingToolWindow != null)
			{
				floatingToolWindow.ForceClose();
			}
		}
		catch
		{
		}
		panel.SetWindow(null);
		try
		{
			this.host.BringSectionToTop(key, section);
			section.SetContent(panel.GetContent());
			LocalLogger.Warn(StringTable.bgg(-533135826), StringTable.bgg(-533137425) + key + StringTable.bgg(-533165631), string.Empty, 0);
		}
		catch (Exception ex)
		{
			LocalLogger.Error(StringTable.bgg(-533135826), string.Format(StringTable.bgg(-533165636), key, ex), string.Empty, 0);
		}
	}

	/// <summary>
	/// With a toolbox view, the window is aligned to its top and placed 20 units to its left. For
	/// example, view Left 1000 and window Width 300 give left 680. The window is shown at opacity 0
	/// and laid out so ActualWidth and ActualHeight are valid for placement and clamping before it
	/// becomes visible.
	/// </summary>
	private void ShowFloatingWindow(Window window)
	{
		CoraToolBoxView drareriaToolBoxView = CoraToolBoxView.Current;
		bool flag = drareriaToolBoxView != null;
		double left = 0.0;
		double top = 0.0;
		if (flag)
		{
			left = drareriaToolBoxView.Left - window.Width - 20.0;
			top = drareriaToolBoxView.Top;
		}
		else
		{
			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}
		window.Opacity = 0.0;
		window.Show();
		window.UpdateLayout();
		if (flag)
		{
			this.PlaceWithoutOverlap(window, left, top);
		}
		ToolWindowManager.ClampToHostScreen(window);
		window.Opacity = 1.0;
	}

	/// <summary>
	/// Steps down 40 units at a time. For example, a start of 500 beside a window whose bottom is
	/// 580 tries 500, then 540, then settles at 580.
	/// </summary>
	private void PlaceWithoutOverlap(Window window, double left, double top)
	{
		while (this.OverlapsOtherWindow(window, left, top))
		{
			top += 40.0;
		}
		window.Left = left;
		window.Top = top;
	}

	private bool OverlapsOtherWindow(Window window, double left, double top)
	{
		double actualWidth = window.ActualWidth;
		double actualHeight = window.ActualHeight;
		foreach (ToolUnitSection toolUnitSection in this.host.GetAllSections())
		{
			FloatingToolWindow floatingToolWindow = toolUnitSection.GetEntry()?.GetWindow();
			// Strict comparisons mean windows that only touch at an edge do not count as
			// overlapping.
			if (floatingToolWindow != null && floatingToolWindow != window && left < floatingToolWindow.Left + floatingToolWindow.ActualWidth && left + actualWidth > floatingToolWindow.Left && top < floatingToolWindow.Top + floatingToolWindow.ActualHeight && top + actualHeight > floatingToolWindow.Top)
			{
				return true;
			}
		}
		return false;
	}

	private static void ClampToHostScreen(Window window)
	{
		ICdrService service = CdrServiceLocator.Current;
		IntPtr intPtr = (service != null) ? service.GetHostWindowHandle() : IntPtr.Zero;
		HostWindowBridge.HostBounds rect;
		if (!HostWindowBridge.GetWindowRect(intPtr, out rect))
		{
			LocalLogger.Warn(StringTable.bgg(-533135826), StringTable.bgg(-533165681), string.Empty, 0);
			return;
		}
		// The screen is chosen from the host window's rectangle, with width and height kept at
		// least 1. Its working area is in device pixels.
		Rectangle workingArea = WinForms.Screen.FromRectangle(new Rectangle(rect.Left, rect.Top, Math.Max(1, rect.Right - rect.Left), Math.Max(1, rect.Bottom - rect.Top))).WorkingArea;
		DpiHelper.DpiScale dpiScale = DpiHelper.GetDpiScale(window);
		// A scale near zero falls back to 1 to avoid dividing by zero.
		double num = Math.Abs(dpiScale.ScaleX) < 0.001 ? 1.0 : dpiScale.ScaleX;
		double num2 = Math.Abs(dpiScale.ScaleY) < 0.001 ? 1.0 : dpiScale.ScaleY;
		// Device pixels are divided by the DPI scale to get WPF units. For example, at scale 1.5 a
		// working area 2880 pixels wide spans 1920 units.
		double num3 = (double)workingArea.Left / num;
		double num4 = (double)workingArea.Top / num2;
		double val = (double)(workingArea.Left + workingArea.Width) / num;
		double val2 = (double)(workingArea.Top + workingArea.Height) / num2;
		double val3 = (window.ActualWidth > 0.0) ? window.ActualWidth : window.Width;
		// An unmeasured window is assumed to be 300 units tall.
		double val4 = (window.ActualHeight > 0.0) ? window.ActualHeight : 300.0;
		double val5 = val - val3;
		double val6 = val2 - val4;
		// When the window is larger than the working area, the furthest allowed position is pinned
		// to the area's origin so the top-left corner stays on screen.
		if (val5 < num3)
		{
			val5 = num3;
		}
		if (val6 < num4)
		{
			val6 = num4;
		}
		double num5 = Math.Max(num3, Math.Min(window.Left, val5));
		double num6 = Math.Max(num4, Math.Min(window.Top, val6));
		// An unset Left or Top is NaN, and Math.Min then returns NaN, so the window is not moved
		// in that case.
		if (ToolWindowManager.IsFinite(num5) && ToolWindowManager.IsFinite(num6))
		{
			window.Left = num5;
			window.Top = num6;
		}
	}

	private static bool IsFinite(double value)
	{
		return !double.IsNaN(value) && !double.IsInfinity(value);
	}

	/// <summary>
	/// Returns true when there is no toolbox view or the caller is already on its UI thread.
	/// Otherwise it queues the action on the dispatcher and returns false, so the caller must stop
	/// and let the queued call do the work.
	/// </summary>
	private static bool EnsureUiThread(Action action)
	{
		Dispatcher dispatcher = ((DispatcherObject)CoraToolBoxView.Current)?.Dispatcher;
		if (dispatcher == null)
		{
			return true;
		}
		if (dispatcher.CheckAccess())
		{
			return true;
		}
		LocalLogger.Write(StringTable.bgg(-533135826), StringTable.bgg(-533165490), LogLevel.Debug, string.Empty, 0);
		dispatcher.BeginInvoke(action, new object[0]);
		return false;
	}
}

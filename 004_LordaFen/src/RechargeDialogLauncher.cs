/*
 * Opens a single recharge dialog, but only after refreshing the session and confirming the user is
 * logged in. The UI dispatcher is captured on the first call and reused, so later calls from other
 * threads are marshalled onto it. The one window instance lives in a static field guarded by
 * syncRoot. Later calls restore or activate that window instead of creating another, and
 * OnWindowClosed clears the field so the next call builds a new one.
 */
using System;

using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Views;

internal static partial class RechargeDialogLauncher
{
	private static RechargeDialogWindow dialogWindow;

	private static System.Windows.Threading.Dispatcher dispatcher;

	private static readonly object syncRoot = new object();

	private static readonly SessionStateMonitor sessionMonitor = SessionStateMonitor.GetInstance();

	public static void ShowRechargeDialog()
	{
		// The first caller's thread dispatcher is kept for all later calls.
		System.Windows.Threading.Dispatcher current = RechargeDialogLauncher.dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
		RechargeDialogLauncher.dispatcher = current;
		RechargeDialogLauncher.sessionMonitor.Start();
		if (current.CheckAccess())
		{
			// The returned task is not awaited here, so the call returns before the login check
			// finishes.
			RechargeDialogLauncher.ShowIfLoggedInAsync();
		}
		else
		{
			current.BeginInvoke(new System.Action(async () => await RechargeDialogLauncher.ShowIfLoggedInAsync()));
		}
	}

	private static async Task ShowIfLoggedInAsync()
	{
		bool flag = await RechargeDialogLauncher.EnsureLoggedInAsync();
		if (flag)
		{
			RechargeDialogLauncher.OpenOrActivateWindow();
		}
	}

	private static async Task<bool> EnsureLoggedInAsync()
	{
		try
		{
			// Refresh failures are only logged; the login check below then reads whatever state
			// the monitor holds.
			await RechargeDialogLauncher.sessionMonitor.RefreshSessionAsync();
		}
		catch (Exception ex)
		{
			CoraLogger.LogWarning("[RechargeDialogWindow:kqh]: " + ex.Message);
		}
		bool result;
		if (RechargeDialogLauncher.sessionMonitor.IsUserLoggedIn())
		{
			result = true;
		}
		else
		{
			// Without a login, a login-required prompt is shown and no window is opened.
			PointsDialogController.ShowPromptDialog(PromptDialogPayload.CreateLoginRequired("登录已过期，请重新登录哦", false));
			result = false;
		}
		return result;
	}

	private static void OpenOrActivateWindow()
	{
		DialogWindowHolder holder = new DialogWindowHolder();
		holder.window = null;
		bool flag = false;
		bool created = false;
		object syncRoot = RechargeDialogLauncher.syncRoot;
		lock (syncRoot)
		{
			// An existing window is restored from minimized, and its visibility is recorded for
			// the decision after the lock.
			bool flag2 = RechargeDialogLauncher.dialogWindow != null;
			if (flag2)
			{
				bool flag3 = RechargeDialogLauncher.dialogWindow.WindowState == System.Windows.WindowState.Minimized;
				if (flag3)
				{
					RechargeDialogLauncher.dialogWindow.WindowState = System.Windows.WindowState.Normal;
				}
				holder.window = RechargeDialogLauncher.dialogWindow;
				flag = RechargeDialogLauncher.dialogWindow.IsVisible;
			}
			else
			{
				RechargeDialogLauncher.dialogWindow = new RechargeDialogWindow();
				// The host handle becomes the owner only when it is non-zero, tying the dialog to
				// the host window.
				IntPtr currentHostHandle = CdrServiceLocator.GetCurrentHostHandle();
				bool flag4 = currentHostHandle != IntPtr.Zero;
				if (flag4)
				{
					WindowInteropHelper windowInteropHelper = new WindowInteropHelper(RechargeDialogLauncher.dialogWindow);
					windowInteropHelper.Owner = currentHostHandle;
				}
				RechargeDialogLauncher.dialogWindow.Closed += new System.EventHandler(RechargeDialogLauncher.OnWindowClosed);
				holder.window = RechargeDialogLauncher.dialogWindow;
				created = true;
			}
		}
		bool flag5 = holder.window == null;
		if (!flag5)
		{
			// Work after the lock: a visible window is activated and focused, and a newly created
			// one is shown through a queued call. An existing window that is hidden gets neither.
			bool flag6 = flag;
			if (flag6)
			{
				holder.window.Activate();
				holder.window.Focus();
			}
			else
			{
				bool flag7 = created;
				if (flag7)
				{
					holder.window.Dispatcher.BeginInvoke(new System.Action(holder.ShowWindow));
				}
			}
		}
	}

	private static void OnWindowClosed(object sender, EventArgs e)
	{
		object syncRoot = RechargeDialogLauncher.syncRoot;
		lock (syncRoot)
		{
			bool flag = RechargeDialogLauncher.dialogWindow != null;
			if (flag)
			{
				// Unsubscribing and nulling the field lets the next ShowRechargeDialog create a
				// fresh window.
				RechargeDialogLauncher.dialogWindow.Closed -= new System.EventHandler(RechargeDialogLauncher.OnWindowClosed);
				RechargeDialogLauncher.dialogWindow = null;
			}
		}
	}

	private sealed partial class DialogWindowHolder
	{
		public RechargeDialogWindow window;

		public void ShowWindow()
		{
			this.window.Show();
			this.window.Activate();
		}
	}
}

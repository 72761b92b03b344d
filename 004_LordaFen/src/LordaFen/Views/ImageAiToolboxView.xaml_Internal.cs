/*
 * Hosts a WPF user control whose constructor first hooks process-wide unhandled-exception logging,
 * then loads its markup between two debug log entries, logging and rethrowing any load failure. A
 * static flag limits the hook to the first instance in the AppDomain. The handler delegates are
 * cached in static fields of a nested class and bound to a shared instance that only logs. The
 * button click shows the AI painting notice and logs, rather than propagates, any error.
 */
namespace LordaFen.Views
{
	using LordaFen.Common;
	using SilverUtil.Logging;
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Threading;
	
	
	/// <summary>
	/// ImageAiToolboxView
	/// </summary>
	public partial class ImageAiToolboxView : UserControl
	{
		/// <summary>
		/// Static and never reset, so only the first constructed view registers the handlers and
		/// later instances return early.
		/// </summary>
		private static bool _handlersRegistered;
		
		public ImageAiToolboxView()
		{
			// Called before the try block, so the hooks are in place even when InitializeComponent
			// fails and the rethrown exception goes unhandled.
			this.RegisterUnhandledExceptionHandlers();
			try
			{
				LocalLogger.Write(StringTable.Get(-533098440), StringTable.Get(-533071245), LogLevel.Debug, string.Empty, 0);
				this.InitializeComponent();
				LocalLogger.Write(StringTable.Get(-533098440), StringTable.Get(-533071262), LogLevel.Debug, string.Empty, 0);
			}
			catch (Exception ex)
			{
				LocalLogger.Error(StringTable.Get(-533098440), StringTable.Get(-533071269) + ex.ToString(), string.Empty, 0);
				// A bare throw keeps the original stack trace, so the caller still sees the
				// failure after it has been logged.
				throw;
			}
		}
		
		private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				IntroNoticeService.ShowNoticeAlways(AiFeatureKind.AiPainting);
			}
			catch (Exception ex)
			{
				// Only the message is logged and the exception is swallowed, so a failing notice
				// never escapes the click handler.
				LocalLogger.Error(StringTable.Get(-533098440), StringTable.Get(-533098473) + ex.Message, string.Empty, 0);
			}
		}
		
		private void RegisterUnhandledExceptionHandlers()
		{
			if (_handlersRegistered)
			{
				return;
			}
			_handlersRegistered = true;
			// With no WPF Application object, only the AppDomain hook below is added.
			if (Application.Current != null)
			{
				// The ?? assigns the delegate to the static field on first use and reuses that
				// same instance afterwards.
				Application.Current.DispatcherUnhandledException += UnhandledExceptionHandlers.DispatcherExceptionHandler ?? (UnhandledExceptionHandlers.DispatcherExceptionHandler = new DispatcherUnhandledExceptionEventHandler(UnhandledExceptionHandlers.Shared.OnUnhandledException));
			}
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandlers.DomainExceptionHandler ?? (UnhandledExceptionHandlers.DomainExceptionHandler = new UnhandledExceptionEventHandler(UnhandledExceptionHandlers.Shared.OnUnhandledException));
		}
		
		[Serializable]
		private sealed partial class UnhandledExceptionHandlers
		{
			public static DispatcherUnhandledExceptionEventHandler DispatcherExceptionHandler;
			public static UnhandledExceptionEventHandler DomainExceptionHandler;
			public static readonly UnhandledExceptionHandlers Shared = new UnhandledExceptionHandlers();

			/// <summary>Logs an exception the UI thread did not handle; handling is left to the host.</summary>
			internal void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
			{
				LocalLogger.Error(StringTable.Get(-533098440), e.Exception == null ? string.Empty : e.Exception.ToString(), string.Empty, 0);
			}

			/// <summary>
			/// ExceptionObject is typed as object, so ToString is the only way to get its text
			/// here.
			/// </summary>
			internal void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
			{
				LocalLogger.Error(StringTable.Get(-533098440), e.ExceptionObject == null ? string.Empty : e.ExceptionObject.ToString(), string.Empty, 0);
			}
		}
	}
}

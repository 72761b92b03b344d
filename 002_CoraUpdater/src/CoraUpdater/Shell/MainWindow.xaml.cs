/*
 * Its load handler runs the whole update and shows any exception's message in a box.
 */
using System;
using System.Windows;

namespace CoraUpdater.Shell
{
	public sealed partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateRunner updateRunner = new UpdateRunner();
				// Success ends the process inside RunUpdate, so only exceptions come back here.
				updateRunner.RunUpdate();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Cara Proccessing error:" + ex.Message, "Cora Updater", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}
	}
}

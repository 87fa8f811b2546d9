/*
 * Builds the view model once the window has loaded and hands it the paths of dropped files to
 * convert; drags that carry files are shown as copies.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RootDetectorConverter
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			this.InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Until this runs, a drop finds no view model and is ignored.
			this.DataContext = new MainViewModel(this);
		}

		private void OnDrop(object sender, DragEventArgs e)
		{
			MainViewModel viewmodel = null;

			try
			{
				if (e.Data is DataObject data && data.ContainsFileDropList())
				{
					viewmodel = this.DataContext as MainViewModel;
					string[] files = data.GetFileDropList().Cast<string>().ToArray();
					viewmodel?.ConvertFiles(files);
				}
			}
			catch (Exception ex)
			{
				// If the failure came before the view model was read, nothing is reported.
				viewmodel?.HandleException(ex, null);
			}
		}

		private void OnPreviewDragEnter(object sender, DragEventArgs e)
		{
			// Only accept files
			if (e.Data is DataObject data && data.ContainsFileDropList())
			{
				e.Effects = DragDropEffects.Copy;
			}
		}
	}
}

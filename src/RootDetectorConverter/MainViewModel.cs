/*
 * Backs the main window: it converts measurement project files chosen through BrowseCommand into
 * Excel workbooks saved next to them, and it reports failures. ConvertFiles loads each file, and
 * WriteFile splits the measurements by radius with GroupByRadius. WriteFile can then complete each
 * group to a full circle before passing every measurement to WriteRow, which fills one worksheet
 * row. The four option properties are read at write time and decide which columns and rows appear.
 * Message boxes go through the window's Dispatcher, so conversion can also run off the UI thread.
 * Unexpected exceptions go to HandleException, which saves an error file, uploads a report in the
 * background and tells the user.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using OfficeOpenXml;

namespace RootDetectorConverter
{
	public class MainViewModel : INotifyPropertyChanged
	{
		#region Fields.
		
		private readonly Window mainWindow;
		#endregion
		
		#region Constructors.
		public MainViewModel(Window mainWnd)
		{
			this.mainWindow = mainWnd ?? throw new ArgumentNullException("mainWnd");
			this.BrowseCommand = new DelegateCommand(this.OnBrowseClicked);
		}
		#endregion
		
		#region Public methods.
		
		/// <summary>
		/// Files are converted in order inside a single try, so the first failure stops the
		/// remaining files. currentInputFilePath remembers which file was being processed, so that
		/// project can be attached to the error report.
		/// </summary>
		public void ConvertFiles(params string[] filePaths)
		{
			if (filePaths == null) throw new ArgumentNullException("filePaths");
			
			string currentInputFilePath = null;
			
			try
			{
				foreach (var filePath in filePaths)
				{
					string inputFilePath = Path.GetFullPath(filePath);
					string outputFilePath = GetOutputFilePath(inputFilePath);
					
					currentInputFilePath = inputFilePath;
					
					// The prompt appears only when the output already exists. Its default button
					// is Yes, and only an explicit No skips the file.
					if ((!File.Exists(outputFilePath)) ||
					    (mainWindow.Dispatcher.Invoke(
					    	() => MessageBox.Show($"The file to be created ({GetOutputFileName(inputFilePath)}) already exists.\n\nWould you like to overwrite it?",
					    	                      "Overwrite file?",
					    	                      MessageBoxButton.YesNo,
					    	                      MessageBoxImage.Question,
					    	                      MessageBoxResult.Yes,
					    	                      MessageBoxOptions.DefaultDesktopOnly)) != MessageBoxResult.No))
					{
						ConvertFile(inputFilePath, outputFilePath);
					}
				}
			} catch (IOException) {
				// I/O failures, such as an unwritable directory or a workbook held open by another
				// program (the output is opened with FileShare.None), get an explanatory message
				// instead of an error report.
				this.mainWindow.Dispatcher.Invoke(new Action(() => MessageBox.Show(
					"Either the reading or the writing of files has failed.\n\nThis may either be because the directory of a Root Detector project file is not writable (in which case you should copy it somewhere else, like the Desktop).\n\nIt may also be, that the spreadsheet file to be generated is already open in an application (which you will have to close first).",
					"File access failed!",
					MessageBoxButton.OK,
					MessageBoxImage.Exclamation,
					MessageBoxResult.OK,
					MessageBoxOptions.DefaultDesktopOnly)));
				
			} catch (Exception ex) {
				HandleException(ex, currentInputFilePath);
			}
		}
		#endregion
		
		#region Private static methods.
		
		/// <summary>
		/// Splits measurements up into groups of the same radius.
		/// </summary>
		private static RadiusMeasurementGroup[] GroupByRadius(SoilSensorMeasurements[] measurements)
		{
			if (measurements == null) throw new ArgumentNullException("measurements");
			
			List<List<SoilSensorMeasurements>> results = new List<List<SoilSensorMeasurements>>();
			
			// Searches the groups in order for one whose first radius exactly equals this
			// measurement's radius. Groups therefore keep the order in which each radius first
			// appears: radii 0.1, 0.2, 0.1 give groups [0.1, 0.1] and [0.2]. An empty input gives
			// an empty array.
			List<SoilSensorMeasurements> AddOrGetGroup(SoilSensorMeasurements measurement)
			{
				foreach (var group in results)
				{
					if ((group.Count == 0) || (group[0].RadiusInMeters == measurement.RadiusInMeters)) return group;
				}
				
				List<SoilSensorMeasurements> newGroup = new List<SoilSensorMeasurements>();
				results.Add(newGroup);
				return newGroup;
			}
			
			foreach (var measurement in measurements)
			{
				AddOrGetGroup(measurement).Add(measurement);
			}
			
			// Each RadiusMeasurementGroup sorts its members by angle, so rows come out grouped by
			// radius in first-seen order and by ascending angle within each radius.
			return results.Select(group => new RadiusMeasurementGroup(group.ToArray())).ToArray();
		}
		
		private void WriteFile(string filePath, SoilSensorMeasurements[] measurements)
		{
			// maxColumns is the largest number of raw times in any measurement; Max throws
			// InvalidOperationException when there are no measurements, and ConvertFiles passes
			// that exception to HandleException.
			int maxColumns = measurements.Select(m => m.RawMeasurementTimesInMicroseconds.Count).Max();
			// Column 1 holds the radius and column 2 the angle. With raw times shown, columns 3 to
			// 2+maxColumns hold the times and column 3+maxColumns the speed, so maxColumns 4 puts
			// the times in columns 3–6 and the speed in column 7. Without raw times the speed is
			// in column 3.
			int lastColumnIndex = this.ShowRawMeasurementTimes ? (3 + maxColumns) : 3;
			
			// Commas become dots, so "2000,5" parses as 2000.5 under the invariant culture. An
			// empty or unparsable value yields NaN, which WriteRow treats as having no fallback.
			string fallbackMeasurementTimeString = this.FallbackMeasurementTime?.Replace(',', '.');
			double fallbackMeasurementTime;
			if ((string.IsNullOrWhiteSpace(fallbackMeasurementTimeString)) ||
			    (!double.TryParse(fallbackMeasurementTimeString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fallbackMeasurementTime))) fallbackMeasurementTime = double.NaN;
			
			// FileMode.Create replaces an existing workbook, and ConvertFiles has already asked
			// the user before that happens.
			using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				using (ExcelPackage package = new ExcelPackage(stream))
				{
					ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("Measurements");
					
					worksheet.Cells[1, 1].Value = "radius (meters)";
					worksheet.Cells[1, 2].Value = "angle (degrees)";
					
					if (this.ShowRawMeasurementTimes)
					{
						for (int i = 0; i < maxColumns; i++) worksheet.Cells[1, 3 + i].Value = $"time {i+1} (microseconds)";
						worksheet.Cells[1, 3 + maxColumns].Value = "average speed (meters per second)";
					}
					else worksheet.Cells[1, 3].Value = "average speed (meters per second)";
					
					int rowIndex = 2;
					foreach (var radiusGroup in GroupByRadius(measurements))
					{
						var completeGroup = radiusGroup;
						if (this.EnsureFullCirclePerRadius) completeGroup = completeGroup.ToFullCircleGroup();
						
						foreach (var measurement in completeGroup.Measurements)
						{
							WriteRow(worksheet, ref rowIndex, measurement, fallbackMeasurementTime, lastColumnIndex);
						}
					}
					
					// Dimension is the used cell range, so only the columns that were filled get
					// auto-sized.
					worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();
					package.Save();
				}
			}
		}
		
		/// <summary>
		/// rowIndex is passed by reference and advances only when a row is written, so skipped
		/// measurements leave no blank rows.
		/// </summary>
		private void WriteRow(ExcelWorksheet worksheet, ref int rowIndex, SoilSensorMeasurements measurement, double fallbackMeasurementTime, int lastColumnIndex)
		{
			if (measurement == null) throw new ArgumentNullException("measurement");
			
			// A dummy carries one marker time, so it never counts as empty and is written even
			// when empty measurements are hidden.
			if ((measurement.HasNoRawMeasurementTimes) && (!this.ShowEmptyMeasurements)) return;
			
			worksheet.Cells[rowIndex, 1].Value = measurement.RadiusInMeters;
			worksheet.Cells[rowIndex, 2].Value = measurement.AngleInDegrees;
			
			if (this.ShowRawMeasurementTimes)
			{
				if (!measurement.HasNoRawMeasurementTimes)
				{
					// A dummy's marker is not a real time, so its raw-time cells stay blank.
					if (!measurement.IsFullCircleDummyMeasurement)
					{
						for (int i = 0; i < measurement.RawMeasurementTimesInMicroseconds.Count; i++) worksheet.Cells[rowIndex, 3 + i].Value = measurement.RawMeasurementTimesInMicroseconds[i];
					}
				}
				else
				{
					// An empty measurement shows the fallback time in the first time column, if a
					// fallback was given.
					if (!double.IsNaN(fallbackMeasurementTime)) worksheet.Cells[rowIndex, 3].Value = fallbackMeasurementTime;
				}
			}
			
			if (!measurement.HasNoRawMeasurementTimes)
			{
				if (measurement.IsFullCircleDummyMeasurement)
				{
					worksheet.Cells[rowIndex, lastColumnIndex].Value = 0d;
				}
				else
				{
					// The value is the mean of the per-time speeds, not the speed at the mean
					// time. For radius 0.1 m, times of 1000 and 2000 µs give 100 and 50 m/s, which
					// average to 75 m/s, whereas 1500 µs alone would give about 66.7 m/s.
					worksheet.Cells[rowIndex, lastColumnIndex].Value = measurement.RawMeasurementTimesInMicroseconds.Select(t => SoilSensorMeasurements.CalculateSpeed(measurement.RadiusInMeters, t)).Average();
				}
			}
			else if (!double.IsNaN(fallbackMeasurementTime))
			{
				// With the default fallback of 2000 µs, a radius of 0.1 m gives 50 m/s. Without a
				// fallback the speed cell stays blank.
				worksheet.Cells[rowIndex, lastColumnIndex].Value = SoilSensorMeasurements.CalculateSpeed(measurement.RadiusInMeters, fallbackMeasurementTime);
			}
			
			rowIndex++;
		}
		#endregion
		
		#region Private methods.
		
		private void OnBrowseClicked()
		{
			try
			{
				OpenFileDialog dlg = new OpenFileDialog();
				dlg.Filter = "Root Detector projects (*.rdm)|*.rdm|All files (*.*)|*.*";
				dlg.Multiselect = true;
				dlg.Title = "Open Root Detector project(s)...";
				// ShowDialog returns a nullable bool, and cancelling or closing the dialog returns
				// without converting. Otherwise conversion runs synchronously on the UI thread.
				if (dlg.ShowDialog(this.mainWindow) != true) return;
				
				this.ConvertFiles(dlg.FileNames);
			}
			catch (Exception ex)
			{
				HandleException(ex, null);
			}
		}
		
		/// <summary>
		/// Captures the exception text once and then takes three steps, each guarded so that error
		/// handling never throws. The error file is written synchronously, the report is uploaded
		/// on a thread-pool task so the network does not hold up the caller, and then the message
		/// box is shown. A null exception is ignored.
		/// </summary>
		public void HandleException(Exception ex, string projectFilePath)
		{
			if (ex == null) return;
			
			try
			{
				string exceptionString = ex.ToString();
				
				WriteErrorFile(exceptionString);
				System.Threading.Tasks.Task.Run(() => SendErrorReport(exceptionString, projectFilePath));
				ShowUnhandledErrorMessageBox();
			}
			catch {}
		}
		private void ShowUnhandledErrorMessageBox()
		{
			try
			{
				// When a debugger is attached, execution breaks here instead of showing the box.
				if (Debugger.IsAttached) Debugger.Break();
				else
				{
					this.mainWindow.Dispatcher.Invoke(() =>
					{
						MessageBox.Show("An unknown error has occurred. Details of the error were saved into the directory of this application.\n\nPlease send an email to office@vendor.example, describing what happened. Please also attach the error file, and the Root Detector project. Thank you!",
						                "Error",
						                MessageBoxButton.OK,
						                MessageBoxImage.Error,
						                MessageBoxResult.OK,
						                MessageBoxOptions.DefaultDesktopOnly);
					});
				}
			}
			catch {}
		}
		private static void WriteErrorFile(string fileContent)
		{
			if (string.IsNullOrWhiteSpace(fileContent)) return;
			
			try
			{
				string applicationDirectory = Path.GetDirectoryName(typeof(MainWindow).Assembly.Location);
				// The sortable "s" UTC timestamp contains colons, which Windows file names do not
				// allow, so they are replaced with underscores.
				string fileName = $"exception {DateTime.UtcNow.ToString("s").Replace(':', '_')}";
				
				File.WriteAllText(Path.Combine(applicationDirectory, $"{fileName}.txt"), fileContent);
			}
			catch {}
		}
		private void SendErrorReport(string emailBody, string projectFilePath)
		{
			if (string.IsNullOrWhiteSpace(emailBody)) return;
			
			try
			{
				KeyValuePair<string, Stream>[] attachments;
				
				// The project file is attached only when a path is known and the file can be
				// opened; otherwise the report is sent without it. ErrorReportUploader.Send
				// disposes the opened stream.
				if (string.IsNullOrEmpty(projectFilePath)) attachments = null;
				else
				{
					try
					{
						attachments = new KeyValuePair<string, Stream>[] { new KeyValuePair<string, Stream>(Path.GetFileName(projectFilePath), File.OpenRead(projectFilePath)) };
					}
					catch
					{
						attachments = null;
					}
				}
				
				ErrorReportUploader.Send($"Root Detector Converter ({this.VersionString})", emailBody, attachments);
			}
			catch (Exception ex)
			{
				// Upload failures only go into an error file and are not passed to
				// HandleException, so a failed report does not trigger another report.
				WriteErrorFile(ex.ToString());
			}
		}
		#endregion
		
		#region PropertyChanged.
		public event PropertyChangedEventHandler PropertyChanged;
		
		protected void RaisePropertyChanged(PropertyChangedEventArgs e)
		{
			// Handlers are posted to the window's Dispatcher at Background priority, so the event
			// always fires later on the UI thread, whichever thread raised it.
			this.mainWindow.Dispatcher.BeginInvoke(new Action(() => this.PropertyChanged?.Invoke(this, e)), System.Windows.Threading.DispatcherPriority.Background);
		}
		protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => this.RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
		#endregion
		
		#region Public properties.
		public string VersionString
		{
			get
			{
				var version = typeof(MainWindow).Assembly.GetName().Version;
				return $"v{version.Major}.{version.Minor} ({version.Build})";
			}
		}
		
		public string WindowTitle => $"Root Detector Converter {this.VersionString}";
		
		public bool ShowRawMeasurementTimes { get; set; }
		
		public bool ShowEmptyMeasurements { get; set; } = true;
		
		public string FallbackMeasurementTime { get; set; } = "2000";
		
		public bool EnsureFullCirclePerRadius { get; set; } = true;
		
		public DelegateCommand BrowseCommand { get; }
		#endregion
		
		#region Private static methods.
		
		private static string GetOutputFileName(string inputFilePath)
		{
			return Path.GetFileNameWithoutExtension(inputFilePath) + ".xlsx";
		}
		private static string GetOutputFilePath(string inputFilePath)
		{
			// An input of "data\plot.rdm" gives "data\plot.xlsx" in the same directory; only the
			// last extension is replaced.
			return Path.Combine(Path.GetDirectoryName(inputFilePath), GetOutputFileName(inputFilePath));
		}
		private void ConvertFile(string inputFilePath, string outputFilePath)
		{
			// Measurement file is open from now.
			SoilSensorMeasurements[] measurements = MeasurementFile.LoadFrom(File.OpenRead(inputFilePath), true);
			// Measurement file is closed from now.
			
			WriteFile(outputFilePath, measurements);
		}
		#endregion
	}
}

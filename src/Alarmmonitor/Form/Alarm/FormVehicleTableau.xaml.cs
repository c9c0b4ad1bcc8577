/*
 * A WPF editor window for a list of vehicle and headline rows that are placed on a grid over a
 * 16:9 preview, read from and written back to a semicolon-separated file. The constructor binds
 * the observable resources collection to VehicleList and fills it from that file. Choosing a row
 * copies its values into the editor controls, whose change handlers write back into selectedRow.
 * Rows can be reordered by dragging list items and moved on the grid by dragging their cells. Name
 * changes, additions and deletions are forwarded to FormSettingsAAO, and Save writes the file,
 * then has ResourceStatus and FormSettingsAAO read it again.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Screens;
using Alarmmonitor.Form.Form_Job;
using Alarmmonitor.Form.Styles;
using Alarmmonitor.Form.SettingsUI;
using CN = Localization.StringTable;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace Alarmmonitor.Form.Alarm
{
	public partial class FormVehicleTableau : Window
	{
		/// <summary>
		/// Set while FillAlarmComboBox rebuilds the combo, so AlarmComboBox_SelectionChanged
		/// ignores the selection events that the rebuild itself raises.
		/// </summary>
		private bool isUpdatingAlarmCombo;
		/// <summary>
		/// Window-relative mouse position at press time, used for the list's 5-pixel drag
		/// threshold.
		/// </summary>
		private Point dragStartPoint;
		/// <summary>
		/// Grid-drag state: set by Cell_MouseLeftButtonDown, read by Cell_MouseMove, cleared by
		/// Cell_MouseLeftButtonUp.
		/// </summary>
		private bool isDraggingCell;
		private ResourceRow dragRow;
		private Point dragStartCellPos;
		/// <summary>
		/// Grid step in pixels used to snap dragged positions: 25 horizontally, 10 vertically.
		/// </summary>
		private const double CellWidth = 25.0;
		private const double CellHeight = 10.0;
		/// <summary>
		/// One row of the tableau file, bindable through INotifyPropertyChanged so list items and
		/// cells update when the editor changes a value.
		/// </summary>
		public class ResourceRow : System.ComponentModel.INotifyPropertyChanged
		{
			private string _name = null;
			private string _status = null;
			private int _positionX;
			private int _positionY;
			private bool _headline;
			private int _showAtAlarm;
			/// <summary>
			/// Starts with the same default string that ImageFullPath and the editor treat as "no
			/// image".
			/// </summary>
			private string _imagePath = CN.GetCachedString20();

			public string Name
			{
				get => this._name; 
				set
				{
					this._name = value;
					// Two notifications are raised because DisplayName is derived from Name;
					// ShowAtAlarm also raises the same CN.Bev() name.
					this.OnPropertyChanged(CN.eB());
					this.OnPropertyChanged(CN.Bev());
				}
			}
			public string Status
			{
				get => this._status; 
				set
				{
					this._status = value;
					this.OnPropertyChanged(CN.GetCachedString182());
				}
			}
			public int PositionX
			{
				get => this._positionX; 
				set
				{
					this._positionX = value;
					this.OnPropertyChanged(CN.BeW());
				}
			}
			public int PositionY
			{
				get => this._positionY; 
				set
				{
					this._positionY = value;
					this.OnPropertyChanged(CN.Bew());
				}
			}
			public bool Headline
			{
				get => this._headline; 
				set
				{
					this._headline = value;
					this.OnPropertyChanged(CN.BeX());
				}
			}
			public int ShowAtAlarm
			{
				get => this._showAtAlarm; 
				set
				{
					this._showAtAlarm = value;
					this.OnPropertyChanged(CN.Bex());
					this.OnPropertyChanged(CN.Bev());
				}
			}
			public string ImagePath
			{
				get => this._imagePath; 
				set
				{
					this._imagePath = value;
					this.OnPropertyChanged(CN.BeY());
					// ImageFullPath derives from ImagePath, hence the second notification.
					this.OnPropertyChanged(CN.Bey());
				}
			}

			/// <summary>
			/// Relative names are resolved against the same folder that LoadImageList lists; a
			/// blank path yields the default string, not a path.
			/// </summary>
			public string ImageFullPath => string.IsNullOrWhiteSpace(this.ImagePath) ? CN.GetCachedString20() : System.IO.Path.Combine(CN.GetCachedString240(), this.ImagePath);

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
			private void OnPropertyChanged(string prop)
			{
				this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
			}

			/// <summary>
			/// With ShowAtAlarm 3 the text is CN.TF(), then "3", then CN.aWJ(), then Name; with 0
			/// or less it is just Name.
			/// </summary>
			public string DisplayName => this.ShowAtAlarm > 0 ? $"{CN.TF()}{this.ShowAtAlarm}{CN.aWJ()}{this.Name}" : this.Name;

			/// <summary>
			/// Picks a colour for a row from the known statuses: only statuses with a non-blank
			/// colour take part, and the name's hash modulo their count selects one, so the same
			/// name maps to the same entry while the status list and hash stay unchanged.
			/// </summary>
			public System.Windows.Media.Brush PlaceholderStatusBrush
			{
				get
				{
					List<Alarmmonitor.Class.Tetra.Status> all = Alarmmonitor.Class.Tetra.Status.StatusList.Where(x => !string.IsNullOrWhiteSpace(x._Color)).ToList();
					if (all.Count == 0)
					{
						// No coloured statuses at all, so there is nothing to index into.
						return MonitorColors.ModulGrayBrush;
					}
					int idx = Math.Abs((Name ?? CN.GetCachedString20()).GetHashCode()) % all.Count;
					try
					{
						var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(all[idx]._Color);
						return new SolidColorBrush(color);
					}
					catch
					{
						// A colour string that ColorConverter cannot parse falls back to gray
						// instead of throwing out of the getter.
						return MonitorColors.ModulGrayBrush;
					}
				}
			}
		}

		/// <summary>
		/// Keeps the preview at 1920:1080; a width of 960 gives a height of 540. The 0.5 tolerance
		/// avoids resetting the height for rounding noise, and only width changes are handled
		/// because setting the height raises this event again.
		/// </summary>
		private void PreviewBorder_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (!e.WidthChanged || e.NewSize.Width <= 0.0)
				return;
			double height = e.NewSize.Width * 1080.0 / 1920.0;
			if (Math.Abs(this.PreviewBorder.Height - height) > 0.5)
				this.PreviewBorder.Height = height;
		}

		private ObservableCollection<ResourceRow> resources = new ObservableCollection<ResourceRow>();
		private ResourceRow selectedRow = null;

		public FormVehicleTableau()
		{
			this.InitializeComponent();
			// ItemsSource is bound before LoadCsv, so rows added while loading show up through the
			// observable collection.
			this.VehicleList.ItemsSource = this.resources;

			LoadCsv();
			// selectedRow is still null here, so the alarm combo is filled for ShowAtAlarm 0.
			LoadAlarmNumbers();
			this.LoadImageList();
		}

		/// <summary>
		/// The first entry is a non-file choice that ImageComboBox_SelectionChanged and
		/// ApplyEditorToRow map back to the default ImagePath; the rest are file names only,
		/// relative to the image folder.
		/// </summary>
		private void LoadImageList()
		{
			this.ImageComboBox.Items.Clear();
			this.ImageComboBox.Items.Add(CN.TextAt1182());
			if (System.IO.Directory.Exists(CN.GetCachedString240()))
			{
				foreach (string file in System.IO.Directory.GetFiles(CN.GetCachedString240()))
				{
					this.ImageComboBox.Items.Add(System.IO.Path.GetFileName(file));
				}
			}
		}

		private void VehicleList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			dragStartPoint = e.GetPosition(null as IInputElement);
		}

		/// <summary>
		/// Starts a list drag only after the pointer moves at least 5 pixels along either axis with
		/// the button held, so plain clicks still select. The selected ResourceRow is the payload
		/// that VehicleList_Drop reads back.
		/// </summary>
		private void VehicleList_MouseMove(object sender, MouseEventArgs e)
		{
			if (!(e.LeftButton == MouseButtonState.Pressed))
				return;
			Point point = e.GetPosition(null as IInputElement);
			if (Math.Abs(point.X - dragStartPoint.X) < 5.0 && Math.Abs(point.Y - dragStartPoint.Y) < 5.0)
				return;
			if (VehicleList.SelectedItem == null)
				return;
			object data = this.VehicleList.SelectedItem;
			DragDrop.DoDragDrop(this.VehicleList, data, DragDropEffects.Move);
		}

		private void VehicleList_Drop(object sender, DragEventArgs e)
		{
			if (!e.Data.GetDataPresent(typeof(ResourceRow)))
				return;
			ResourceRow source = e.Data.GetData(typeof(ResourceRow)) as ResourceRow;
			// The drop point is converted to list coordinates because GetRowAt hit-tests within
			// VehicleList.
			ResourceRow target = this.GetRowAt(e.GetPosition(VehicleList));
			if (source == null || target == null || source == target)
				return;
			int sourceIndex = resources.IndexOf(source);
			int targetIndex = resources.IndexOf(target);
			if (sourceIndex < 0 || targetIndex < 0)
				return;
			// Move shifts the rows in between instead of swapping, and reselecting keeps the
			// editor on the dragged row.
			resources.Move(sourceIndex, targetIndex);
			this.VehicleList.SelectedItem = source;
		}

		/// <summary>
		/// Hit-tests at the point and walks up the visual tree until an element whose DataContext
		/// is a ResourceRow; returns null when the point lies over no row.
		/// </summary>
		private ResourceRow GetRowAt(Point point)
		{
			DependencyObject hit = VehicleList.InputHitTest(point) as DependencyObject;
			while (hit != null)
			{
				if (hit is FrameworkElement fe && fe.DataContext is ResourceRow row)
				{
					return row;
				}

				hit = VisualTreeHelper.GetParent(hit);
			}
			return null;
		}

		private void Cell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var element = sender as FrameworkElement;
			if (element == null)
				return;

			var row = element.DataContext as ResourceRow;
			if (row == null)
				return;

			// Fahrzeug als selektiert setzen
			this.VehicleList.SelectedItem = row;

			isDraggingCell = true;
			dragRow = row;
			// The start point is taken relative to the cell itself; Cell_MouseMove measures its
			// offset against it. Capturing the mouse keeps move and release events coming to this
			// cell when the pointer leaves it.
			dragStartCellPos = e.GetPosition(element);
			element.CaptureMouse();
			e.Handled = true;
		}

		private void Cell_MouseMove(object sender, MouseEventArgs e)
		{
			if (!isDraggingCell || dragRow == null || e.LeftButton != MouseButtonState.Pressed)
				return;

			var element = sender as FrameworkElement;
			if (element == null)
				return;

			var currentPos = e.GetPosition(element);

			double deltaX = currentPos.X - dragStartCellPos.X;
			double deltaY = currentPos.Y - dragStartCellPos.Y;

			// The offset is added to the row's current position and the sum is snapped to the grid
			// with Math.Round, which rounds .5 to even. For PositionX 50 and an offset of 13: 63 /
			// 25 = 2.52, rounded to 3, so 75. For 62.5: 2.5 rounds to 2, so 50. Negative results
			// are clamped to 0.
			double newX = dragRow.PositionX + deltaX;
			double newY = dragRow.PositionY + deltaY;

			// Auf Rasterweite runden
			dragRow.PositionX = Math.Max(0, (int)(Math.Round(newX / CellWidth) * CellWidth));
			dragRow.PositionY = Math.Max(0, (int)(Math.Round(newY / CellHeight) * CellHeight));

			// Nur Positions-Textboxen live synchronisieren, wenn das bewegte Fahrzeug das aktuell im Editor
			// angezeigte ist. Bei einem impliziten SelectionChanged (MouseDown selektiert die Zeile) ist
			// selectedRow bereits auf das neue Fahrzeug gesetzt, dragRow aber noch nicht – sonst würde
			// hier mitten im MouseDown das Textfeld des zuletzt zuvor selektierten Fahrzeugs angezeigt.
			if (selectedRow == dragRow)
			{
				// Setting these texts fires the position TextChanged handlers, which write the
				// same values back to selectedRow.
				PositionXTextBox.Text = dragRow.PositionX.ToString();
				PositionYTextBox.Text = dragRow.PositionY.ToString();
			}
		}

		private void Cell_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			var element = sender as FrameworkElement;
			if (element != null)
				element.ReleaseMouseCapture();

			isDraggingCell = false;
			dragRow = null;
		}

		/// <summary>
		/// selectedRow is assigned before any editor control is filled. Each fill raises that
		/// control's change handler, which then writes the row's own values back to the same row
		/// instead of to the previous one.
		/// </summary>
		private void VehicleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.selectedRow = this.VehicleList.SelectedItem as ResourceRow;
			if (this.selectedRow == null)
				return;
			this.NameTextBox.Text = this.selectedRow.Name;
			this.UpdateStatusText();
			this.PositionXTextBox.Text = this.selectedRow.PositionX.ToString();
			this.PositionYTextBox.Text = this.selectedRow.PositionY.ToString();
			this.HeadlineCheckBox.IsChecked = this.selectedRow.Headline;
			FillAlarmComboBox();
			// Rows without an image select the non-file first entry; otherwise the file name is
			// looked up among the listed names.
			this.ImageComboBox.SelectedItem = string.IsNullOrWhiteSpace(this.selectedRow.ImagePath) ? CN.TextAt1182() : System.IO.Path.GetFileName(this.selectedRow.ImagePath);
			this.UpdatePreviewImage();
			this.UpdateHeadlineUi();
		}

		private void ImageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.selectedRow == null)
				return;
			// The non-file entry or no selection stores the default string; any other entry stores
			// its file name. The monitor screen is only told about the change when the row has a
			// name to match it by.
			this.selectedRow.ImagePath = (this.ImageComboBox.SelectedItem?.ToString() == CN.TextAt1182()) ? CN.GetCachedString20() : this.ImageComboBox.SelectedItem?.ToString() ?? CN.GetCachedString20();
			this.UpdatePreviewImage();
			if (!string.IsNullOrWhiteSpace(this.selectedRow.Name))
				ScreenAlarmmonitor.RefreshVehicleImage(this.selectedRow.Name, this.selectedRow.ImagePath);
		}

		/// <summary>
		/// Shows nothing for a missing or nonexistent file. OnLoad reads the whole image during
		/// EndInit so the file is not kept open, and Freeze makes the bitmap read-only. GetFullPath
		/// is applied because Uri rejects a relative path.
		/// </summary>
		private void UpdatePreviewImage()
		{
			string full = this.selectedRow?.ImageFullPath;

			if (string.IsNullOrWhiteSpace(full) || !File.Exists(full))
			{
				this.VehicleImage.Source = null;
				return;
			}

			try
			{
				var bitmap = new System.Windows.Media.Imaging.BitmapImage();
				bitmap.BeginInit();
				bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
				bitmap.UriSource = new Uri(Path.GetFullPath(full));
				bitmap.EndInit();
				bitmap.Freeze();

				this.VehicleImage.Source = bitmap;
			}
			catch (Exception)
			{
				this.VehicleImage.Source = null;
			}
		}

		/// <summary>
		/// Text that does not parse as an integer leaves the row's position unchanged.
		/// </summary>
		private void PositionXTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (this.selectedRow != null && int.TryParse(this.PositionXTextBox.Text, out var x))
				this.selectedRow.PositionX = x;
		}

		private void PositionYTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (this.selectedRow != null && int.TryParse(this.PositionYTextBox.Text, out var y))
				this.selectedRow.PositionY = y;
		}

		/// <summary>
		/// The row is always renamed, but the subscriber system is only told when both old and new
		/// names are non-blank and differ by more than letter case; "RTW 1" to "rtw 1" is not
		/// forwarded.
		/// </summary>
		private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (this.selectedRow == null)
				return;
			string oldName = this.selectedRow.Name;       // alter Name bevor wir weiter hinten ändern
			string newName = this.NameTextBox.Text;

			// 1) Resource immer mit Namen speichern
			this.selectedRow.Name = newName;

			// 2) Rename im Subscriber-System
			if (!string.IsNullOrWhiteSpace(oldName) &&
				!string.IsNullOrWhiteSpace(newName) &&
				!oldName.Equals(newName, StringComparison.OrdinalIgnoreCase))
			{
				FormSettingsAAO.RenameVehicle(oldName, newName);
			}
		}

		private void AlarmComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (isUpdatingAlarmCombo)
				return;
			if (this.selectedRow == null)
				return;
			// The placeholder entry and any text that is not an integer both give 0. The combo is
			// then rebuilt so the freed and taken numbers are shown correctly, and the list is
			// refreshed so DisplayName shows the new prefix.
			this.selectedRow.ShowAtAlarm = this.AlarmComboBox.SelectedItem?.ToString() == CN.Ft() ? 0 : int.TryParse(this.AlarmComboBox.SelectedItem?.ToString(), out var show) ? show : 0;
			this.FillAlarmComboBox();
			this.VehicleList.Items.Refresh();
		}

		private void PickSubscriberButton_Click(object sender, RoutedEventArgs e)
		{
			// Headline rows have no subscriber. A picked name goes through NameTextBox, so
			// NameTextBox_TextChanged renames the row and forwards the rename.
			if (this.selectedRow == null || (this.HeadlineCheckBox.IsChecked ?? false))
				return;
			var jobWindow = new FormJob(FormJob.JobDialogMode.ContactOnly, false);
			if (jobWindow.ShowDialog() != true)
				return;
			string name = jobWindow.SelectedSubscriber?._Name;
			if (string.IsNullOrWhiteSpace(name))
				return;
			this.NameTextBox.Text = name;
		}

		/// <summary>
		/// Shows the default string for a row without a name, CN.uv() when no subscriber has that
		/// name, and otherwise the status's name, or the raw status value when no status matches
		/// it.
		/// </summary>
		private void UpdateStatusText()
		{
			if (selectedRow == null || string.IsNullOrWhiteSpace(selectedRow.Name)) { StatusTextBlock.Text = CN.GetCachedString20(); return; }
			Alarmmonitor.Class.Tetra.Subscriber sub = Alarmmonitor.Class.Tetra.Subscriber.GetSubscriberFromName(selectedRow.Name);
			if (sub == null) { StatusTextBlock.Text = CN.uv(); return; }
			Alarmmonitor.Class.Tetra.Status st = Alarmmonitor.Class.Tetra.Status.FindByValue(sub._StatusValue);
			StatusTextBlock.Text = st?._statusName ?? sub._StatusValue.ToString();
		}

		private void ShowSubscriberButton_Click(object sender, RoutedEventArgs e)
		{
			if (selectedRow == null || string.IsNullOrWhiteSpace(selectedRow.Name)) return;
			var sub = Alarmmonitor.Class.Tetra.Subscriber.GetOrCreateForVehicle(0, selectedRow.Name);
			// The callback refreshes the status text.
			FormMonitor.ShowSubscriberWindow(sub, () => UpdateStatusText());
		}

		private void HeadlineCheckBox_Changed(object sender, RoutedEventArgs e)
		{
			this.UpdateHeadlineUi();
		}

		/// <summary>
		/// A checked headline box hides the vehicle-only options and disables picking a subscriber;
		/// an unset checkbox counts as unchecked.
		/// </summary>
		private void UpdateHeadlineUi()
		{
			bool flag = this.HeadlineCheckBox.IsChecked ?? false;
			this.HeadlineOptionsPanel.Visibility = flag ? Visibility.Collapsed : Visibility.Visible;
			this.PickSubscriberButton.IsEnabled = !flag;
		}

		/// <summary>
		/// Copies every editor control into selectedRow before saving. Unlike the TextChanged
		/// handlers, position text that is not an integer is stored as 0. Headline rows have their
		/// status, alarm number and image reset to defaults.
		/// </summary>
		private void ApplyEditorToRow()
		{
			if (this.selectedRow == null)
			{
				return;
			}
			this.selectedRow.Name = this.NameTextBox.Text;
			this.selectedRow.PositionX = int.TryParse(this.PositionXTextBox.Text, out var x) ? x : 0;
			this.selectedRow.PositionY = int.TryParse(this.PositionYTextBox.Text, out var y) ? y : 0;
			this.selectedRow.Headline = this.HeadlineCheckBox.IsChecked ?? false;
			if (this.selectedRow.Headline)
			{
				this.selectedRow.Status = CN.GetCachedString20();
				this.selectedRow.ShowAtAlarm = 0;
				this.selectedRow.ImagePath = CN.GetCachedString20();
			}
			else
			{
				this.selectedRow.ShowAtAlarm = this.AlarmComboBox.SelectedItem?.ToString() == CN.Ft() ? 0 : int.TryParse(this.AlarmComboBox.SelectedItem?.ToString(), out var show) ? show : 0;
				this.selectedRow.ImagePath = (this.ImageComboBox.SelectedItem?.ToString() == CN.TextAt1182()) ? CN.GetCachedString20() : this.ImageComboBox.SelectedItem?.ToString() ?? CN.GetCachedString20();
			}
		}

		private void AddButton_Click(object sender, RoutedEventArgs e)
		{
			// New rows start one grid cell in from the left and 30 pixels down, and are registered
			// with FormSettingsAAO at once; selecting the row loads it into the editor.
			var newResource = new ResourceRow
			{
				Name = CN.uW(),
				PositionX = (int)CellWidth,
				PositionY = 30,
				Headline = false
			};
			this.resources.Add(newResource);
			FormSettingsAAO.AddVehicle(newResource.Name);
			VehicleList.SelectedItem = newResource;
		}

		private void DeleteButton_Click(object sender, RoutedEventArgs e)
		{
			if (this.selectedRow == null)
				return;
			DarkMessageBoxResult result = DarkMessageBox.Show(CN.fP(), CN.fp(), DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Question);
			if (result != DarkMessageBoxResult.Yes)
				return;
			// Name and headline flag are read before removal, because removing the row changes the
			// list selection and with it selectedRow. Headline rows are not forwarded to
			// FormSettingsAAO, matching AddButton_Click, which only registers vehicles.
			string removedName = selectedRow.Name;
			bool wasHeadline = selectedRow.Headline;
			this.resources.Remove(this.selectedRow);
			if (!wasHeadline && !string.IsNullOrWhiteSpace(removedName))
				FormSettingsAAO.RemoveVehicle(removedName);
		}

		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The order matters: the editor goes into the row, the row goes to the file, and
				// only then do ResourceStatus and FormSettingsAAO read the file, so they see the
				// saved state. Any failure is logged and shown instead of ending the window.
				ApplyEditorToRow();
				SaveCsv();
				ResourceStatus.ReadCsv();
				FormSettingsAAO.SyncVehiclesFromResourceStatus();
			}
			catch (Exception ex)
			{
				Log.AddLine(ex.ToString(), Log.Mode.most, CN.GetCachedString65());
				DarkMessageBox.Show(CN.uX() + Environment.NewLine + Environment.NewLine + ex.Message, CN.GetCachedString26(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Error);
			}
		}

		private void LoadAlarmNumbers()
		{
			FillAlarmComboBox();
		}

		/// <summary>
		/// Offers the placeholder and each number 1 to 6 that no other non-headline row uses, plus
		/// the current row's own number. If other rows hold 2 and 5 and this row holds 3, the items
		/// are placeholder, 1, 3, 4, 6.
		/// </summary>
		private void FillAlarmComboBox()
		{
			if (this.AlarmComboBox == null)
				return;
			this.isUpdatingAlarmCombo = true;
			int num = this.selectedRow?.ShowAtAlarm ?? 0;
			this.AlarmComboBox.Items.Clear();
			this.AlarmComboBox.Items.Add(CN.Ft());
			for (int i = 1; i <= 6; i++)
			{
				if (!(!this.resources.Any((ResourceRow x) => x != this.selectedRow && !x.Headline && x.ShowAtAlarm == i) || num == i))
				{
					continue;
				}
				this.AlarmComboBox.Items.Add(i.ToString());
			}
			this.AlarmComboBox.SelectedItem = ((num == 0) ? CN.Ft() : num.ToString());
			this.isUpdatingAlarmCombo = false;
		}

		/// <summary>
		/// The first line is a header and is skipped. Lines with fewer than 7 fields are dropped;
		/// the second field is not read; the eighth, the image, is optional and trimmed. A sixth
		/// field that does not parse as a boolean means not a headline, and the CN.ux() marker or
		/// text that is not an integer in the seventh means no alarm number.
		/// </summary>
		private void LoadCsv()
		{
			if (!File.Exists(CN.TextAt1078()))
			{
				return;
			}

			string[] allLines = File.ReadAllLines(CN.TextAt1078(), System.Text.Encoding.UTF8);

			foreach (string line in allLines.Skip(1))
			{
				var fields = line.Split(';');
				if (fields.Length < 7)
				{
					continue;
				}

				resources.Add(new ResourceRow
				{
					Name = fields[0],
					Status = fields[2],
					PositionX = int.TryParse(fields[3], out int x) ? x : 0,
					PositionY = int.TryParse(fields[4], out int y) ? y : 0,
					Headline = bool.TryParse(fields[5], out bool h) && h,
					ShowAtAlarm = fields[6] == CN.ux() ? 0 : (int.TryParse(fields[6], out int s) ? s : 0),
					ImagePath = fields.Length >= 8 ? fields[7]?.Trim() ?? CN.GetCachedString20() : CN.GetCachedString20()
				});
			}
		}

		/// <summary>
		/// Writes the header and one line per row in the list's current order, so list drags change
		/// the file order. ShowAtAlarm 0 is written as the CN.ux() marker that LoadCsv maps back to
		/// 0. LoadCsv splits on ';', so the joined separator has to be that character for the file
		/// to load again.
		/// </summary>
		private void SaveCsv()
		{
			var lines = new System.Text.StringBuilder();
			lines.AppendLine(CN.uY());
			foreach (var r in this.resources)
			{
				lines.AppendLine(string.Join(CN.GetCachedString19(), r.Name, CN.GetCachedString20(), r.Status, r.PositionX, r.PositionY, r.Headline, r.ShowAtAlarm == 0 ? CN.ux() : r.ShowAtAlarm.ToString(), r.ImagePath ?? CN.GetCachedString20()));
			}
			File.WriteAllText(CN.TextAt1078(), lines.ToString(), System.Text.Encoding.UTF8);
		}
	}
}

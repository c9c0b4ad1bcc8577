/*
 * Runs the settings window for the pager radio, the extra pager radios, the default send device
 * and the USB relay. InitializeSettings copies the stored Settings into the controls and builds
 * one card per stored radio port through AddDeviceCard; each card's PagerRow is kept in
 * _slotCards. A card's source radio buttons call SetSource, which enables the matching inputs and
 * then calls UpdatePortSources. In client mode the window also subscribes to ServerRadioNames so
 * server-backed cards refresh their lists and names when the server reports its radios.
 * SaveSettings reads every card back into parallel lists, writes them to Settings and persists
 * them with SaveXML.
 */
using AlarmJobs;
using Alarmmonitor.Class;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.TCP;
using Localization;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alarmmonitor.Form.SettingsUI
{
	[SupportedOSPlatform("windows")]
	public partial class FormSerialSettings : Window
	{
		private const string RemoteRadioPrefix = "netzwerk";
		private const string NetworkTcpPrefix = "tcp:";
		private const int DefaultSinglePagerTcpPort = 5001;

		/// <summary>One pager radio row with its controls and the PIN it was loaded with.</summary>
		private sealed class PagerRow
		{
			public int PortIndex;
			public bool RcLocked;
			public Border Container = null!;
			public TextBox NameBox = null!;
			public ComboBox PortCombo = null!;
			public Button RefreshButton = null!;
			public TextBox AddressBox = null!;
			public RadioButton SerialRadio = null!;
			public RadioButton AddressRadio = null!;
			public RadioButton? ServerOptionRadio;
			public ComboBox? ServerNameCombo;
			public CheckBox DataOnlyCheck = null!;
			public TextBox RcPinBox = null!;
			public TextBlock PinWarning = null!;
			/// <summary>
			/// The PIN the row was loaded with; SaveSettings keeps the row locked only while the
			/// PIN box still holds exactly this value.
			/// </summary>
			public string DefaultPin = StringTable.GetCachedString20();
		}

		/// <summary>Where a pager radio is reached: a local port, a network address or a radio of the server.</summary>
		private enum RowSource
		{
			Serial,
			Address,
			Server
		}

		/// <summary>
		/// Cards in display order; SaveSettings writes them in this order, so a card's position
		/// becomes its index in every saved radio list.
		/// </summary>
		private readonly List<PagerRow> _slotCards = new();

		/// <summary>
		/// True when the port starts with either of two prefixes or equals a third string, ignoring
		/// case; a null, empty or blank port is never a network port.
		/// </summary>
		private static bool IsNetworkPort(string port)
		{
			return !string.IsNullOrWhiteSpace(port) &&
			       (port.StartsWith(StringTable.TextAt991(), StringComparison.OrdinalIgnoreCase) ||
			        port.StartsWith(StringTable.TextAt992(), StringComparison.OrdinalIgnoreCase) ||
			        port.Equals(StringTable.TextAt993(), StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Takes the text after the prefix up to the first colon and trims it, so prefix +
		/// "host:5001" gives "host". It fails on a blank port, a missing prefix or a blank name,
		/// and the out value is then not usable.
		/// </summary>
		private static bool TryParseRemoteReference(string port, out string remoteName)
		{
			remoteName = StringTable.GetCachedString20();
			if (string.IsNullOrWhiteSpace(port) || !port.StartsWith(StringTable.TextAt994(), StringComparison.OrdinalIgnoreCase))
				return false;
			string rest = port[StringTable.TextAt994().Length..];
			int colon = rest.IndexOf(':');
			remoteName = (colon >= 0 ? rest[..colon] : rest).Trim();
			return !string.IsNullOrWhiteSpace(remoteName);
		}

		public FormSerialSettings()
		{
			InitializeComponent();
			InitializeSettings();
			// Server radio names are only requested in server/client mode on a client, so only
			// then is the Updated handler attached.
			if (Settings.UseServerClient && Settings.Client)
			{
				ServerRadioNames.Updated += WhenUpdated;
				ServerRadioNames.Request();
				Closed += OnWindowClosed;
			}
		}

		/// <summary>
		/// Background thread (network callback) — marshal to the UI thread.
		/// </summary>
		private void WhenUpdated()
		{
			Dispatcher.Invoke(UpdatePortSources);
		}

		private void OnWindowClosed(object? sender, EventArgs e)
		{
			// The handler is attached to a static event that outlives this window; removing it on
			// close stops callbacks into a closed window.
			ServerRadioNames.Updated -= WhenUpdated;
		}

		private void InitializeSettings()
		{
			PagerNameBox.Text = Settings.PagerName;
			PagerPortBox.Text = Settings.ComPortPager;
			ServerPanel.Visibility = Settings.UseServerClient && Settings.Client ? Visibility.Visible : Visibility.Collapsed;
			// The server option starts checked only when all three flags hold; any other
			// combination starts on the direct option.
			bool rcViaServer = Settings.UseServerClient && Settings.Client && Settings.PagerViaServer;
			ServerRadio.IsChecked = rcViaServer;
			DirectRadio.IsChecked = !rcViaServer;
			UsbRelayPortBox.Text = Settings.ComPortUsbRelais;
			UsbRelayCheck.IsChecked = Settings.UseUsbRelais;

			_slotCards.Clear();
			RowsPanel.Children.Clear();
			// The optional lists can be shorter than the port list; a missing entry gives false
			// for the flags and the cached default string for name and PIN.
			for (int i = 0; i < Settings.ComPortsMotorola.Count; i++)
			{
				bool dataOnly = i < Settings.MotorolaDataOnly.Count && Settings.MotorolaDataOnly[i];
				string name = i < Settings.MotorolaNames.Count ? Settings.MotorolaNames[i] : StringTable.GetCachedString20();
				string rcPin = i < Settings.MotorolaRcPins.Count ? Settings.MotorolaRcPins[i] : StringTable.GetCachedString20();
				bool rcLocked = i < Settings.MotorolaRcLocked.Count && Settings.MotorolaRcLocked[i];
				AddDeviceCard(Settings.ComPortsMotorola[i], dataOnly, name, rcPin, rcLocked);
			}

			// Must run after the cards exist, because it fills the server list and name of each
			// card already in _slotCards.
			UpdatePortSources();
			InitializeSendDeviceSettings();
			UpdateUsbRelayControls();
		}

		/// <summary>
		/// Adds one pager card; the stored port decides whether it starts on a local port, a network address or a server radio.
		/// </summary>
		private void AddDeviceCard(string port, bool dataOnly, string name = "", string rcPin = "", bool rcLocked = false)
		{
			// Three exclusive sources: server when in client mode and the port looks like a
			// network port, otherwise address when it parses as a remote reference, otherwise
			// serial. A network-style port outside client mode falls through to the address or
			// serial test.
			bool isRemote = Settings.Client && IsNetworkPort(port);
			int portIndex = IndexFromPort(port);
			string address = StringTable.GetCachedString20();
			// When isRemote is true the parse is skipped and address keeps its initial value.
			bool isAddress = !isRemote && TryParseRemoteReference(port, out address);
			bool isSerial = !isRemote && !isAddress;

			PagerRow ui = new()
			{
				Container = CreateDeviceCard()
			};
			StackPanel panel = new();

			Grid nameRow = new() { Margin = new Thickness(0, 0, 0, 8) };
			nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			TextBlock nameLabel = new()
			{
				Text = StringTable.TextAt995(),
				Style = (Style)FindResource("LabelText"),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 10, 0)
			};
			Grid.SetColumn(nameLabel, 0);
			nameRow.Children.Add(nameLabel);
			ui.NameBox = new TextBox { Style = (Style)FindResource("InputText"), Text = name ?? StringTable.GetCachedString20() };
			Grid.SetColumn(ui.NameBox, 1);
			nameRow.Children.Add(ui.NameBox);
			panel.Children.Add(nameRow);

			ui.DefaultPin = rcPin ?? StringTable.GetCachedString20();
			ui.RcLocked = rcLocked;
			Grid pinRow = new() { Margin = new Thickness(0, 0, 0, 8) };
			pinRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			pinRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			TextBlock pinLabel = new()
			{
				Text = StringTable.TextAt997(),
				Style = (Style)FindResource("LabelText"),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 10, 0)
			};
			Grid.SetColumn(pinLabel, 0);
			pinRow.Children.Add(pinLabel);
			// The PIN box holds at most six characters; SaveSettings trims what it holds.
			ui.RcPinBox = new TextBox { Style = (Style)FindResource("InputText"), Text = ui.DefaultPin, MaxLength = 6 };
			Grid.SetColumn(ui.RcPinBox, 1);
			pinRow.Children.Add(ui.RcPinBox);
			panel.Children.Add(pinRow);

			ui.PinWarning = new TextBlock
			{
				Text = StringTable.TextAt998(),
				Style = (Style)FindResource("LabelText"),
				Foreground = Brushes.OrangeRed,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 0, 0, 8),
				Visibility = ui.RcLocked ? Visibility.Visible : Visibility.Collapsed
			};
			// Only matters for a locked row: the warning stays visible while the trimmed PIN
			// equals the loaded PIN and hides as soon as it differs, returning if the old PIN is
			// typed back.
			ui.RcPinBox.TextChanged += delegate
			{
				if (ui.RcLocked && ui.RcPinBox.Text.Trim() != ui.DefaultPin) ui.PinWarning.Visibility = Visibility.Collapsed;
				else if (ui.RcLocked) ui.PinWarning.Visibility = Visibility.Visible;
			};
			panel.Children.Add(ui.PinWarning);

			Grid deviceRow = new();
			deviceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			deviceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			// TryFindResource returns null instead of throwing when the style is missing, leaving
			// the default style.
			ui.PortCombo = new ComboBox { IsEditable = true, Style = (Style)TryFindResource(StringTable.TextAt999()), Text = isSerial ? port : StringTable.GetCachedString20(), IsEnabled = isSerial };
			Grid.SetColumn(ui.PortCombo, 0);
			deviceRow.Children.Add(ui.PortCombo);
			ui.RefreshButton = new Button { Content = "↻", Margin = new Thickness(10, 0, 0, 0), Style = (Style)FindResource("AppListButton"), IsEnabled = isSerial };
			ui.RefreshButton.Click += delegate { FillPortCombo(ui.PortCombo); };
			Grid.SetColumn(ui.RefreshButton, 1);
			deviceRow.Children.Add(ui.RefreshButton);
			panel.Children.Add(deviceRow);

			Grid customTcpPortRow = new() { Margin = new Thickness(0, 8, 0, 0) };
			customTcpPortRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			customTcpPortRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			TextBlock tcpPortLabel = new()
			{
				Text = $"{StringTable.TextAt1001()}{DefaultSinglePagerTcpPort}{StringTable.TextAt1002()}",
				Style = (Style)FindResource("LabelText"),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 10, 0)
			};
			Grid.SetColumn(tcpPortLabel, 0);
			customTcpPortRow.Children.Add(tcpPortLabel);
			ui.AddressBox = new TextBox { Style = (Style)FindResource("InputText"), Text = isAddress ? address : StringTable.GetCachedString20(), IsEnabled = isAddress };
			Grid.SetColumn(ui.AddressBox, 1);
			customTcpPortRow.Children.Add(ui.AddressBox);
			customTcpPortRow.Visibility = isAddress ? Visibility.Visible : Visibility.Collapsed;
			panel.Children.Add(customTcpPortRow);

			StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
			// A fresh group name per card keeps each card's source radios exclusive among
			// themselves without unchecking the radios of other cards.
			string GroupName = "device_" + Guid.NewGuid().ToString(StringTable.GuidFormat());

			ui.SerialRadio = new RadioButton { Content = StringTable.TextAt1004(), GroupName = GroupName, Style = (Style)FindResource("RadioOption"), IsChecked = isSerial, Margin = new Thickness(0, 0, 10, 0) };
			ui.SerialRadio.Checked += delegate { SetSource(ui, RowSource.Serial); };
			row.Children.Add(ui.SerialRadio);
			ui.AddressRadio = new RadioButton { Content = StringTable.TextAt1005(), ToolTip = StringTable.TextAt1006(), GroupName = GroupName, Style = (Style)FindResource("RadioOption"), IsChecked = isAddress, Margin = new Thickness(0, 0, 10, 0) };
			ui.AddressRadio.Checked += delegate { SetSource(ui, RowSource.Address); };
			row.Children.Add(ui.AddressRadio);
			if (Settings.Client)
			{
				ui.ServerOptionRadio = new RadioButton { Content = StringTable.TextAt1007(), ToolTip = StringTable.TextAt1008(), GroupName = GroupName, Style = (Style)FindResource("RadioOption"), IsChecked = isRemote, Margin = new Thickness(0, 0, 20, 0) };
				ui.ServerOptionRadio.Checked += delegate { SetSource(ui, RowSource.Server); };
				row.Children.Add(ui.ServerOptionRadio);
				// PortIndex is the selected position in the server radio list; outside client mode
				// it keeps its default of 0 and is unused.
				ui.PortIndex = portIndex;
				ui.ServerNameCombo = new ComboBox
				{
					Style = (Style)TryFindResource(StringTable.TextAt1009()),
					Width = 260,
					Height = 36,
					Margin = new Thickness(0, 0, 20, 0),
					ToolTip = StringTable.TextAt1010(),
					Visibility = isRemote ? Visibility.Visible : Visibility.Collapsed
				};
				ui.ServerNameCombo.SelectionChanged += delegate
				{
					// When the selection clears to -1, as it can when ItemsSource is replaced, the
					// guard keeps the previous PortIndex.
					if (ui.ServerNameCombo.SelectedIndex >= 0) ui.PortIndex = ui.ServerNameCombo.SelectedIndex;
					UpdatePortSources();
				};
				row.Children.Add(ui.ServerNameCombo);
			}
			ui.DataOnlyCheck = new CheckBox
			{
				Content = "Send data only",
				ToolTip = "Deliver pages silently — no pop-up on the receiving client, while it stays visible in its window and on the web dashboard",
				Style = (Style)FindResource("ToggleButton"),
				IsChecked = dataOnly,
				Margin = new Thickness(0, 0, 20, 0)
			};
			row.Children.Add(ui.DataOnlyCheck);
			Button deleteButton = new()
			{
				Content = StringTable.TextAt1014(),
				Style = (Style)FindResource("AppListButton")
			};
			// Removing the row from _slotCards as well as from the panel keeps a deleted card out
			// of SaveSettings.
			deleteButton.Click += delegate { _slotCards.Remove(ui); RowsPanel.Children.Remove(ui.Container); };
			row.Children.Add(deleteButton);
			panel.Children.Add(row);
			ui.Container.Child = panel;
			ui.Container.Tag = customTcpPortRow; // The address row, shown only for the address source
			_slotCards.Add(ui);
			RowsPanel.Children.Add(ui.Container);
		}

		/// <summary>Enables the inputs that belong to the chosen source of one card and shows its address row only for an address.</summary>
		private void SetSource(PagerRow ui, RowSource source)
		{
			// Only the newly checked radio's Checked event reaches here, so the chosen source
			// alone sets every input's state.
			ui.PortCombo.IsEnabled = source == RowSource.Serial;
			ui.RefreshButton.IsEnabled = source == RowSource.Serial;
			ui.AddressBox.IsEnabled = source == RowSource.Address;
			((UIElement)ui.Container.Tag).Visibility = source == RowSource.Address ? Visibility.Visible : Visibility.Collapsed;
			UpdatePortSources();
		}

		/// <summary>
		/// Fills the server radio lists of all cards from <see cref="ServerRadioNames"/> and shows the server's radio name
		/// read-only in the name field of every card that uses a server radio.
		/// </summary>
		private void UpdatePortSources()
		{
			// Reentrant: setting a server list's SelectedIndex raises SelectionChanged, which
			// calls this method again. The SequenceEqual and SelectedIndex checks leave unchanged
			// controls alone, so the nested call ends without further changes.
			IReadOnlyList<string> serverDeviceNames = ServerRadioNames.Names;
			foreach (PagerRow ui in _slotCards)
			{
				RadioButton? rb = ui.ServerOptionRadio;
				bool checkedSource;
				if (rb == null)
				{
					checkedSource = false;
				}
				else checkedSource = rb.IsChecked.GetValueOrDefault();
				bool isNetworkMode = checkedSource;
				if (ui.ServerNameCombo != null) ui.ServerNameCombo.Visibility = isNetworkMode ? Visibility.Visible : Visibility.Collapsed;
				if (!isNetworkMode)
				{
					if (ui.NameBox.IsReadOnly)
					{
						ui.NameBox.IsReadOnly = false;
						ui.NameBox.ToolTip = null;
						ui.NameBox.Opacity = 1;
					}
				}
				else
				{
					if (ui.ServerNameCombo != null)
					{
						// Labels are numbered from 1, so names A and B give "1. A" and "2. B";
						// with no names a single placeholder entry is added so the list is never
						// empty.
						List<string> sourceLabels = serverDeviceNames.Select((deviceName, index) => index + 1 + ". " + deviceName).ToList();
						if (sourceLabels.Count == 0) sourceLabels.Add(StringTable.TextAt1016());
						if (!ui.ServerNameCombo.Items.OfType<string>().SequenceEqual(sourceLabels))
						{
							ui.ServerNameCombo.ItemsSource = sourceLabels;
						}
						// Clamps the stored index to the list, e.g. PortIndex 4 with two labels
						// selects index 1; that selection writes 1 back into PortIndex through
						// SelectionChanged.
						int safeIndex = Math.Min(ui.PortIndex, sourceLabels.Count - 1);
						if (ui.ServerNameCombo.SelectedIndex != safeIndex) ui.ServerNameCombo.SelectedIndex = safeIndex;
					}
					// The name box becomes a read-only, dimmed copy of the server's name for that
					// index, or a fallback text when the server reports no name.
					string TcpName = ServerRadioNames.Get(ui.PortIndex);
					ui.NameBox.IsReadOnly = true;
					ui.NameBox.Opacity = 0.75;
					ui.NameBox.Text = string.IsNullOrWhiteSpace(TcpName) ? StringTable.TextAt1017() : TcpName;
					ui.NameBox.ToolTip = string.IsNullOrWhiteSpace(TcpName) ? StringTable.TextAt1018() : StringTable.TextAt1019();
				}
			}
		}

		/// <summary>A bordered card used for each radio device in the list.</summary>
		private static Border CreateDeviceCard()
		{
			Border card = new()
			{
				Background = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
				BorderBrush = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
				BorderThickness = new Thickness(1.5),
				CornerRadius = new CornerRadius(6),
				Padding = new Thickness(12),
				Margin = new Thickness(0, 0, 0, 14)
			};
			return card;
		}

		private void InitializeSendDeviceSettings()
		{
			List<RadioDeviceOption> options = RadioDeviceResolver.GetOptions(false);
			DeviceCombo.ItemsSource = options;
			DeviceCombo.DisplayMemberPath = StringTable.NameProperty();
			FallbackCheck.IsChecked = Settings.SendFallbackToOtherDevice;
			// Picks the option whose Key matches the stored default device, otherwise the first
			// option, or nothing when there are no options.
			DeviceCombo.SelectedItem = options.FirstOrDefault(o => o.Key == (Settings.DefaultSendDevice ?? StringTable.GetCachedString20())) ?? options.FirstOrDefault();
		}

		private static int IndexFromPort(string port)
		{
			// Negative results from ServerRadioNames.IndexFromPort are clamped to 0 so the index
			// is always a usable list position.
			return Math.Max(0, ServerRadioNames.IndexFromPort(port));
		}

		/// <summary>“Save” button – collects all UI data and stores the settings.</summary>
		private void SaveSettings()
		{
			// The server choice counts only in server/client mode on a client; otherwise the pager
			// is saved as direct even if the server option was checked.
			bool viaServer = Settings.UseServerClient && Settings.Client && ServerRadio.IsChecked.GetValueOrDefault();
			Settings.PagerViaServer = viaServer;
			// With the pager on the server the local port is cleared; otherwise the first word of
			// the picker text is used.
			string pagerPort = viaServer ? StringTable.GetCachedString20() : GetPortName(PagerPortBox.Text);
			// Compared before the overwrite below, so comChanged tells whether the stored pager
			// port really changed.
			bool comChanged = Settings.ComPortPager != pagerPort;
			Settings.ComPortPager = pagerPort;
			Settings.PagerName = PagerNameBox.Text.Trim();
			List<string> comPorts = new();
			List<bool> dataOnlys = new();
			List<string> names = new();
			List<string> pins = new();
			List<bool> lockedRcs = new();
			foreach (PagerRow ui in _slotCards)
			{
				string Port;
				// Source precedence mirrors AddDeviceCard: server, then address, then the serial
				// picker; ServerOptionRadio exists only on client cards.
				if (ui.ServerOptionRadio?.IsChecked.GetValueOrDefault() ?? false)
				{
					// A server card stores the prefix, a separator and its server list index, e.g.
					// index 2 stores prefix + separator + "2".
					Port = $"{StringTable.TextAt991()}{StringTable.RemoteIndexSeparator()}{ui.PortIndex}";
				}
				else if (ui.AddressRadio.IsChecked.GetValueOrDefault())
				{
					string customPort = ui.AddressBox.Text.Trim();
					// An entered host is stored with the prefix and the default port 5001 appended
					// after a separator; a blank address yields the cached default string, which
					// the blank check below then drops.
					Port = !string.IsNullOrWhiteSpace(customPort) ? $"{StringTable.TextAt994()}{customPort}{StringTable.GetCachedString90()}{DefaultSinglePagerTcpPort}" : StringTable.GetCachedString20();
				}
				else
				{
					Port = GetPortName(ui.PortCombo.Text);
				}
				// Rows without a port are skipped entirely, so all five lists get the same number
				// of entries and stay aligned by index.
				if (string.IsNullOrWhiteSpace(Port)) continue;
				comPorts.Add(Port);
				dataOnlys.Add(ui.DataOnlyCheck.IsChecked.GetValueOrDefault());
				names.Add(ui.NameBox.Text.Trim());
				string rcPin = ui.RcPinBox.Text.Trim();
				pins.Add(rcPin);
				// A locked row stays locked only if its PIN is unchanged; entering any other PIN
				// unlocks it.
				lockedRcs.Add(ui.RcLocked && rcPin == ui.DefaultPin);
			}

			Settings.ComPortsMotorola = comPorts;
			Settings.MotorolaDataOnly = dataOnlys;
			Settings.MotorolaNames = names;
			Settings.MotorolaRcPins = pins;
			Settings.MotorolaRcLocked = lockedRcs;

			// If no device is selected, the stored default send device is left as it was.
			if (DeviceCombo.SelectedItem is RadioDeviceOption picked)
				Settings.DefaultSendDevice = picked.Key;
			Settings.SendFallbackToOtherDevice = FallbackCheck.IsChecked.GetValueOrDefault();
			// Only a server instance broadcasts its COM summary, after the new lists are in
			// Settings.
			if (Settings.UseServerClient && Settings.Server) ClientRegistry.BroadcastComSummary();

			Settings.ComPortUsbRelais = GetPortName(UsbRelayPortBox.Text);
			Settings.UseUsbRelais = UsbRelayCheck.IsChecked.GetValueOrDefault();

			// Every change above lives only in Settings until this write persists it.
			Settings.SaveXML();

			if (comChanged)
			{
				ComToP8GR.SendInitPeiAsync(); // Apply new COM port immediately also if switch Local/Server
			}
		}

		/// <summary>Enables the USB-relay port picker to match its checkbox and the pager port picker only for a local pager.</summary>
		private void UpdateUsbRelayControls()
		{
			UsbRelayPortBox.IsEnabled = UsbRelayCheck.IsChecked.GetValueOrDefault();
			RefreshRelayPortsButton.IsEnabled = UsbRelayCheck.IsChecked.GetValueOrDefault();
			// Local port controls are usable only while the pager is not routed through the
			// server.
			bool localSource = !ServerRadio.IsChecked.GetValueOrDefault();
			PagerPortBox.IsEnabled = localSource;
			RefreshPagerPortsButton.IsEnabled = localSource;
		}

		private void OnPagerSourceChecked(object sender, RoutedEventArgs e)
		{
			UpdateUsbRelayControls();
		}

		/// <summary>Lists the serial ports together with the device names Windows reports for them, after an empty entry.</summary>
		private void FillPortCombo(ComboBox combo)
		{
			combo.Items.Clear();
			// Only ports the system lists and whose name appears in a device name from the query
			// are added.
			string[] portNames = SerialPort.GetPortNames();
			HashSet<string> added = new();
			ManagementObjectSearcher searcher = new(StringTable.TextAt1020());
			combo.Items.Add(StringTable.GetCachedString20());
			foreach (ManagementObject device in searcher.Get())
			{
				string caption = device[StringTable.NameProperty()]?.ToString() ?? StringTable.GetCachedString20();
				foreach (string portName in portNames)
				{
					if (!CaptionNamesPort(caption, portName))
					{
						continue;
					}
					// A port matched by several devices is listed once, with the first device name
					// found.
					if (added.Contains(portName))
					{
						continue;
					}
					combo.Items.Add(portName + StringTable.GetCachedString211() + caption);
					added.Add(portName);
				}
			}
			if (combo.Items.Count > 0)
			{
				// The list always holds at least the leading default entry, so this check always
				// passes and the last entry is selected.
				combo.SelectedIndex = combo.Items.Count - 1;
			}
		}

		/// <summary>True when the caption holds the port name not followed by another digit.</summary>
		private static bool CaptionNamesPort(string caption, string portName)
		{
			// Scans every occurrence so "COM1" matches "USB Serial (COM1)" because ')' follows it,
			// but not "Port (COM12)", where the only occurrence is followed by the digit 2.
			int at = caption.IndexOf(portName, StringComparison.Ordinal);
			while (at >= 0)
			{
				int end = at + portName.Length;
				if (end >= caption.Length || !char.IsDigit(caption[end])) return true;
				at = caption.IndexOf(portName, at + 1, StringComparison.Ordinal);
			}
			return false;
		}

		/// <summary>The port name is the first word of a list entry.</summary>
		private static string GetPortName(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return StringTable.GetCachedString20();
			}
			// Returns the text before the first space, e.g. "COM3 USB device" gives "COM3"; text
			// without a space is returned whole.
			return text.Split(' ', StringSplitOptions.None)[0];
		}

		private void BtnRefreshPager_Click(object sender, RoutedEventArgs e)
		{
			FillPortCombo(PagerPortBox);
		}

		private void BtnAddPager_Click(object sender, RoutedEventArgs e)
		{
			// A new card starts with the cached default port, so AddDeviceCard treats it as a
			// serial source unless that value parses as a network port or address.
			AddDeviceCard(StringTable.GetCachedString20(), false, StringTable.GetCachedString20(), StringTable.GetCachedString20(), false);
		}

		private void BtnRefreshUsbRelay_Click(object sender, RoutedEventArgs e)
		{
			FillPortCombo(UsbRelayPortBox);
		}

		private void OnUsbRelayChecked(object sender, RoutedEventArgs e)
		{
			UpdateUsbRelayControls();
		}

		private void BtnSave_Click(object sender, RoutedEventArgs e)
		{
			SaveSettings();
		}
	}
}

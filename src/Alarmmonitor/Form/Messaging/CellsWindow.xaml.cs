/*
 * Shows the stored cells of one device at a time, taken from Cell.Snapshot for the id in
 * _displayedId. Fresh cells are requested through GetCurrentCells when a tab is chosen, when the
 * window becomes visible, and on each timer tick while it is visible. Any Cell.CellsUpdated event
 * triggers a rebuild of the rows on the dispatcher. The sort column and direction live in window
 * fields and are re-applied on every rebuild, and each row is coloured as the grid loads it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using Color = System.Drawing.Color;

namespace Alarmmonitor.Form.Messaging;

/// <summary>
/// "Cells" view: one tab per device (the first tab is the attached P8GR, the others
/// are the logged-in radios). The list refreshes whenever new cells are stored and on
/// a periodic tick while the window is visible. Rows are coloured by signal (RxLevel)
/// strength.
/// </summary>
public partial class CellsWindow : Window
{
    private const string P8GrDisplayName = "PAGER";

    private readonly ObservableCollection<Cell> _rows;
    /// <summary>
    /// Started only when the window becomes visible, and stopped when it is hidden or closed.
    /// </summary>
    private readonly DispatcherTimer _timer =
        new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Default sort is RxLevel descending, so the strongest signal comes first on both scales, for
    /// example -60 before -120 dBm.
    /// </summary>
    private string _sortProperty = nameof(Cell.RxLevel);
    private ListSortDirection _sortDirection = ListSortDirection.Descending;
    /// <summary>
    /// Guards the selection handler while tabs are rebuilt, so that clearing and re-adding tabs
    /// cannot overwrite _displayedId.
    /// </summary>
    private bool _initialized;
    private string _displayedId = Cell.P8GrDeviceId;

    public CellsWindow()
    {
        InitializeComponent();

        WindowPlacement.Apply(this, Settings.LocationCells);
        // SizeCells is read as "width,height". Anything else leaves the size from the XAML.
        if (!string.IsNullOrWhiteSpace(Settings.SizeCells))
        {
            var parts = Settings.SizeCells.Split(',');
            if (parts.Length == 2
                && double.TryParse(parts[0], out double w)
                && double.TryParse(parts[1], out double h))
            {
                Width = w;
                Height = h;
            }
        }

        _rows = new ObservableCollection<Cell>(Cell.Snapshot(_displayedId));

        cellsGrid.ItemsSource = _rows;
        cellsGrid.LoadingRow += ColoureRow;
        cellsGrid.Sorting += ConfigureSort;

        // Cell.CellsUpdated is accessed on the type, so the window unsubscribes on close to keep
        // the event from holding it.
        Cell.CellsUpdated += OnCellsChanged;
        Closed += OnClosed;

        _timer.Tick += OnRefreshTick;

        Closed += OnClosedStopTimer;

        BuildTabs();
        RefreshRows();
        GetCurrentCells();

        // Subscribed last, so polling only begins once the window is actually shown.
        IsVisibleChanged += OnIsVisibleChanged;
    }

    /// <summary>
    /// One tab per logged-in radio (P8GR first). The tabs are only rebuilt when the set
    /// of devices changed; re-selects the tab of the device currently displayed.
    /// </summary>
    private void BuildTabs()
    {
        var radios = new List<(string Id, string Name)>
        {
            (Cell.P8GrDeviceId, P8GrDisplayName),
        };

        foreach (var com in FormMonitor.ComToMotorolaList)
        {
            radios.Add((com.Id, string.IsNullOrWhiteSpace(com.DisplayName) ? com.Id : com.DisplayName));
        }

        // Tab Tags are compared in order with the device ids. An identical sequence returns early
        // and leaves the current selection alone.
        var existingIds = tabControl.Items.OfType<TabItem>().Select(t => t.Tag as string).ToList();
        if (existingIds.SequenceEqual(radios.Select(r => r.Id)))
        {
            return;
        }

        _initialized = false;
        tabControl.Items.Clear();
        foreach (var radio in radios)
        {
            tabControl.Items.Add(new TabItem { Header = radio.Name, Tag = radio.Id });
        }
        _initialized = true;

        // If the displayed device is gone, selection falls back to index 0 (the P8GR). With
        // _initialized now true, the resulting SelectionChanged updates _displayedId and reloads.
        int selected = radios.FindIndex(r => r.Id == _displayedId);
        tabControl.SelectedIndex = selected >= 0 ? selected : 0;
        // With only the P8GR present, the tab strip is hidden.
        tabControl.Visibility = radios.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TabControlCells_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling routed event, so changes coming from child selectors are
        // ignored here.
        if (!_initialized || e.OriginalSource != tabControl)
        {
            return;
        }

        if (tabControl.SelectedItem is not TabItem tab || tab.Tag is not string id)
        {
            return;
        }

        _displayedId = id;

        ConfigureColumnHeader();
        RefreshRows();
        GetCurrentCells();
    }

    private void ConfigureColumnHeader()
    {
        firstColumn.Header = PagerMessages.LanguageCode;
        secondColumn.Header = PagerMessages.LangFrequencyCode;
    }

    /// <summary>
    /// Requests fresh cells for the displayed device: the P8GR gets its cell command,
    /// a radio tab reads the cells from that radio if its port is open.
    /// </summary>
    private void GetCurrentCells()
    {
        if (_displayedId == Cell.P8GrDeviceId)
        {
            ComToP8GR.Send(PagerMessages.CellDisplayRetrieve, TimeSpan.FromSeconds(5));
            return;
        }

        // Ids match case-insensitively. A missing or closed port requests nothing, and the grid
        // keeps showing the stored snapshot.
        ComToMotorola? com = FormMonitor.ComToMotorolaList.FirstOrDefault(
            c => c.Id.Equals(_displayedId, StringComparison.OrdinalIgnoreCase));
        if (com == null || !com.IsOpen)
        {
            return;
        }

        string displayName = string.IsNullOrWhiteSpace(com.DisplayName) ? com.Id : com.DisplayName;

        // The task is discarded, so ReadRadioCellsAsync must handle its own failures.
        _ = ReadRadioCellsAsync(com, displayName);
    }

    private static async Task ReadRadioCellsAsync(ComToMotorola com, string displayName)
    {
        try
        {
            // Collects the reply lines accepted by IsCellResponse, waiting up to 5000 ms. Each
            // line is parsed into stored cells under this radio's id and name.
            List<string> parts = await com.SendAtAsync(
                PagerMessages.RadioCellsQuery, IsCellResponse, 5000);
            foreach (string part in parts)
            {
                Cell.ParseFromGcli(part, com.Id, displayName);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout, is logged and not rethrown, because no caller
            // awaits this task.
            Log.AddLine(PagerMessages.LogRadioCellsReadFailedPrefix + ex.Message, Log.Mode.most, AppLoc.Appname);
        }
    }

    private static bool IsCellResponse(string line)
    {
        return line.StartsWith(PagerMessages.CellInfoPrefix)
            || line.StartsWith(PagerMessages.CellIdentityPrefix)
            || line.Contains(PagerMessages.LabelCellServingPlmn);
    }

    private void OnRefreshTick(object? sender, EventArgs e)
    {
        GetCurrentCells();
    }

    private void OnCellsChanged(object? sender, EventArgs e)
    {
        // BeginInvoke queues RefreshRows on the window's dispatcher, so the grid is only touched
        // on the UI thread whatever thread raises the event.
        Dispatcher.BeginInvoke(new Action(RefreshRows));
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Cell.CellsUpdated -= OnCellsChanged;
    }

    private void OnClosedStopTimer(object? sender, EventArgs e)
    {
        _timer.Stop();
    }

    /// <summary>
    /// Replaces the row contents in place and re-applies the current sort.
    /// </summary>
    private void RefreshRows()
    {
        // Refilling the same collection keeps ItemsSource and its default view, which carries the
        // sort, in place.
        _rows.Clear();
        foreach (Cell cell in Cell.Snapshot(_displayedId))
        {
            _rows.Add(cell);
        }

        ICollectionView view = CollectionViewSource.GetDefaultView(_rows);
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(new SortDescription(_sortProperty, _sortDirection));
        cellsGrid.Items.Refresh();

        Title = $"Cells ({_rows.Count})";
        emptyNotice.Visibility = _rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ColoureRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.Item is not Cell cell)
        {
            return;
        }

        // P8GR signals are negative dBm (near 0 = strong); radio page values are 0..30.
        Color c = cell.DeviceId == Cell.P8GrDeviceId
            ? SignalColour(cell.RxLevel, -120, -60)
            : SignalColour(cell.RxLevel, 0, 30);
        // Converts the System.Drawing colour into a WPF brush.
        e.Row.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
        e.Row.Foreground = new SolidColorBrush(ContrastingForeground(c));
    }

    private void ConfigureSort(object? sender, DataGridSortingEventArgs e)
    {
        // Handled suppresses the DataGrid's own sorting. A new column starts descending, and
        // clicking the current column again toggles direction; for example, clicking RxLevel a
        // second time switches to ascending.
        e.Handled = true;

        if (_sortProperty != e.Column.SortMemberPath)
        {
            _sortDirection = ListSortDirection.Descending;
        }
        else
        {
            _sortDirection = _sortDirection == ListSortDirection.Descending
                ? ListSortDirection.Ascending
                : ListSortDirection.Descending;
        }

        _sortProperty = e.Column.SortMemberPath;
        RefreshRows();
    }

    private static System.Windows.Media.Color ContrastingForeground(Color c)
    {
        // Weighted brightness, where text turns black at 140 or more. For example, red (220,70,70)
        // gives (65780+41090+7980)/1000 = 114, so the text is white.
        int luminance = (int)((c.R * 299) + (c.G * 587) + (c.B * 114)) / 1000;
        return luminance >= 140 ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White;
    }

    /// <summary>
    /// Bad end (min) = red, good end (max) = green, blended linearly in between.
    /// </summary>
    private static Color SignalColour(int value, int min, int max)
    {
        // Out-of-range values are clamped; for example, a P8GR value of -130 is treated as -120.
        value = Math.Max(min, Math.Min(max, value));

        // 0 at the bad end (min), 1 at the good end (max)
        double t = (value - min) / (double)(max - min);

        // Red falls from 220 to 70 and green rises from 70 to 170. For example, -90 on -120..-60
        // gives t = 0.5, so the colour is (145,120,70).
        int r = (int)(220 + (-150 * t));
        int g = (int)(70 + (100 * t));
        int b = 70;

        // This overload produces a fully opaque colour.
        return Color.FromArgb(r, g, b);
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // On show, tabs are rebuilt because radios may have changed, cells are requested at once,
        // and polling starts. On hide, polling stops.
        if (IsVisible)
        {
            BuildTabs();
            GetCurrentCells();
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }
}

/*
 * Shows one clickable tile per configured alarm action in tileGrid. The tiles are built from
 * HouseControlTilesConfig when the window loads, falling back to every entry of
 * AlarmAction.ActionList when no rows are stored. Outside edit mode, a click flashes the tile
 * through one shared timer, using the state in _flashBorder, _flashForward and _flashCounter, and
 * then evaluates the tile's action. The context menu toggles an edit mode in which tiles are
 * dragged onto one another to reorder them, and each drop rewrites the config file with the new
 * order. Closing only hides the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form;

[SupportedOSPlatform("windows")]
public partial class FrmHouseControl
{
    #region Felder

    /// <summary>
    /// These brush instances are shared by all tiles; FlashTimer_Tick compares a tile's Background
    /// with _disabledBg by reference, so tiles must be given these exact instances.
    /// </summary>
    private readonly Brush _defaultBg =
        new SolidColorBrush(Color.FromRgb(200, 200, 200));

    private readonly Brush _activeBg =
        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0050FF"));

    private readonly Brush _disabledBg =
        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0000FF"));

    private readonly Brush _flashBg =
        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0050FF"));

    /// <summary>
    /// One timer serves every tile and flashes only the tile held in _flashBorder.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new DispatcherTimer();

    /// <summary>
    /// The tile being flashed, or null when no flash runs; the hover handlers leave this tile's
    /// colour alone.
    /// </summary>
    private Border? _flashBorder;
    /// <summary>
    /// True for a disabled action's blinking flash, false for the single short highlight of an
    /// enabled one.
    /// </summary>
    private bool _flashForward;
    private int _flashCounter;

    /// <summary>
    /// While true, clicks run no actions and tiles can be dragged onto each other to reorder them.
    /// </summary>
    private bool _editMode;
    /// <summary>
    /// Mouse-down point measured from the window root; Border_MouseMove uses it as the origin for
    /// the drag threshold.
    /// </summary>
    private Point _dragStartPoint;
    private ContextMenu? _contextMenu;

    #endregion

    // ============================================================
    // Ctor
    // ============================================================

    public FrmHouseControl()
    {
        InitializeComponent();

        WindowStartupLocation = WindowStartupLocation.Manual;

        // At 300 ms per tick, an enabled tile's highlight lasts one tick and a disabled tile
        // blinks for six ticks, about 1.8 s.
        _flashTimer.Interval = TimeSpan.FromMilliseconds(300);
        _flashTimer.Tick += FlashTimer_Tick;

        Loaded += FrmHouseControl_Loaded;
        Closing += FrmHouseControl_Closing;

        // Built in the constructor so _contextMenu exists before ApplyHouseControlConfig hands it
        // to the tiles during Loaded.
        CreateContextMenu();
    }

    // ============================================================
    // Kontextmenü
    // ============================================================

    private void CreateContextMenu()
    {
        _contextMenu = ContextMenus.Erzeuge();

        var startEdit =
            ContextMenus.MenuEntry(
                "Bearbeiten starten ...",
                "/Material/Edit.png",
                MenuEditStart_Click);

        var exportTiles =
            ContextMenus.MenuEntry(
                "exportiere 'Alarmtiles.cfg'",
                "/Material/sd.png",
                MenuExportTiles_Click);

        _contextMenu.Items.Add(startEdit);
        _contextMenu.Items.Add(exportTiles);
    }

    // ============================================================
    // Loaded
    // ============================================================

    private void FrmHouseControl_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        // Order matters: the stored size is applied first, then ResizeWindowForTiles overrides it
        // whenever at least one tile is created.
        RestoreWindowPosition();
        ApplyHouseControlConfig();
    }

    // ============================================================
    // Position
    // ============================================================

    private void RestoreWindowPosition()
    {
        if (!WindowPlacement.TryParsePair(
                Settings.LocationHouseControl,
                out double left,
                out double top))
        {
            // Because of this early return, an unparsable position also skips the stored size
            // below.
            return;
        }

        // The screen check uses the current Width and Height, i.e. the size before the stored size
        // is applied.
        if (WindowPlacement.IsOnAnyScreen(
                left,
                top,
                Width,
                Height))
        {
            Left = left;
            Top = top;
        }

        if (!string.IsNullOrWhiteSpace(
                Settings.SizeHouseControl))
        {
            var parts =
                Settings.SizeHouseControl.Split(',');

            // The size must be exactly two comma-separated numbers, e.g. "500,300"; anything else
            // keeps the current size.
            if (parts.Length == 2 &&
                double.TryParse(parts[0], out double w) &&
                double.TryParse(parts[1], out double h))
            {
                Width = w;
                Height = h;
            }
        }
    }

    // ============================================================
    // Tiles
    // ============================================================

    private Border CreateTile(
        string title,
        AlarmAction action,
        string iconPath)
    {
        // Tag carries the AlarmAction; the click, drop and save code read the action back from it.
        // 120 x 105 plus a 4 px margin on each side gives the 128 x 113 cell that
        // ResizeWindowForTiles assumes.
        var border = new Border
        {
            Width = 120,
            Height = 105,
            Margin = new Thickness(4),
            CornerRadius = new CornerRadius(8),
            Background = _defaultBg,
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(
                Color.FromRgb(0, 84, 180)),
            Tag = action,
            ContextMenu = _contextMenu,
            AllowDrop = true,
            Cursor = Cursors.Hand
        };

        var panel = new StackPanel();

        var image = new Image
        {
            Height = 60,
            Margin = new Thickness(4),
            Stretch = Stretch.Uniform
        };

        // A missing or unreadable icon file leaves the image empty instead of throwing.
        if (File.Exists(iconPath))
        {
            try
            {
                image.Source =
                    new BitmapImage(new Uri(Path.GetFullPath(iconPath)));
            }
            catch (Exception)
            {
            }
        }

        var textBlock = new TextBlock
        {
            Text = title,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(4),
            Foreground = Brushes.Black
        };

        panel.Children.Add(image);
        panel.Children.Add(textBlock);

        border.Child = panel;

        border.MouseLeftButtonUp +=
            Border_MouseLeftButtonUp;

        border.PreviewMouseLeftButtonDown +=
            Border_PreviewMouseLeftButtonDown;

        border.MouseMove +=
            Border_MouseMove;

        border.MouseEnter +=
            Border_MouseEnter;

        border.MouseLeave +=
            Border_MouseLeave;

        border.Drop +=
            Border_Drop;

        return border;
    }

    private async void Border_MouseLeftButtonUp(
        object? sender,
        MouseButtonEventArgs e)
    {
        if (_editMode)
            return;

        if (sender is not Border border)
            return;

        if (border.Tag is not AlarmAction action)
            return;

        // Starting a flash resets the counter and retargets the timer to this tile; the mode set
        // below picks FlashTimer_Tick's branch.
        _flashBorder = border;
        _flashCounter = 0;

        if (action.IsDisabled)
        {
            _flashForward = true;
            border.Background = _disabledBg;
        }
        else
        {
            _flashForward = false;
            border.Background = _activeBg;
        }

        // The flash starts before the action is awaited, so the feedback shows at once and keeps
        // ticking on the dispatcher while Evaluate runs.
        _flashTimer.Start();

        await AlarmAction.Evaluate(
            new Parameter.Action(),
            false,
            action._Name,
            -1,
            false,
            "",
            false,
            false
        );
    }

    private void Border_PreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // The preview event records the press point even when child elements handle the normal
        // mouse-down.
        _dragStartPoint =
            e.GetPosition(null);
    }

    private void Border_MouseMove(
        object sender,
        MouseEventArgs e)
    {
        if (!_editMode)
            return;

        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        var pos = e.GetPosition(null);

        // A drag starts only after the pointer moves 5 px or more on either axis, so a plain click
        // in edit mode is no drag: (100,100) to (103,104) is ignored, while (106,100) starts one.
        if (Math.Abs(pos.X - _dragStartPoint.X) < 5 &&
            Math.Abs(pos.Y - _dragStartPoint.Y) < 5)
        {
            return;
        }

        if (sender is Border border)
        {
            // The Border itself is the drag payload, and Border_Drop reads it back by the Border
            // type.
            DragDrop.DoDragDrop(
                border,
                border,
                DragDropEffects.Move);
        }
    }

    private void Border_MouseEnter(
        object sender,
        MouseEventArgs e)
    {
        // Skipping _flashBorder keeps hovering from overwriting a running flash colour.
        if (sender is Border border &&
            border != _flashBorder)
        {
            border.Background = _flashBg;
        }
    }

    private void Border_MouseLeave(
        object sender,
        MouseEventArgs e)
    {
        if (sender is Border border &&
            border != _flashBorder)
        {
            border.Background = _defaultBg;
        }
    }

    private void Border_Drop(
        object sender,
        DragEventArgs e)
    {
        if (!_editMode)
            return;

        if (!e.Data.GetDataPresent(typeof(Border)))
            return;

        var source =
            (Border)e.Data.GetData(typeof(Border))!;

        if (source == null || sender is not Border target)
            return;

        if (ReferenceEquals(source, target))
            return;

        // The target index is taken before the source is removed. In [A,B,C], dropping A on C
        // gives index 2, then [B,C], then [B,C,A]; dropping C on A gives [C,A,B].
        var index =
            tileGrid.Children.IndexOf(target);

        tileGrid.Children.Remove(source);

        tileGrid.Children.Insert(
            index,
            source);

        SaveHouseControlConfig();
    }

    // ============================================================
    // Laden
    // ============================================================

    private void ApplyHouseControlConfig()
    {
        // Cleared first, so a repeated call rebuilds the grid instead of appending duplicate
        // tiles.
        tileGrid.Children.Clear();

        var items = HouseControlTilesConfig.Load();

        // ---------------------------------------------------------
        // Fallback, falls Konfigurationsdatei noch nicht existiert
        // ---------------------------------------------------------

        if (items.Count == 0)
        {
            // With no stored rows, every known action becomes a visible tile in ActionList order;
            // this default is not written to disk here.
            items =
                AlarmAction.ActionList
                    .Select((x, index) => new HouseControlTilesConfig.Item
                    {
                        Show = true,
                        StatusName = x._Name,
                        Title = x._Name,
                        Order = index
                    })
                    .ToList();
        }

        // ---------------------------------------------------------
        // Tiles erzeugen
        // ---------------------------------------------------------

        foreach (var item in items
                     .Where(x => x.Show))
        {
            var action =
                AlarmAction.Resolve(
                    item.ActionId,
                    item.StatusName);

            // Rows whose action cannot be resolved produce no tile.
            if (action == null)
                continue;

            // Without a stored image path, the icon file is the action's _Name plus
            // Settings.icon_Endung under the two icon folders.
            var iconPath =
                string.IsNullOrWhiteSpace(item.ImagePath)
                    ? Path.Combine(
                        Settings.Pfad_Alarm_Icons,
                        Settings.Pfad_Status_Icons,
                        action._Name + Settings.icon_Endung)
                    : item.ImagePath;

            var tile =
                CreateTile(
                    string.IsNullOrWhiteSpace(item.Title)
                        ? action.Name
                        : item.Title,
                    action,
                    iconPath);

            tileGrid.Children.Add(tile);
        }

        ResizeWindowForTiles();
    }

    private void ResizeWindowForTiles()
    {
        var count = tileGrid.Children.Count;

        if (count == 0)
            return;

        // Two rows, so columns round up: 5 tiles give 3 columns, Width 3*128+60 = 444 and Height
        // 2*113+80 = 306.
        var columns = (count + 1) / 2;
        var rows = 2;

        Width = columns * (120 + 8) + 60;
        Height = rows * (105 + 8) + 80;
    }

    // ============================================================
    // Speichern
    // ============================================================

    private void SaveHouseControlConfig()
    {
        var path = Settings.HouseControlConfigPath;

        // The file is re-read so rows without a tile, such as those with Show false, keep their
        // Show, Title, ImagePath and stored Order.
        var existing = HouseControlTilesConfig.Load();

        // Sichtbarkeit und Namen behalten

        int order = 0;

        foreach (var border in tileGrid.Children.OfType<Border>())
        {
            if (border.Tag is AlarmAction action)
            {
                // Matched by StatusName only; tiles with no entry in the file are added as shown.
                var current =
                    existing.FirstOrDefault(
                        x => x.StatusName == action._Name);

                if (current != null)
                    current.Order = order;
                else
                    existing.Add(new HouseControlTilesConfig.Item
                    {
                        Show = true,
                        StatusName = action._Name,
                        Title = action._Name,
                        Order = order
                    });
            }

            // The counter advances for every Border, so each Order equals the tile's index in
            // tileGrid.
            order++;
        }

        var sb = new StringBuilder();

        // Rows are written with these five columns only, joined by semicolons without quoting.
        sb.AppendLine("Show;StatusName;Title;ImagePath;Order");

        foreach (var item in existing.OrderBy(x=>x.Order))
        {
            sb.AppendLine(string.Join(
                ";",
                item.Show,
                item.StatusName,
                item.Title,
                item.ImagePath,
                item.Order));
        }

        // Overwrites the whole file as UTF-8, the encoding Load reads.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    // ============================================================
    // Timer
    // ============================================================

    private void FlashTimer_Tick(
        object? sender,
        EventArgs e)
    {
        if (_flashBorder == null)
        {
            _flashTimer.Stop();
            return;
        }

        if (_flashForward)
        {
            // The tile starts on _disabledBg; ticks 1 to 5 alternate default, disabled, default,
            // disabled, default, and tick 6 forces _defaultBg and stops the timer, giving three
            // blinks.
            _flashBorder.Background =
                _flashBorder.Background == _disabledBg
                    ? _defaultBg
                    : _disabledBg;

            _flashCounter++;

            if (_flashCounter >= 6)
            {
                _flashBorder.Background = _defaultBg;
                _flashBorder = null;

                _flashTimer.Stop();
            }
        }
        else
        {
            // Enabled highlight: the first tick restores the default colour and ends the flash.
            _flashBorder.Background =
                _defaultBg;

            _flashBorder = null;

            _flashTimer.Stop();
        }
    }

    // ============================================================
    // Edit-Mode
    // ============================================================

    private void MenuEditStart_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The entry toggles, so a second click leaves edit mode.
        _editMode = !_editMode;
    }

    private void MenuExportTiles_Click(
        object sender,
        RoutedEventArgs e)
    {
        SaveHouseControlConfig();
    }

    // ============================================================
    // Shutdown
    // ============================================================

    private void FrmHouseControl_Closing(
        object? sender,
        CancelEventArgs e)
    {
        // Closing is cancelled and the window hidden, so the same instance and its tiles can be
        // shown again.
        e.Cancel = true;
        this.Hide();
    }
}

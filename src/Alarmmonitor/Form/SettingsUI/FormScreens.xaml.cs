/*
 * Edits the screen rotation settings. On load, values are copied from Settings into the controls,
 * and Screens.ScreenList is copied into an observable list of ScreenItem objects shown by the list
 * box, so reordering changes only those copies. Save writes the controls back to Settings and
 * persists them, then replaces Screens.ScreenList with the copies in their current order and
 * writes it. Finally it asks the monitor window to refresh its info screen. The move buttons
 * reorder the copies, and their enabled state follows the selection.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Screens;
using Microsoft.Win32;

namespace Alarmmonitor.Form.SettingsUI;

public partial class FormScreens : Window
{
    /// <summary>
    /// Working copies of the screens; their order here is the order stored on save.
    /// </summary>
    private readonly ObservableCollection<ScreenItem> _screens = new();

    public FormScreens()
    {
        InitializeComponent();
        ScreenListBox.ItemsSource = _screens;

        Loaded += (_, _) => LoadValueInWindow();
        SaveButton.Click += SaveValueInClass;
        MoveUpButton.Click += (_, _) => MoveSelectedScreenUp();
        MoveDownButton.Click += (_, _) => MoveSelectedScreenDown();
        BrowsePictureButton.Click += (_, _) => BrowseImageFile();
        ScreenListBox.SelectionChanged += ListScreens_SelectionChanged;
    }

    private void LoadValueInWindow()
    {
        AutomaticControlCheckBox.IsChecked = Settings.AutomaticControlChange;

        // Clearing first keeps a repeated load from appending duplicates.
        _screens.Clear();

        foreach (Screens screen in Screens.ScreenList) _screens.Add(new ScreenItem
        {
            Name = screen._ScreenName,
            Active = screen._activate,
            Tab = screen.Tab
        });

        // Selecting the first entry gives the move buttons a starting state; with no screens
        // SelectedIndex stays -1 and UpdateUpDownButtons disables both.
        if (_screens.Count > 0) ScreenListBox.SelectedIndex = 0;

        ChangeTimeTextBox.Text = Settings.ChangeScreenTime.ToString();

        InfoText1TextBox.Text = Settings.InfoScreenText1;
        InfoText2TextBox.Text = Settings.InfoScreenText2;
        PicturePathTextBox.Text = Paths.ToStored(Settings.InfoScreenPicturePath);
        UseProgressBarCheckBox.IsChecked = Settings.UseProgressBar;
        SkipScreenCheckBox.IsChecked = Settings.SkipScreen;
        // Only index 2 selects the second view; any other stored value, including 0, shows the
        // first view.
        AlarmView2RadioButton.IsChecked = Settings.AlarmViewIndex == 2;
        AlarmView1RadioButton.IsChecked = Settings.AlarmViewIndex != 2;
        FullscreenCheckBox.IsChecked = Settings.AlarmViewFullscreen;

        UpdateUpDownButtons();
    }

    private void SaveValueInClass(object sender, RoutedEventArgs e)
    {
        // AutomaticControlChange
        Settings.AutomaticControlChange = AutomaticControlCheckBox.IsChecked ?? false;

        // On empty or non-numeric text TryParse leaves iTime at 0, and 0 is what gets stored.
        int.TryParse(ChangeTimeTextBox.Text, out var iTime);

        Settings.ChangeScreenTime = iTime;

        Settings.InfoScreenText1 = InfoText1TextBox.Text;
        Settings.InfoScreenText2 = InfoText2TextBox.Text;
        // The text box holds the form produced by Paths.ToStored, so it is passed through
        // Paths.Resolve before storing.
        Settings.InfoScreenPicturePath = Paths.Resolve(PicturePathTextBox.Text);
        Settings.UseProgressBar = UseProgressBarCheckBox.IsChecked ?? false;
        Settings.SkipScreen = SkipScreenCheckBox.IsChecked ?? false;
        Settings.AlarmViewIndex = AlarmView2RadioButton.IsChecked == true ? 2 : 1;
        Settings.AlarmViewFullscreen = FullscreenCheckBox.IsChecked == true;

        Settings.SaveXML();

        // Rebuilding the shared list from the copies applies the new order, and Screens.Write runs
        // only after the rebuild.
        Screens.ScreenList.Clear();

        foreach (var screen in _screens)
            Screens.ScreenList.Add(new Screens
            {
                _ScreenName = screen.Name,
                _activate = screen.Active,
                Tab = screen.Tab
            });

        Screens.Write();

        // The null-conditional call skips the refresh when GetThis returns null.
        FormMonitor.GetThis()?.RenewInfoScreen();
    }

    private void MoveSelectedScreenUp()
    {
        var idx = ScreenListBox.SelectedIndex;
        if (idx <= 0) return;

        var item = _screens[idx];
        _screens.RemoveAt(idx);
        // Example: idx 2 is removed and reinserted at 1; reselecting index 1 keeps the moved item
        // selected and, via SelectionChanged, refreshes the buttons.
        _screens.Insert(idx - 1, item);
        ScreenListBox.SelectedIndex = idx - 1;
    }

    private void MoveSelectedScreenDown()
    {
        var idx = ScreenListBox.SelectedIndex;
        // The last item (idx == Count - 1) or no selection (-1) cannot move down.
        if (idx < 0 || idx >= _screens.Count - 1) return;

        var item = _screens[idx];
        _screens.RemoveAt(idx);
        _screens.Insert(idx + 1, item);
        ScreenListBox.SelectedIndex = idx + 1;
    }

    private void ListScreens_SelectionChanged(object sender,
        System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateUpDownButtons();
    }

    private void UpdateUpDownButtons()
    {
        MoveUpButton.IsEnabled = ScreenListBox.SelectedIndex > 0;
        // Down is enabled only for a selection above the last item; with three items, that is
        // indices 0 and 1.
        MoveDownButton.IsEnabled = ScreenListBox.SelectedIndex >= 0 && ScreenListBox.SelectedIndex < _screens.Count - 1;
    }

    private void BrowseImageFile()
    {
        var dlg = new OpenFileDialog();
        dlg.Filter = Alarmmonitor.Class.Language.AllImageFiles;

        if (dlg.ShowDialog() == true) PicturePathTextBox.Text = dlg.FileName;
    }
}

/*
 * Edits the list of five-tone entries (name, tone sequence, siren choice) on working copies and
 * writes them to FuenftonStore only when all are saved. The constructor clones every stored entry
 * into an observable collection bound to the list. Before selecting, moving, adding, playing or
 * saving, ApplyEditsToSelected writes the detail controls back into the current entry. ShowEntry
 * then loads the next entry with isLoading set, so change handlers don't write half-loaded values.
 * When server suggestions are in use, the editing controls are disabled, and the window closes
 * itself once the mode reports inactive.
 */
using Alarmmonitor.Class.CallNet;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alarmmonitor.Form.Styles;
using Localization;

namespace Alarmmonitor.Form.SettingsUI;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class FormFuenfton : Window
{
    /// <summary>
    /// Working copies; changes here leave FuenftonStore untouched until SaveAll_Click replaces its
    /// contents.
    /// </summary>
    private readonly ObservableCollection<Class.Fuenfton.FuenftonEintrag> entries = new();
    private Class.Fuenfton.FuenftonEintrag? selectedEntry;
    /// <summary>
    /// Set during ShowEntry so NameTextBox_TextChanged and ApplyEditsToSelected ignore the control
    /// updates it makes.
    /// </summary>
    private bool isLoading;

    public FormFuenfton()
    {
        InitializeComponent();
        foreach (var entry in Class.Fuenfton.FuenftonStore.Eintraege)
            entries.Add(Clone(entry));
        entryListBox.ItemsSource = entries;
        // With entries present, showing the first one is left to the selection-change handler;
        // with none, ShowEntry(null) clears and disables the details.
        if (entries.Count > 0)
            entryListBox.SelectedIndex = 0;
        else
            this.ShowEntry(null);
        nameTextBox.TextChanged += this.NameTextBox_TextChanged;
        if (CallNetwork.UseServerSuggestions)
        {
            detailsPanel.IsEnabled = false;
            moveUpButton.IsEnabled = false;
            moveDownButton.IsEnabled = false;
            addEntryButton.IsEnabled = false;
            deleteEntryButton.IsEnabled = false;
            saveAllButton.IsEnabled = false;
            serverHintText.Visibility = Visibility.Visible;
        }
        Class.Fuenfton.FuenftonModus.Changed += this.OnModeChanged;
        // Unsubscribes on close so the static event stops calling into a closed window.
        Closed += delegate { Class.Fuenfton.FuenftonModus.Changed -= this.OnModeChanged; };
    }

    private void OnModeChanged()
    {
        if (!Class.Fuenfton.FuenftonModus.Aktiv)
            Close();
    }

    private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (selectedEntry == null || isLoading) return;
        // Updates the name on every keystroke and refreshes the list, so the list shows the new
        // name while typing.
        selectedEntry.Name = nameTextBox.Text.Trim();
        entryListBox.Items.Refresh();
    }

    /// <summary>
    /// Copies the four fields into a new object, so edits in this window don't alter stored
    /// entries, and saved entries don't follow later edits.
    /// </summary>
    private static Class.Fuenfton.FuenftonEintrag Clone(Class.Fuenfton.FuenftonEintrag source)
        => new() { Id = source.Id, Name = source.Name, Folge = source.Folge, Sirene = source.Sirene };

    #region Anzeige & Speichern

    private void ShowEntry(Class.Fuenfton.FuenftonEintrag? entry)
    {
        isLoading = true;
        selectedEntry = entry;
        // Details stay disabled when nothing is selected or while server suggestions are in use.
        detailsPanel.IsEnabled = entry != null && !CallNetwork.UseServerSuggestions;
        nameTextBox.Text = entry?.Name ?? StringTable.GetCachedString20();
        followTextBox.Text = entry?.Folge ?? StringTable.GetCachedString20();
        string siren = entry?.Sirene ?? StringTable.GetCachedString20();
        // Each radio is checked only when the stored value equals its StringTable key; any other
        // value leaves all five unchecked and selects the no-siren radio.
        sirenOneRadio.IsChecked = siren == StringTable.hc();
        sirenTwoRadio.IsChecked = siren == StringTable.hD();
        sirenThreeRadio.IsChecked = siren == StringTable.hd();
        sirenFourRadio.IsChecked = siren == StringTable.hE();
        sirenFiveRadio.IsChecked = siren == StringTable.he();
        noSirenRadio.IsChecked = sirenOneRadio.IsChecked != true && sirenTwoRadio.IsChecked != true
            && sirenThreeRadio.IsChecked != true && sirenFourRadio.IsChecked != true
            && sirenFiveRadio.IsChecked != true;
        isLoading = false;
        UpdateFollowHint();
    }

    private void ApplyEditsToSelected()
    {
        if (selectedEntry == null || isLoading) return;
        selectedEntry.Name = nameTextBox.Text.Trim();
        selectedEntry.Folge = followTextBox.Text.Trim();
        // Reverse of ShowEntry's mapping: the first checked radio wins, and with none of the five
        // checked the siren gets the same value ShowEntry uses for a missing entry.
        selectedEntry.Sirene = sirenOneRadio.IsChecked == true ? StringTable.hc()
            : sirenTwoRadio.IsChecked == true ? StringTable.hD()
            : sirenThreeRadio.IsChecked == true ? StringTable.hd()
            : sirenFourRadio.IsChecked == true ? StringTable.hE()
            : sirenFiveRadio.IsChecked == true ? StringTable.he()
            : StringTable.GetCachedString20();
    }

    /// <summary>
    /// Nur ganze 5-stellige Codes sind zulässig.
    /// </summary>
    private void UpdateFollowHint()
    {
        string code = followTextBox.Text.Trim();
        // Valid means exactly five digits after trimming: "12345" passes, while "1234" and "12a45"
        // fail; play is enabled only for a valid code.
        bool isValid = code.Length == 5 && code.All(char.IsDigit);
        followHintText.Text = code.Length == 0 ? StringTable.hf() : isValid ? StringTable.hf() : (StringTable.hF());
        // The warning colour is used only for non-empty invalid input; empty input keeps the
        // neutral fixed RGB brush.
        followHintText.Foreground = code.Length > 0 && !isValid
            ? Brushes.OrangeRed
            : new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xA6));
        playButton.IsEnabled = isValid;
    }
    #endregion

    #region Eingaben
    private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // At this point selectedEntry still refers to the previously selected item, so its edits
        // are stored before ShowEntry overwrites the controls.
        ApplyEditsToSelected();
        entryListBox.Items.Refresh();
        this.ShowEntry(entryListBox.SelectedItem as Class.Fuenfton.FuenftonEintrag);
    }

    private void FollowTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects typed text if any of its characters is not a digit.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void FollowTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateFollowHint();
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        this.MoveSelected(-1);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        this.MoveSelected(1);
    }

    private void MoveSelected(int offset)
    {
        ApplyEditsToSelected();
        if (selectedEntry == null) return;
        int oldIndex = entries.IndexOf(selectedEntry);
        int newIndex = oldIndex + offset;
        // Moves past either end do nothing; with 3 entries, moving index 2 by +1 gives 3 >= 3 and
        // returns.
        if (oldIndex < 0 || newIndex < 0 || newIndex >= entries.Count) return;
        entries.Move(oldIndex, newIndex);
        entryListBox.SelectedIndex = newIndex;
        entryListBox.ScrollIntoView(entries[newIndex]);
    }

    private void AddEntry_Click(object sender, RoutedEventArgs e)
    {
        ApplyEditsToSelected();
        // Only the name gets a default; the other fields keep the defaults of FuenftonEintrag.
        var entry = new Class.Fuenfton.FuenftonEintrag { Name = StringTable.hG() };
        entries.Add(entry);
        // Selecting the new entry loads it into the controls; focusing and selecting the name lets
        // the user type over the default.
        entryListBox.SelectedItem = entry;
        nameTextBox.Focus();
        nameTextBox.SelectAll();
    }

    private void DeleteEntry_Click(object sender, RoutedEventArgs e)
    {
        if (selectedEntry == null) return;
        // Asks for confirmation, naming the entry; any answer other than Yes cancels the deletion.
        if (DarkMessageBox.Show(StringTable.GetCachedString205() + selectedEntry.NameAnzeige + StringTable.hg(), StringTable.hH(), DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Question, this)
            != DarkMessageBoxResult.Yes) return;
        entries.Remove(selectedEntry);
        // After removal, the first entry is selected; with none left, the details are cleared and
        // disabled.
        if (entries.Count > 0)
            entryListBox.SelectedIndex = 0;
        else
            this.ShowEntry(null);
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        ApplyEditsToSelected();
        if (selectedEntry == null) return;
        // Disabled during playback; the finally block recomputes the enabled state from the
        // sequence, even if PlayAsync throws.
        playButton.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the finally block needs because
            // it touches controls.
            await Class.Fuenfton.FuenftonPlayer.PlayAsync(selectedEntry).ConfigureAwait(true);
        }
        finally
        {
            UpdateFollowHint();
        }
    }

    private void SaveAll_Click(object sender, RoutedEventArgs e)
    {
        ApplyEditsToSelected();
        // Collects the display names of entries whose FolgeGueltig is false; the user can still
        // save them after confirming the warning.
        var invalidNames = entries.Where(entry => !entry.FolgeGueltig).Select(entry => entry.NameAnzeige).ToList();
        if (invalidNames.Count > 0 && DarkMessageBox.Show(
                StringTable.hh() + string.Join(StringTable.GetCachedString95(), invalidNames) + StringTable.hI(),
                StringTable.hH(), DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Warning, this)
            != DarkMessageBoxResult.Yes) return;

        // The store receives fresh clones, so further editing here does not change the saved
        // entries.
        Class.Fuenfton.FuenftonStore.Replace(entries.Select(Clone).ToList());
        entryListBox.Items.Refresh();
        // Only when both the server-client option and the server role are set is the new state
        // broadcast to clients.
        if (Class.Settings.UseServerClient && Class.Settings.Server)
            global::AlarmJobs.ClientRegistry.BroadcastState();
    }
    #endregion
}

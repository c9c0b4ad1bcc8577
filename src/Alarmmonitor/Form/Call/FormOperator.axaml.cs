/*
 * Lets the user pick one contact from a searchable list and hands back its name in GewaehlterName
 * when the dialog closes with DialogResult true. The constructor builds the full list once through
 * Kontakte and binds the filtered collection to the list. It then refilters on every search-box
 * change, and the arrow keys in the search box move the list selection. Anrufen and
 * CancelButton_Click set the result and close the window.
 */
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Styles;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alarmmonitor.Form.Call;

/// <summary>
/// Auswahldialog für einen Operator-Kontakt.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class FormOperator : Window
{
    public string? GewaehlterName { get; private set; }

    public sealed class ContactLine
    {
        public string Name { get; init; } = string.Empty;
        public string Gruppe { get; init; } = string.Empty;
        public string Suchtext { get; init; } = string.Empty;
    }

    /// <summary>
    /// Filled once in the constructor; Filtern only copies matching entries from here into
    /// _gefiltert, which is the collection the list shows.
    /// </summary>
    private readonly List<ContactLine> _komplett;
    private readonly ObservableCollection<ContactLine> _gefiltert = new();

    public FormOperator(string? preselection = null)
    {
        InitializeComponent();
        _komplett = Kontakte();
        contactList.ItemsSource = _gefiltert;

        searchBox.TextChanged += (s, e) => Filtern();

        // Shown only on clients; the text depends on whether ServerSubscribers already has
        // entries, the same test Kontakte uses to choose its source.
        if (CallNetwork.IsClient)
        {
            statusText.Text =
                CallNetwork.ServerSubscribers.Count > 0
                    ? "Kontakte werden vom Server geladen ..."
                    : "Kontaktliste wird vom Server abgefragt ...";
        }

        // The first pass with an empty search shows every contact and selects the first, so the
        // preselection below searches the complete list.
        Filtern();

        if (!string.IsNullOrWhiteSpace(preselection))
        {
            // Names are compared ignoring case; without a match the first-item selection made by
            // Filtern stays.
            var ziel = _gefiltert.FirstOrDefault(k =>
                string.Equals(k.Name, preselection, StringComparison.OrdinalIgnoreCase));
            if (ziel != null)
            {
                contactList.SelectedItem = ziel;
                contactList.ScrollIntoView(ziel);
            }
        }

        Loaded += (s, e) => searchBox.Focus();

        // Pfeiltasten wandern durch die Liste, während der Cursor im Suchfeld bleibt
        searchBox.PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Down && _gefiltert.Count > 0)
            {
                // Math.Min stops at the last entry; with no selection (index -1) Down selects
                // index 0. Handled keeps the TextBox from moving its caret.
                contactList.SelectedIndex = Math.Min(contactList.SelectedIndex + 1, _gefiltert.Count - 1);
                contactList.ScrollIntoView(contactList.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Up && _gefiltert.Count > 0)
            {
                // From index 0 or -1, Math.Max gives 0, so Up never leaves the first entry.
                contactList.SelectedIndex = Math.Max(contactList.SelectedIndex - 1, 0);
                contactList.ScrollIntoView(contactList.SelectedItem);
                e.Handled = true;
            }
        };
    }

    /// <summary>Client mit Serverliste bekommt die vom Server; sonst die lokale Zentrale-Liste.</summary>
    private static List<ContactLine> Kontakte()
    {
        // A client whose server list is still empty falls back to the local list.
        var basis = CallNetwork.IsClient && CallNetwork.ServerSubscribers.Count > 0
            ? CallNetwork.ServerSubscribers
            : Subscriber.SubscriberList;

        // Contacts with a blank name are dropped; for name "Meier" and group "RTW 1" the search
        // text becomes "meier rtw 1".
        return basis
            .Where(s => !string.IsNullOrWhiteSpace(s.DisplayName))
            .Select(s => new ContactLine
            {
                Name = s.DisplayName,
                Gruppe = s.DisplayGroup,
                Suchtext = (s.DisplayName + " " + s.DisplayGroup).ToLowerInvariant(),
            })
            .OrderBy(k => k.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void Filtern()
    {
        // For "mei rtw" a contact matches only if its search text contains both "mei" and "rtw",
        // in any order; an empty search returns _komplett unfiltered.
        var such = searchBox.Text.Trim().ToLowerInvariant();
        var treffer = such.Length == 0
            ? _komplett
            : _komplett.Where(k => such.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                       .All(teil => k.Suchtext.Contains(teil)))
                       .ToList();

        _gefiltert.Clear();
        foreach (var k in treffer) _gefiltert.Add(k);

        // Selects the first hit when nothing is selected, so OK works without clicking.
        if (_gefiltert.Count > 0 && contactList.SelectedItem == null)
            contactList.SelectedIndex = 0;
    }

    private void OperatorList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Anrufen();
    private void OkButton_Click(object sender, RoutedEventArgs e) => Anrufen();

    private void Anrufen()
    {
        // Without a selection a hint is shown and the dialog stays open.
        if (contactList.SelectedItem is not ContactLine ziel)
        {
            DarkMessageBox.Show(
                "Bitte wählen Sie einen Operator aus.",
                "Hinweis", DarkMessageBoxButtons.OK,
                DarkMessageBoxIcon.Info, this);
            return;
        }
        GewaehlterName = ziel.Name;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        GewaehlterName = null;
        DialogResult = false;
        Close();
    }
}

/*
 * Lets the user permanently delete portal contacts whose name starts with a search term, searching
 * only the portal inventory cached by BrivoZaContactSync from its last sync. OnAnzeigen filters
 * that inventory into the candidate list and enables the delete button only when something
 * matched. OnLoeschen takes that same list and, once the user confirms, passes it to
 * LoescheImPortal, refreshes displays and subscribers, and then reruns the search and status text.
 * The candidate list is the state the two handlers share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Form;
using Alarmmonitor.Form.Styles;

namespace Alarmmonitor.Form.SettingsUI;

/// <summary>
/// Endgültiges Löschen von Kontakten im Portal, gesucht über den Anfang des Namens
/// im zuletzt geladenen Portalbestand.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class FormBrivoZaCleanup : Window
{
    /// <summary>
    /// OnAnzeigen replaces this on every run, so a deletion acts on the last displayed result, even
    /// if the search box was edited since.
    /// </summary>
    private List<BrivoZaContactSync.PortalKontakt> kandidaten = new();

    public FormBrivoZaCleanup()
    {
        InitializeComponent();
        LadeBeschreibung();
    }

    private void LadeBeschreibung()
    {
        // With an empty inventory the text asks for a sync first. The timestamp is appended only
        // when LetzterPortalbestandVom has a value.
        var anzahl = BrivoZaContactSync.LetzterPortalbestand.Count;
        StatusText.Text = anzahl > 0
            ? "Portalbestand: " + anzahl + " Kontakte" + (BrivoZaContactSync.LetzterPortalbestandVom is { } am
                ? ", Abgleich vom " + am.ToString("dd.MM.yyyy HH:mm") + "."
                : ".")
            : "Portalbestand: noch nicht geladen. Führen Sie zuerst einen Abgleich aus, dann werden zum Löschen markierte Kontakte unter dem Brivoza angezeigt.";
    }

    private void OnAnzeigen(object sender, RoutedEventArgs e)
    {
        var suche = SearchTextBox.Text.Trim();

        // Everything is reset before the empty-input check, so a blank search leaves nothing
        // selected for deletion.
        ResultListBox.Items.Clear();
        kandidaten = new List<BrivoZaContactSync.PortalKontakt>();
        DeleteButton.IsEnabled = false;

        if (suche.Length == 0)
        {
            ResultTextBlock.Text = "Bitte einen Suchbegriff eingeben.";
            return;
        }

        // This is a case-insensitive prefix match on the name, so "ab" matches "Abteilung" but not
        // "Labor". Results are sorted by name.
        kandidaten = BrivoZaContactSync.LetzterPortalbestand
            .Where(k => k.Name.StartsWith(suche, StringComparison.OrdinalIgnoreCase))
            .OrderBy(k => k.Name)
            .ToList();

        foreach (var k in kandidaten)
        {
            // The key is cut for display only. A 12-character key shows its first 8 characters,
            // and shorter keys are shown whole.
            var gk = k.Key.Length > 8 ? k.Key[..8] : k.Key;
            ResultListBox.Items.Add(!string.IsNullOrWhiteSpace(k.Issi)
                ? $"{k.Name}  ·  Sprechgruppe {k.Issi}  ·  {gk}…"
                : $"{k.Name}  ·  {gk}…");
        }

        // Contacts that share a key count once. For example, keys A, A and B give 2, which selects
        // the third summary text.
        var gruppen = kandidaten.Select(k => k.Key).Distinct(StringComparer.Ordinal).Count();

        if (kandidaten.Count == 0)
        {
            ResultTextBlock.Text = "Kein Portalkontakt mit \"" + suche + "\" gefunden.";
        }
        else if (gruppen == kandidaten.Count)
        {
            ResultTextBlock.Text = $"{kandidaten.Count} Kontakt(e) mit \"{suche}\" gefunden.";
        }
        else
        {
            ResultTextBlock.Text = $"{kandidaten.Count} Kontakt(e) mit \"{suche}\" gefunden · "
                                   + $"davon {gruppen} verschiedene Eintrag(e).";
        }

        DeleteButton.IsEnabled = kandidaten.Count > 0;
    }

    private void OnLoeschen(object sender, RoutedEventArgs e)
    {
        // This guards against a click made before any successful search.
        if (kandidaten.Count == 0) return;

        var gruppen = kandidaten.Select(k => k.Key).Distinct(StringComparer.Ordinal).Count();

        // At most 10 names are listed. With 13 candidates the list shows 10 lines plus "… und 3
        // weitere".
        var beispiele = string.Join(Environment.NewLine,
            kandidaten.Take(10).Select(k => "• " + k.Name));
        if (kandidaten.Count > 10) beispiele += Environment.NewLine + "… und " + (kandidaten.Count - 10) + " weitere";
        // The duplicate note appears only when at least one key repeats among the candidates.
        var hinweisMehrfach = gruppen < kandidaten.Count
            ? Environment.NewLine + Environment.NewLine + $"({kandidaten.Count} Kontakt(e), {gruppen} verschiedene Eintrag(e))"
              + " Mehrfach vorhandene Einträge werden alle gelöscht."
            : "";

        if (DarkMessageBox.Show(
                $"{kandidaten.Count} Kontakt(e) im Portal endgültig löschen?" +
                Environment.NewLine + Environment.NewLine + beispiele +
                hinweisMehrfach +
                Environment.NewLine + Environment.NewLine +
                "Auf dem Brivoza in Portal wird auch die zugehörige Sprechgruppe entfernt. Disponierte Gruppenmitglieder werden aufgeräumt.\n\n" +
                "Der Vorgang lässt sich nicht rückgängig machen (anders als der Aus-/Einblenden-Schalter).",
                "Kontakte löschen",
                DarkMessageBoxButtons.YesNo, DarkMessageBoxIcon.Warning, this)
            != DarkMessageBoxResult.Yes)
        {
            return;
        }

        // The returned count can be lower than the number of candidates. In that case the closing
        // dialog reports both numbers.
        var geloescht = BrivoZaContactSync.LoescheImPortal(kandidaten);
        FormMonitor.RebuildDisplays();
        FormSubscriber.RaiseSubscriberSaved();

        BrivoZaContactSync.TriggerSoon();

        DarkMessageBox.Show(
            $"{geloescht} Kontakt(e) im Portal gelöscht." +
            " Der Portalbestand wird beim nächsten Abgleich aktualisiert." +
            (geloescht < kandidaten.Count
                ? Environment.NewLine + Environment.NewLine +
                  $"{kandidaten.Count} Kandidaten gefunden, " +
                  $"{geloescht} davon über die API gelöscht."
                : ""),
            "Kontakte löschen",
            DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);

        // Anzeige und Portalstand neu laden, damit sichtbar ist, was noch da ist.
        OnAnzeigen(sender, e);
        // This refreshes the count and timestamp line from the cached inventory after the list has
        // been rebuilt.
        LadeBeschreibung();
    }
}

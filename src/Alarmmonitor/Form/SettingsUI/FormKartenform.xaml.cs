namespace Alarmmonitor.Form.SettingsUI;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Maps;
using Alarmmonitor.Form.Call;
using Alarmmonitor.Form.Styles;
using Localization;

/// <summary>
/// Dialog zum Bearbeiten und Löschen einer Kartenform
/// </summary>
/// <remarks>
/// Liefert <see cref="Form"/> bzw. <see cref="Geaendert"/> ausgewertet und persistiert
/// die Form bereits selbst über <see cref="LagekarteSpeicher"/>.
/// </remarks>
[SupportedOSPlatform("windows")]
public partial class FormKartenform : Window
{
    /// <summary>
    /// Die bearbeitete Kopie — nur bei <see cref="Geaendert"/> vom Aufrufer zu übernehmen
    /// </summary>
    public Kartenform Form => this.kartenform;
    private readonly Kartenform kartenform;
    private bool bereit;

    /// <summary>
    /// Wurde gespeichert oder gelöscht? (Auswerten nach <see cref="Window.ShowDialog"/>)
    /// </summary>
    public bool Geaendert { get; private set; }

    /// <summary>
    /// Erstellt den Formen-Dialog
    /// </summary>
    /// <param name="form">Bestehende Form oder Vorlage</param>
    /// <param name="vorgabeEinsatz">
    /// Einsatznummer zum Verknüpfen, falls die Form noch keine hat — leer = keine Vorgabe
    /// </param>
    public FormKartenform(Kartenform form, string vorgabeEinsatz = null)
    {
        this.InitializeComponent();
        // The dialog edits only a copy, so Cancel or closing the window leaves the caller's object
        // unchanged. The TextChanged handlers write into this copy as the user types.
        this.kartenform = form.Kopie();

        this.Title = $"{this.kartenform.Art}{StringTable.IO()}";

        this.nameBox.Text = this.kartenform.Name;
        this.descriptionBox.Text = this.kartenform.Beschreibung;
        this.colorBox.Text = this.kartenform.Farbe;

        this.radiusBox.Text = this.kartenform.RadiusMeter.ToString(StringTable.Io(), CultureInfo.CurrentCulture);
        this.directionBox.Text = this.kartenform.RichtungGrad.ToString(StringTable.Io(), CultureInfo.CurrentCulture);
        this.openingBox.Text = this.kartenform.OeffnungGrad.ToString(StringTable.Io(), CultureInfo.CurrentCulture);

        // Deckkraft auf das 5 %-Raster des Sliders runden
        this.opacitySlider.Value = Math.Round(
            Math.Clamp(this.kartenform.Deckkraft, 0, 0.8) * 100 / 5) * 5;
        // Subscribed only after the initial Value is set, so loading does not raise the handler.
        // The label is updated once by the next call.
        this.opacitySlider.ValueChanged += this.Sl_deckkraft_Changed;
        this.Dl_deckkraftAnzeige();

        // Gueltig-Werte — fehlender Wert = ewige Form
        this.untilDateBox.Text = this.kartenform.GueltigBis?.ToString(StringTable.GetCachedString30()) ?? StringTable.GetCachedString20();
        this.untilTimeBox.Text = this.kartenform.GueltigBis?.ToString(StringTable.GetCachedString320()) ?? StringTable.GetCachedString20();
        this.untilDateBox.LostFocus += this.Tx_datum_LostFocus;
        this.untilTimeBox.LostFocus += this.Tx_zeit_LostFocus;

        // Maße-Panels je nach Art der Form ein-/ausblenden
        var art = this.kartenform.Art;
        // The radius panel serves two kinds of shape, while direction and opening belong to only
        // one of them.
        this.primaryPanel.Visibility = art == StringTable.IP() || art == StringTable.Ip()
            ? Visibility.Visible
            : Visibility.Collapsed;
        this.secondaryPanel.Visibility = art == StringTable.Ip()
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Einsatz-Auswahl mit den letzten Alarmen (Alarmliste juengste zuerst)
        this.Dl_einsatzFuellen(vorgabeEinsatz);

        // Set only after every field is filled, so the TextChanged events from the assignments
        // above do not reach Dl_maß. The figure is then drawn once, explicitly, from the loaded
        // values.
        this.bereit = true;
        this.Dl_masseAnzeige();
    }

    /// <summary>
    /// Füllt die Einsatz-Auswahl mit den letzten Alarmen
    /// </summary>
    /// <remarks>
    /// Erster Eintrag = keine Verknüpfung. Steht die gespeicherte oder vorgegebene
    /// Einsatznummer nicht in der Alarmliste, wird sie als eigener Eintrag ergänzt;
    /// die passende Nummer wird vorselektiert.
    /// </remarks>
    /// <param name="vorgabeEinsatz">Vorgegebene Einsatznummer</param>
    private void Dl_einsatzFuellen(string vorgabeEinsatz)
    {
        var vorschlaege = new List<CallChoice>
        {
            new(null, StringTable.IQ())
        };
        // A failure to load the alarm list is only logged. The dialog still opens with the no-link
        // entry and any stored number.
        try
        {
            // Juengste zuerst
            vorschlaege.AddRange(AlarmService.LoadAlarmList()
                .OrderByDescending(a => a.Datum)
                .Select(a => new CallChoice(a.Einsatznummer,
                    $"{a.Einsatznummer}{StringTable.GetCachedString52()}{a.Stichwort}{StringTable.GetCachedString52()}{a.Ort}"
                        .TrimEnd(' ', '·'))));
        }
        catch (Exception ex)
        {
            Log.AddLine($"{StringTable.Iq()}{ex.Message}", Log.Mode.most, StringTable.GetCachedString82(),
                null, null, default(TimeSpan), null, StringTable.IR(), StringTable.Ir());
        }

        // Gespeicherte oder vorgegebene Nummer, die nicht (mehr) in der Liste steht, ergänzen
        var auswahl = this.kartenform.Einsatznummer ?? vorgabeEinsatz;
        // Inserting at index 1 keeps the no-link entry first. Matching is ordinal string equality.
        if (!string.IsNullOrWhiteSpace(auswahl) && vorschlaege.All(v => v.CallNumber != auswahl))
            vorschlaege.Insert(1, new CallChoice(auswahl, $"{auswahl}{StringTable.IS()}"));

        this.callComboBox.ItemsSource = vorschlaege;
        this.callComboBox.DisplayMemberPath = StringTable.Is();
        // When auswahl is null, the match is the no-link entry, whose number is also null.
        this.callComboBox.SelectedItem = vorschlaege.FirstOrDefault(v => v.CallNumber == auswahl)
            ?? vorschlaege[0];
    }

    /// <summary>Farbvorschau nach manueller Eingabe</summary>
    private void Dl_farbeText_Changed(object sender, TextChangedEventArgs e)
    {
        // The text goes into the copy on every keystroke. The preview changes only when SkiaSharp
        // can parse it, otherwise it keeps the last colour, and alpha is ignored.
        this.kartenform.Farbe = (this.colorBox.Text ?? StringTable.GetCachedString20()).Trim();
        if (SkiaSharp.SKColor.TryParse(this.kartenform.Farbe, out var farbe))
            this.colorPreviewBorder.Background = new SolidColorBrush(
                Color.FromRgb(farbe.Red, farbe.Green, farbe.Blue));
    }

    /// <summary>Farbauswahl über den Farbwähler</summary>
    private void Dl_farbe_Auswahl(object sender, RoutedEventArgs e)
    {
        var neu = Alarmmonitor.Form.Styles.ColorPickerWindow.PickHex(
            string.IsNullOrWhiteSpace(this.colorBox.Text) ? StringTable.hW() : this.colorBox.Text, this);
        // Null means the picker was cancelled and the current text stays.
        if (neu is not null) this.colorBox.Text = neu;
    }

    /// <summary>Ziehen am Deckkraft-Slider → Kennzahl aktualisiert (Wert gespeichert wird im Speichern)</summary>
    private void Sl_deckkraft_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) =>
        this.Dl_deckkraftAnzeige();

    private void Dl_maß(object sender, TextChangedEventArgs e)
    {
        if (!this.bereit) return; // während InitializeComponent feuern die TextChanged-Events schon
        this.Dl_maßLesen();
        this.Dl_masseAnzeige();
    }

    /// <summary>Zahl nach aktueller oder invarianter Kultur lesen</summary>
    private static bool Dl_zahlOk(string text, out double zahl) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out zahl)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out zahl);

    /// <summary>Eingabefelder mit ihren Parser-Regeln in die Kopie zurücklesen</summary>
    private void Dl_maßLesen()
    {
        // A radius that does not parse, or is zero or negative, is ignored and the last valid
        // value stays in the copy.
        if (Dl_zahlOk(this.radiusBox.Text, out var radius) && radius > 0) this.kartenform.RadiusMeter = radius;
        if (Dl_zahlOk(this.directionBox.Text, out var richtung))
            this.kartenform.RichtungGrad = (richtung % 360 + 360) % 360;
        if (Dl_zahlOk(this.openingBox.Text, out var oeffnung))
            this.kartenform.OeffnungGrad = Math.Clamp(oeffnung, 1, 360);
    }

    /// <summary>Abgeleitete Kennzahl zur gezeichneten Form</summary>
    private void Dl_masseAnzeige() =>
        this.massLabel.Text = Alarmmonitor.Class.Maps.Kartengeometrie.MasseText(this.kartenform);

    /// <summary>Kennzahl neben dem Deckkraft-Slider aktualisieren</summary>
    private void Dl_deckkraftAnzeige() =>
        this.opacityLabel.Text = opacitySlider.Value > 0
            ? $"{opacitySlider.Value.ToString(StringTable.Io(), CultureInfo.CurrentCulture)}{StringTable.IT()}"
            : StringTable.It();

    /// <summary>"Gültig-bis"-Felder leeren = ewige Form</summary>
    private void Bu_unbefristet_Click(object sender, RoutedEventArgs e)
    {
        this.untilDateBox.Text = StringTable.GetCachedString20();
        this.untilTimeBox.Text = StringTable.GetCachedString20();
    }

    /// <summary>
    /// "Gültig-bis"-Felder in einen DateTime lesen — <c>false</c> bei Parse-Fehler
    /// (Dialog bleibt offen, Fokus liegt im beanstandeten Feld)
    /// </summary>
    /// <remarks>
    /// Beide Felder leer = ewige Form (<c>null</c>). Nur Datum = bis einschließlich
    /// 23:59:59 des Tages.
    /// </remarks>
    private bool Dl_gueltigBisLesen(out DateTime? bis)
    {
        bis = null;
        var datumText = (this.untilDateBox.Text ?? StringTable.GetCachedString20()).Trim();
        var zeitText = (this.untilTimeBox.Text ?? StringTable.GetCachedString20()).Trim();

        if (datumText.Length == 0 && zeitText.Length == 0) return true; // offen = ewige Form
        if (datumText.Length == 0)
        {
            DarkMessageBox.Show(StringTable.IU(),
                StringTable.Iu(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
            this.untilDateBox.Focus();
            return false;
        }

        // Datum-Eingabehilfe anwenden
        this.untilDateBox.Text = Class.Functions.FormatDate(datumText);
        if (!Class.Functions.TryParseDate(this.untilDateBox.Text, out var bisDatum))
        {
            DarkMessageBox.Show(StringTable.IV(),
                StringTable.Iu(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
            this.untilDateBox.Focus();
            return false;
        }

        // Uhrzeit ist optional: fehlt sie, ist der letzte Tag bis einschließlich 23:59:59 gemeint
        if (zeitText.Length == 0)
        {
            // With a date only, the next midnight minus one second means 23:59:59 of that day. The
            // time box is filled with it so the user sees the implied time.
            bis = bisDatum.Date.AddDays(1).AddSeconds(-1);
            this.untilTimeBox.Text = bis.Value.ToString(StringTable.GetCachedString320());
            return true;
        }

        this.untilTimeBox.Text = Class.Functions.FormatTime(zeitText, true);
        if (!Class.Functions.TryParseTime(this.untilTimeBox.Text, out var bisZeit, true))
        {
            DarkMessageBox.Show(StringTable.Iv(),
                StringTable.Iu(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Info, this);
            this.untilTimeBox.Focus();
            return false;
        }

        // Date at midnight plus the parsed time of day.
        bis = bisDatum.Date + bisZeit;
        return true;
    }

    /// <summary>
    /// Übernimmt die Eingaben in die Kopie, persistiert sie selbst
    /// über <see cref="LagekarteSpeicher"/> und schließt den Dialog mit <c>true</c>.
    /// </summary>
    private void Bu_speichern_Click(object sender, RoutedEventArgs e)
    {
        this.Dl_maßLesen();
        // If the validity fields are invalid, nothing is saved and the dialog stays open. The
        // measurements read just before remain in the copy.
        if (!this.Dl_gueltigBisLesen(out var gueltigBis)) return;
        this.kartenform.GueltigBis = gueltigBis;
        this.kartenform.Name = (this.nameBox.Text ?? StringTable.GetCachedString20()).Trim();
        this.kartenform.Beschreibung = this.descriptionBox.Text ?? StringTable.GetCachedString20();
        // Hex direkt aus dem Textfeld (nur getrimmt), Deckkraft 0–100 % → 0–1
        this.kartenform.Farbe = (this.colorBox.Text ?? StringTable.GetCachedString20()).Trim();
        // The slider works in percent and the shape stores a fraction, so 35 becomes 0.35.
        this.kartenform.Deckkraft = opacitySlider.Value / 100;
        this.kartenform.Einsatznummer = (this.callComboBox.SelectedItem as CallChoice)?.CallNumber;
        // Persisting happens before Geaendert and DialogResult are set, so a throwing save leaves
        // the dialog open and unchanged.
        LagekarteSpeicher.FormSichern(this.kartenform);

        this.Geaendert = true;
        this.DialogResult = true;
        this.Close();
    }

    /// <summary>Form nach Bestätigung löschen</summary>
    private void Bu_loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (DarkMessageBox.Show(StringTable.GetCachedString205() + this.kartenform.Anzeige +
                StringTable.Ik(), StringTable.Iu(), DarkMessageBoxButtons.YesNo,
                DarkMessageBoxIcon.Question, this) !=
            Alarmmonitor.Form.Styles.DarkMessageBoxResult.Yes) return;

        // Deletion goes by Id alone; none of the edited field values are used.
        LagekarteSpeicher.FormLoeschen(this.kartenform.Id);

        this.Geaendert = true;
        this.DialogResult = true;
        this.Close();
    }

    /// <summary>Ohne Änderungen schließen</summary>
    private void Bu_abbrechen_Click(object sender, RoutedEventArgs e)
    {
        // Geaendert stays false here, so the caller discards the copy.
        this.DialogResult = false;
        this.Close();
    }

    /// <summary>Einsatz-Vorschlag mit Anzeige-Text</summary>
    private sealed class CallChoice
    {
        public CallChoice(string nummer, string txt)
        {
            this.CallNumber = nummer;
            this.Txt = txt;
        }

        public string CallNumber { get; }

        public string Txt { get; }
    }

    /// <summary>Datums-Eingabehilfe beim Verlassen des Feldes (nur bei Inhalt)</summary>
    private void Tx_datum_LostFocus(object sender, RoutedEventArgs e)
    {
        // Empty boxes are left alone so that "both empty" still means no expiry.
        if (!string.IsNullOrWhiteSpace(this.untilDateBox.Text))
            this.untilDateBox.Text = Class.Functions.FormatDate(this.untilDateBox.Text);
    }

    /// <summary>Zeit-Eingabehilfe beim Verlassen des Feldes (nur bei Inhalt)</summary>
    private void Tx_zeit_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(this.untilTimeBox.Text))
            this.untilTimeBox.Text = Class.Functions.FormatTime(
                this.untilTimeBox.Text, true);
    }
}

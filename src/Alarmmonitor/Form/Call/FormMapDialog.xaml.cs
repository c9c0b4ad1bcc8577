/*
 * Shows a map window with the stored markers and shapes from LagekarteSpeicher, optional layers
 * for open calls, recent alarms and recently positioned subscribers, and an optional red focus
 * marker. Neuzeichnen rebuilds the whole marker list each time. It runs on load, on a layer
 * toggle, after a confirmed edit, each minute and when LagekarteSync reports a finished sync.
 * Abgleichen starts the sync on load, each minute and by button, and shows the outcome in the
 * status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Maps;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Controls;
using Alarmmonitor.Form.SettingsUI;
using SkiaSharp;

namespace Alarmmonitor.Form.Call;

/// <summary>
/// Das Kartenfenster: Lagekarte mit Markern und Formen (Bearbeiten in FormKartenmarker und
/// FormKartenform, Abgleich über LagekarteSync), Einsätze, Alarme und Einsatzmittel als Ebenen,
/// und ein hervorgehobener Punkt, auf den der Monitor, die Gerätestatus- und die Alarmliste zeigen.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class FormMapDialog : Window
{
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Set by FocusOn and added to every later redraw until FocusOn replaces it.
    /// </summary>
    private StaticMapControl.MapMarker? fokus;

    public FormMapDialog()
    {
        InitializeComponent();
        WindowPlacement.Apply(this, Settings.LocationMap, Settings.SizeMap);
        CallsBox.IsChecked = Settings.MapLayerCallsVisible;
        AlarmsBox.IsChecked = Settings.MapLayerAlarmsVisible;
        ResourcesBox.IsChecked = Settings.MapLayerResourcesVisible;
        LabelsBox.IsChecked = Settings.MapShowLabels;
        Map.ShowLabels = Settings.MapShowLabels;
        Map.SetCenter(Settings.RouteHomeLat, Settings.RouteHomeLon, Settings.RouteHomeZoom);

        // Only markers tagged with a stored Kartenmarker open the editor, so clicking a call,
        // alarm or subscriber marker does nothing here.
        Map.MarkerClicked += (_, m) => { if (m.Tag is Kartenmarker km) MarkerBearbeiten(km, null, null); };
        // A right click on the map opens the editor for a new marker at that point.
        Map.MapRightClicked += (_, p) => MarkerBearbeiten(null, p.Lat, p.Lon);
        Map.FormGezeichnet += (_, f) => FormBearbeiten(f);
        Map.FormRightClicked += (_, f) => FormBearbeiten(f);
        Map.FormClicked += (_, f) => Map.HervorgehobeneForm = f.Id;
        Map.LeerflaecheAngeklickt += (_, _) => Map.HervorgehobeneForm = null;
        Map.GrenzeErkannt += (_, g) => StatusText.Text = g?.Anzeige ?? "";

        // The event is static, so the handler is removed again on Closed; otherwise the closed
        // window would still be redrawn after every sync.
        LagekarteSync.Abgeglichen += Abgeglichen;
        // Every minute the other workstations' changes are fetched and positions redrawn.
        timer.Tick += async (_, _) =>
        {
            // The redraw runs before the awaited sync, so positions update even when the sync is
            // skipped. A finished sync redraws again through Abgeglichen.
            Neuzeichnen();
            await Abgleichen();
        };
        Loaded += async (_, _) =>
        {
            Neuzeichnen();
            timer.Start();
            await Abgleichen();
        };
        Closing += (_, _) =>
        {
            Settings.LocationMap = WindowPlacement.FormatPair(Left, Top);
            Settings.SizeMap = WindowPlacement.FormatPair(Width, Height);
        };
        Closed += (_, _) =>
        {
            timer.Stop();
            LagekarteSync.Abgeglichen -= Abgeglichen;
        };
    }

    /// <summary>Zentriert die Karte, der Zoom bleibt.</summary>
    public void CenterOn(double lat, double lon)
    {
        Neuzeichnen();
        Map.SetCenter(lat, lon, Map.Zoom);
    }

    /// <summary>Zentriert auf einen Punkt und hebt ihn mit Titel und angehefteter Info hervor.</summary>
    public void FocusOn(double lat, double lon, string title, string? info, int zoom)
    {
        // The info is pinned open only when there is info text; a blank info gives an ordinary
        // marker.
        fokus = new StaticMapControl.MapMarker
        {
            Lat = lat, Lon = lon, Title = title, Info = info, Pinned = !string.IsNullOrWhiteSpace(info), Color = SKColors.Red
        };
        Neuzeichnen();
        Map.SetCenter(lat, lon, zoom);
    }

    private void Neuzeichnen()
    {
        // Only shapes whose Gilt flag is set are drawn.
        Map.SetFormen(LagekarteSpeicher.Formen.Where(f => f.Gilt));
        var marker = LagekarteSpeicher.Marker.Select(m => new StaticMapControl.MapMarker
        {
            Lat = m.Lat, Lon = m.Lon, Title = m.Anzeige, Info = m.Beschreibung, Symbol = m.Symbol, Color = Kartensymbole.FarbeVon(m), Tag = m
        }).ToList();
        // Open calls need both coordinates of their address, and this layer has no age limit.
        if (CallsBox.IsChecked == true)
        {
            marker.AddRange(AlarmService.LoadAlarmList().Where(a => a.Adresse?.Lat != null && a.Adresse.Lng != null).Select(a => new StaticMapControl.MapMarker
            {
                Lat = a.Adresse!.Lat!.Value, Lon = a.Adresse.Lng!.Value, Title = a.Einsatznummer + " " + a.Stichwort, Info = a.Meldebild,
                Color = SKColors.OrangeRed, Tag = a
            }));
        }
        // The same cut-off applies to alarms and subscriber positions. With MapMaxDataAgeMinutes
        // at 60 at 14:00, anything stamped before 13:00 is left out.
        DateTime ab = DateTime.Now.AddMinutes(-Settings.MapMaxDataAgeMinutes);
        if (AlarmsBox.IsChecked == true)
        {
            // ToList copies the repository's alarms first, so the filter runs over a snapshot
            // instead of the live collection.
            marker.AddRange(AlarmRepository.Alarms.ToList().Where(a => a.Latitude != null && a.Longitude != null && a.DateTimeAlarm >= ab).Select(a => new StaticMapControl.MapMarker
            {
                Lat = a.Latitude!.Value, Lon = a.Longitude!.Value, Title = a.DisplayStichwort, Info = a.Meldebild, Color = SKColors.Red, Tag = a
            }));
        }
        if (ResourcesBox.IsChecked == true)
        {
            marker.AddRange(Subscriber.SubscriberList.ToList().Where(s => FormMonitor.HasLastPosition(s) && s._LastPositionTimestamp >= ab).Select(s => new StaticMapControl.MapMarker
            {
                Lat = s._LastLat, Lon = s._LastLng, Title = s._Name, Color = new SKColor(30, 136, 229), Tag = s
            }));
        }
        // The focus marker is appended after all layers.
        if (fokus != null) marker.Add(fokus);
        Map.SetMarkers(marker);
    }

    private async System.Threading.Tasks.Task Abgleichen()
    {
        // A non-null reason from WarumNicht is shown instead, and SyncNow is not called.
        if (LagekarteSync.WarumNicht() is string grund)
        {
            StatusText.Text = grund;
            return;
        }
        bool ok = await LagekarteSync.SyncNow();
        StatusText.Text = ok ? "Abgeglichen " + LagekarteSync.LetzterAbgleich?.ToString("HH:mm") : LagekarteSync.LetzterFehler;
    }

    /// <summary>
    /// BeginInvoke queues the redraw on this window's dispatcher, so it runs on the UI thread
    /// whichever thread raises the event.
    /// </summary>
    private void Abgeglichen() => Dispatcher.BeginInvoke(new Action(Neuzeichnen));

    private void MarkerBearbeiten(Kartenmarker? marker, double? lat, double? lon)
    {
        var dialog = new FormKartenmarker(marker, lat, lon) { Owner = this };
        // A null marker with coordinates means a new marker at that point. The map is redrawn only
        // when the dialog is confirmed and reports a change.
        if (dialog.ShowDialog() == true && dialog.Geaendert) Neuzeichnen();
    }

    private void FormBearbeiten(Kartenform form)
    {
        var dialog = new FormKartenform(form, Map.ZeichenEinsatz) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Geaendert) Neuzeichnen();
    }

    private void NeuerMarker_Click(object sender, RoutedEventArgs e) => MarkerBearbeiten(null, Map.CenterLat, Map.CenterLon);

    private void Werkzeug_Click(object sender, RoutedEventArgs e)
    {
        // Drawn shapes are linked to the running alarm by default.
        Map.ZeichenEinsatz = AlarmManager.GetCurrentAlarm()?.Einsatznummer;
        // The clicked element's Tag must name a Kartenwerkzeug member; Enum.Parse throws for any
        // other text.
        Map.Werkzeug = Enum.Parse<StaticMapControl.Kartenwerkzeug>((string)((FrameworkElement)sender).Tag);
    }

    private void Grenzen_Click(object sender, RoutedEventArgs e) => Map.GrenzenErkennung = BoundaryBox.IsChecked == true;

    private void GrenzeUebernehmen_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until boundary detection has found an area. A found area is turned into a
        // shape and opened in the shape editor.
        if (Map.ErkanntesGebiet != null) FormBearbeiten(Map.ErkanntesGebiet.AlsForm());
    }

    private void Ebene_Click(object sender, RoutedEventArgs e)
    {
        // All four check boxes are saved together, whichever one was clicked, and then the map is
        // redrawn.
        Settings.MapLayerCallsVisible = CallsBox.IsChecked == true;
        Settings.MapLayerAlarmsVisible = AlarmsBox.IsChecked == true;
        Settings.MapLayerResourcesVisible = ResourcesBox.IsChecked == true;
        Settings.MapShowLabels = Map.ShowLabels = LabelsBox.IsChecked == true;
        Neuzeichnen();
    }

    private async void Abgleichen_Click(object sender, RoutedEventArgs e) => await Abgleichen();
}

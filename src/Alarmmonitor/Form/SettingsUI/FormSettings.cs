using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Maps;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form.Actions;

namespace Alarmmonitor.Form.SettingsUI
{
    /// <summary>
    /// The settings editor (Program --print-params, or inside the monitor from its options menu): one button
    /// per settings window, each opening it.
    /// With --config=NAME it edits the settings of the remote monitor NAME (RemoteEditContext):
    /// "Änderungen übertragen" hands them over (exit code 10), closing without it discards them (11).
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class FormSettings : Window
    {
        private readonly WrapPanel _entries = new() { Margin = new Thickness(8) };
        /// <summary>The about window only hides on closing, so one instance is shown again.</summary>
        private FormAbout? _about;

        public FormSettings(string configArg)
        {
            Title = "Einstellungen";
            Width = 580;
            Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Add("Allgemein", () => new FormMiscSettings());
            Add("Alarmdaten", () => new FormAlarmDataSettings());
            Add("Protokollierung", () => new FormLoggingSettings());
            Add("Auslöser", () => new FormTrigger());
            Add("AAO", () => new FormSettingsAAO());
            Add("Fahrzeugtableau", () => FormMonitor.FrmVehicleTableau);
            Add("Kontakte", () => FormMonitor.ShowSubscriberWindow());
            Add("Qualifikationen", () => new FormQualification());
            Add("Gruppen", () => FormMonitor.FrmGroups);
            Add("TETRA-Gruppen", () => new FormTetraGroups());
            Add("GSSI-Verwaltung", () => new FormGSSIAdministration());
            Add("Zugangsschlüssel", () => FormMonitor.FrmAccessKeys);
            Add("Schnittstellen", () => new FormSerialSettings());
            Add("Fünfton", () => new FormFuenfton());
            Add("Haussteuerung", () => FormMonitor.FrmSettingsHouseControl);
            Add("Bildschirme", () => new FormScreens());
            Add("Textvorlagen", () => new FormTextTemplates());
            Add("Kalender (ICS-Adresse)", () => Dialog(new FormIcsUrl()));
            Add("Wetterstation", () => FormMonitor.FrmWeatherSettings);
            Add("Alarmportal", () => new FormBrivoZaSettings());
            Add("Florix", () => new FormFlorixSettings());
            Add("Telegram", () => new FormTelegramSettings());
            Add("Aktionen: auslösen dürfen", () => ActionPermissions(PermissionType.ActionPermissions));
            Add("Aktionen: empfangen", () => ActionPermissions(PermissionType.ActionPermissions2));
            Add("Aktionen: API-Schlüssel", () => ActionPermissions(PermissionType.ApiActionPermissions));
            Add("Lagekarte: Formen und Marker", Lagekarte);
            Add("Alarmquellen simulieren", () => new FormAlarmSimulation());
            Add("Updates", () => new FormUpdateSettings());
            Add("VPN", () => new FormVpnSettings());
            Add("Import / Export", () => new FormSettingsImportExport());
            Add("Lizenz", () => new FormLicense());
            Add("Info", () => _about ??= new FormAbout());

            var panel = new DockPanel();
            if (!string.IsNullOrEmpty(configArg))
            {
                RemoteEditContext.Activate(configArg);
                Title += " – " + configArg;
                var transfer = new Button { Content = "Änderungen übertragen", Margin = new Thickness(12), Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Right };
                transfer.Click += (_, _) =>
                {
                    RemoteEditContext.TransferOnClose = true;
                    Close();
                };
                DockPanel.SetDock(transfer, Dock.Bottom);
                panel.Children.Add(transfer);
            }
            panel.Children.Add(new ScrollViewer { Content = _entries });
            Content = panel;
        }

        private void Add(string text, Func<Window?> open)
        {
            var button = new Button { Content = text, Width = 260, Margin = new Thickness(4), Padding = new Thickness(6, 4, 6, 4) };
            button.Click += (_, _) =>
            {
                Window? window = open();
                if (window == null) return;
                window.Owner = this;
                window.Show();
            };
            _entries.Children.Add(button);
        }

        /// <summary>The rights of one action: the action is picked first.</summary>
        private Window? ActionPermissions(PermissionType type)
        {
            var select = new FormSelectAction { Owner = this };
            return select.ShowDialog() == true && select.SelectedAction != null ? Dialog(new FormActionPermissions(select.SelectedAction, type)) : null;
        }

        /// <summary>A window that closes itself with a DialogResult opens as a dialog; nothing is left to show.</summary>
        private Window? Dialog(Window window)
        {
            window.Owner = this;
            window.ShowDialog();
            return null;
        }

        /// <summary>The shapes and markers of the situation map: a double click edits one, "Neuer Marker" adds one.</summary>
        private Window Lagekarte()
        {
            var window = new Window { Title = "Lagekarte", Width = 420, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var list = new ListBox { DisplayMemberPath = nameof(Kartenform.Anzeige) };
            void Fill() => list.ItemsSource = LagekarteSpeicher.Formen.Cast<object>().Concat(LagekarteSpeicher.Marker).ToList();
            void Edit(Window dialog)
            {
                dialog.Owner = window;
                dialog.ShowDialog();
                Fill();
            }
            list.MouseDoubleClick += (_, _) =>
            {
                if (list.SelectedItem is Kartenform form) Edit(new FormKartenform(form));
                else if (list.SelectedItem is Kartenmarker marker) Edit(new FormKartenmarker(marker));
            };
            var add = new Button { Content = "Neuer Marker", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Right };
            add.Click += (_, _) => Edit(new FormKartenmarker(null));
            var panel = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(add, Dock.Bottom);
            panel.Children.Add(add);
            panel.Children.Add(list);
            window.Content = panel;
            Fill();
            return window;
        }
    }
}

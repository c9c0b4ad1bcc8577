using System.Windows;
using System.Windows.Controls;

namespace Alarmmonitor.Form.SettingsUI
{
    /// <summary>Haftungsausschluss, aus dem Info-Fenster geöffnet.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class FormDisclaimer : Window
    {
        private const string Text =
            "Dieses Programm wird ohne jede Gewähr bereitgestellt. Es ersetzt keine vorgeschriebene " +
            "Alarmierungs- oder Kommunikationstechnik und keine Prüfung durch die Einsatzkräfte.\n\n" +
            "Für die Vollständigkeit, Richtigkeit und rechtzeitige Zustellung angezeigter oder " +
            "weitergeleiteter Alarme, Nachrichten und Daten wird keine Haftung übernommen. " +
            "Der Betreiber ist für Einrichtung, Test und Betrieb selbst verantwortlich.";

        public FormDisclaimer()
        {
            Title = "Disclaimer";
            Width = 520;
            Height = 300;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = new TextBox { Text = Text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), BorderThickness = new Thickness(0) };
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Form.SettingsUI;

/// <summary>
/// Assigns each subscriber its Florix ID (Subscriber.florix_id), the key under which the Florix
/// data of that person is looked up. Save writes the subscriber file.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class FormFlorixMapping : Window
{
    private sealed class Row
    {
        public Row(Subscriber sub) { Sub = sub; FlorixId = sub.florix_id ?? ""; }
        public Subscriber Sub { get; }
        public string Name => Sub.DisplayName;
        public int Issi => Sub._Issi;
        public string FlorixId { get; set; }
    }

    public FormFlorixMapping()
    {
        Title = "Florix-Zuordnung";
        Width = 520;
        Height = 600;

        var rows = Subscriber.SubscriberList.Select(s => new Row(s)).OrderBy(r => r.Name).ToList();
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = rows };
        grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding(nameof(Row.Name)), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "ISSI", Binding = new Binding(nameof(Row.Issi)), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "Florix-ID", Binding = new Binding(nameof(Row.FlorixId)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var save = new Button { Content = "Speichern", Width = 110, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
        save.Click += (_, _) =>
        {
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (var row in rows) row.Sub.florix_id = row.FlorixId.Trim();
            Subscriber.WriteUser();
            Close();
        };
        var panel = new DockPanel();
        DockPanel.SetDock(save, Dock.Bottom);
        panel.Children.Add(save);
        panel.Children.Add(grid);
        Content = panel;
    }
}

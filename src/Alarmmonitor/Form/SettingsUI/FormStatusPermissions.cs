using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.AlarmActions;

namespace Alarmmonitor.Form.SettingsUI;

/// <summary>
/// Picks the actions an API access key may trigger: one checkbox per action, ticked for the ids
/// passed in. SelectedActions holds the ticked ids once OK closed the dialog.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class FormStatusPermissions : Window
{
    private readonly List<CheckBox> _boxes = new();

    public FormStatusPermissions(HashSet<string> allowed)
    {
        Title = Properties.Strings.Form_apiActionPermissions;
        Width = 420;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var list = new StackPanel { Margin = new Thickness(8) };
        foreach (AlarmAction action in AlarmAction.ActionList.OrderBy(a => a._Name))
        {
            var box = new CheckBox { Content = action._Name, Tag = action.Id, IsChecked = allowed.Contains(action.Id), Margin = new Thickness(2) };
            _boxes.Add(box);
            list.Children.Add(box);
        }

        var ok = new Button { Content = "OK", IsDefault = true, Width = 90, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => DialogResult = true;
        var panel = new DockPanel();
        DockPanel.SetDock(ok, Dock.Bottom);
        panel.Children.Add(ok);
        panel.Children.Add(new ScrollViewer { Content = list });
        Content = panel;
    }

    public IEnumerable<string> SelectedActions => _boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag);
}

/*
 * Lists every alarm action by name in a picker window. OK, Enter through the default button and a
 * double click all go through Choose, which closes the window with a true result only when an item
 * is selected.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.AlarmActions;

namespace Alarmmonitor.Form.Actions
{
    /// <summary>
    /// Picks one alarm action for the trigger editor: OK or a double click closes with true and
    /// SelectedAction holds the chosen action.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class FormSelectAction : Window
    {
        private readonly ListBox _list = new() { DisplayMemberPath = nameof(AlarmAction._Name), MinHeight = 240 };

        public AlarmAction? SelectedAction => _list.SelectedItem as AlarmAction;

        public FormSelectAction()
        {
            Title = "Aktion wählen";
            Width = 360;
            Height = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The list is a sorted snapshot taken when the window is built, so actions added to
            // ActionList later do not appear.
            _list.ItemsSource = AlarmAction.ActionList.OrderBy(a => a._Name).ToList();
            var ok = new Button { Content = "OK", IsDefault = true, Width = 90, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (_, _) => Choose();
            _list.MouseDoubleClick += (_, _) => Choose();
            var panel = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(ok, Dock.Bottom);
            panel.Children.Add(ok);
            panel.Children.Add(_list);
            Content = panel;
        }

        private void Choose()
        {
            // With nothing selected, for example after a double click on empty list space, the
            // window stays open.
            if (SelectedAction != null) DialogResult = true;
        }
    }
}

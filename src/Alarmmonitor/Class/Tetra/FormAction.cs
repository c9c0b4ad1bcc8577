/*
 * Builds a small window in code that lists AlarmAction.ActionList by name and offers two buttons
 * for the selected action: run it now, or flip its disabled state and save the whole action list
 * at once. Closing is turned into hiding while the window has no owner and the main window is
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alarmmonitor.Class.AlarmActions;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>
    /// The alarm actions: run one by hand, or pause and reactivate it (IsDisabled, saved at once).
    /// Opened from the monitor view and from the trigger editor (SelectAction preselects one).
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class FormAction : Window
    {
        private readonly ListBox _list = new() { DisplayMemberPath = nameof(AlarmAction._Name), MinHeight = 240 };

        public FormAction()
        {
            Title = "Aktionen";
            Width = 420;
            Height = 420;
            Background = new SolidColorBrush(Color.FromRgb(40, 40, 40));
            var run = new Button { Content = "Ausführen", Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 3, 10, 3) };
            var toggle = new Button { Content = "Deaktivieren / Aktivieren", Padding = new Thickness(10, 3, 10, 3) };
            run.Click += (_, _) =>
            {
                // Does nothing without a selection; whatever Evaluate returns is discarded, so the
                // click does not wait for the action.
                if (_list.SelectedItem is AlarmAction action)
                    _ = AlarmAction.Evaluate("", false, action._Name, -1, true, Environment.MachineName);
            };
            toggle.Click += (_, _) =>
            {
                if (_list.SelectedItem is not AlarmAction action) return;
                // DisabledBy holds this machine's name only while the action is disabled.
                // ReactivateAt is cleared on both switches, so a reactivation time that was set no
                // longer applies after a manual toggle.
                action.IsDisabled = !action.IsDisabled;
                action.DisabledBy = action.IsDisabled ? Environment.MachineName : null;
                action.ReactivateAt = null;
                AlarmAction.SaveJson();
                // Refresh re-reads the bound items, because the change is made on the action
                // objects and not through the list.
                _list.Items.Refresh();
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(run);
            buttons.Children.Add(toggle);
            var panel = new DockPanel { Margin = new Thickness(10) };
            // The buttons are docked first and the list is added last, so the list fills the space
            // left above them.
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(_list);
            Content = panel;
            _list.ItemsSource = AlarmAction.ActionList;
            // FormMonitor keeps one instance (FrmAction); closing only hides it.
            Closing += (_, e) => { if (Owner == null && Application.Current?.MainWindow?.IsLoaded == true) { e.Cancel = true; Hide(); } };
        }

        public void SelectAction(AlarmAction action)
        {
            _list.SelectedItem = action;
            _list.ScrollIntoView(action);
        }
    }
}

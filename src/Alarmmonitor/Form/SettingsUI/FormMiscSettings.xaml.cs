/*
 * Edits general message flags, the contact name format with a live preview, and callout options.
 * Init loads each setting and clamps the stored indexes into the combo ranges. UpdateSettings
 * writes everything back and saves. OK compares the name format before and after saving and
 * refreshes contact-dependent screens and windows only when it changed.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;

using Alarmmonitor.Class;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.Screens;

namespace Alarmmonitor.Form.SettingsUI
{
    [SupportedOSPlatform("windows")]
    public partial class FormMiscSettings : Window
    {
        public FormMiscSettings()
        {
            InitializeComponent();

            Init();
        }

        private void Init()
        {
            // General
            OnlyAuthorisedSendersCheckBox.IsChecked = Settings.ShowOnlyAuthorisedSenders;
            RemoveReceiverAfterSendCheckBox.IsChecked = Settings.RemoveReceiverAfterSend;
            RemoveTextAfterSendCheckBox.IsChecked = Settings.RemoveTextAfterSend;
            ShowMonitorGroupCheckBox.IsChecked = Settings.ShowMonitorGroupInList;

            // Contacts
            NameFormatComboBox.Items.Clear();
            foreach (var label in NameFormatter.Labels)
            {
                NameFormatComboBox.Items.Add(label);
            }
            // Clamping keeps a stored index inside the list; for example, a format of 7 with four
            // labels selects index 3, and -2 selects 0.
            NameFormatComboBox.SelectedIndex = Math.Max(0, Math.Min(Settings.ContactNameFormat, NameFormatComboBox.Items.Count - 1));
            // The preview handler is attached only after the initial selection is set, and the
            // preview is then built once explicitly.
            NameFormatComboBox.SelectionChanged += Cmb_labelformat_SelectionChanged;
            UpdateNamePreview();

            // Callout
            WeatherLocationTextBox.Text = Settings.WeatherWarningsLocation;
            ControlUrlTextBox.Text = Settings.TetraControlURL;
            CalloutResponseCheckBox.IsChecked = Settings.CalloutResponse;
            SeverityComboBox.Items.Clear();
            foreach (var item in Class.Alarm.Severity.All)
            {
                // Entries read "ID-Name", but the saved CalloutSeverity is the position in
                // Severity.All, not the ID.
                SeverityComboBox.Items.Add($"{item.ID}-{item.Name}");
            }
            if (SeverityComboBox.Items.Count > 0)
            {
                SeverityComboBox.SelectedIndex = Math.Max(0, Math.Min(Settings.CalloutSeverity, SeverityComboBox.Items.Count - 1));
            }
        }

        private static void ApplyContactDependentRefresh()
        {
            ScreenAlarmmonitor.Init();
            ScreenAvailability.Init();
            Subscriber.ChangeAvailability();
            StatusScreen.ChangeStatus(false);
            ScreenAlarmmonitor.ChangeStatus();
            FormSubscriber.RaiseSubscriberSaved();

            // Open calls and the subscriber grid re-read the contact (ISSI -> display name).
            Call.FrmCall.RefreshNameDisplays();
            if (Application.Current == null) return;
            // The window collection is copied first so windows opening or closing during Refresh
            // don't disturb the loop.
            foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
            {
                if (window is FormSubscriber sub) sub.Refresh();
            }
        }

        private void UpdateSettings()
        {
            // General
            Settings.ShowOnlyAuthorisedSenders = OnlyAuthorisedSendersCheckBox.IsChecked ?? false;
            Settings.RemoveReceiverAfterSend = RemoveReceiverAfterSendCheckBox.IsChecked ?? false;
            Settings.RemoveTextAfterSend = RemoveTextAfterSendCheckBox.IsChecked ?? false;
            Settings.ShowMonitorGroupInList = ShowMonitorGroupCheckBox.IsChecked ?? false;

            // Contacts
            if (NameFormatComboBox.SelectedIndex >= 0)
            {
                Settings.ContactNameFormat = NameFormatComboBox.SelectedIndex;
            }

            // Callout
            Settings.WeatherWarningsLocation = WeatherLocationTextBox.Text;
            Settings.TetraControlURL = ControlUrlTextBox.Text;
            Settings.CalloutResponse = CalloutResponseCheckBox.IsChecked ?? false;
            // The name format is written only when an item is selected, but the severity index is
            // stored as is, including -1 when the list is empty.
            Settings.CalloutSeverity = SeverityComboBox.SelectedIndex;

            Settings.SaveXML();
        }

        private void UpdateNamePreview()
        {
            int index = NameFormatComboBox.SelectedIndex;
            if (index < 0 || index >= NameFormatter.Labels.Length)
            {
                NameFormatPreview.Text = "";
                return;
            }

            // The combo index is cast straight to NameFormat, so the Labels order must match the
            // enum order.
            var format = (NameFormat)index;
            // The second sample has an empty first name to show how the format handles a missing
            // one.
            NameFormatPreview.Text = "e.g. "
                + NameFormatter.Format("Jane", "Doe", format) + "  /  "
                + NameFormatter.Format("", "Roe", format);
        }

        private void Btn_ok_Click(object sender, RoutedEventArgs e)
        {
            // The old format is captured before UpdateSettings overwrites it, so the change check
            // can compare the two.
            var originalFormat = Settings.ContactNameFormat;

            UpdateSettings();

            // Changing the name format refreshes every place where contact names are shown.
            if (originalFormat != Settings.ContactNameFormat) ApplyContactDependentRefresh();
        }

        private void Cmb_labelformat_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateNamePreview();
    }
}

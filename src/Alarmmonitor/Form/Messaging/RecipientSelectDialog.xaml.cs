/*
 * Shows a modal picker over the given recipient list, filtered live by the search box. Each text
 * change reruns RefreshList, which matches case-insensitively on full name, personnel number or
 * id, wraps the matches in RecipientItem for display and puts the counts in the title. A
 * double-click, Enter or the confirm button calls Confirm, which stores the selected recipient and
 * closes with DialogResult true. OnClosed also stores whatever is selected on any close, so
 * SelectedRecipient can be set even when DialogResult is not true.
 */
using Alarmmonitor.Class.DE_Alarm.DeAlarmInitAdmin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alarmmonitor.Form.Messaging
{
    [SupportedOSPlatform("windows")]
    public partial class RecipientSelectDialog : Window
    {
        /// <summary>
        /// Kept as the same list the caller passed in; filtering builds new lists and never changes
        /// this one.
        /// </summary>
        private readonly List<DeAlarmRecipient> _allRecipients;
        private List<DeAlarmRecipient> _filtered;

        /// <summary>
        /// Wird nach ShowDialog() gesetzt — der ausgewählte Empfänger.
        /// Beim Schließen wird die aktuelle Auswahl der Liste übernommen.
        /// </summary>
        public DeAlarmRecipient? SelectedRecipient { get; private set; }

        public RecipientSelectDialog(List<DeAlarmRecipient> recipients)
        {
            InitializeComponent();
            _allRecipients = recipients;
            // The ListBox stays empty until Window_Loaded calls RefreshList.
            _filtered      = recipients;

            Loaded += Window_Loaded;
            searchTextBox.TextChanged += SearchTextBox_TextChanged;
            confirmButton.Click += ConfirmButton_Click;
            recipientListBox.MouseDoubleClick += (_, _) =>
            {
                if (recipientListBox.SelectedItem != null)
                    Confirm();
            };
            recipientListBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Marking Enter as handled stops it from bubbling to parent elements.
                    e.Handled = true;
                    Confirm();
                }
            };
        }

        private void Window_Loaded(object? sender, RoutedEventArgs e)
        {
            RefreshList();
            searchTextBox.Focus();
        }

        private void SearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
            => RefreshList();

        private void ConfirmButton_Click(object? sender, RoutedEventArgs e)
            => Confirm();

        private void Confirm()
        {
            // With nothing selected, the dialog stays open.
            if (recipientListBox.SelectedItem is not RecipientItem item)
                return;

            SelectedRecipient = item.Recipient;
            DialogResult = true;
            Close();
        }

        private void RefreshList()
        {
            // For example, "  Berg " becomes "berg".
            var searchText = searchTextBox.Text?.Trim().ToLowerInvariant() ?? "";

            _filtered = string.IsNullOrWhiteSpace(searchText)
                ? _allRecipients
                : _allRecipients.Where(r =>
                    (r.first_name + " " + r.last_name).ToLowerInvariant().Contains(searchText)
                    || (r.personnel_number?.ToLowerInvariant().Contains(searchText) ?? false)
                    || (r.id?.ToLowerInvariant().Contains(searchText) ?? false)).ToList();

            recipientListBox.ItemsSource = _filtered.Select(r => new RecipientItem(r)).ToList();

            // For example, "(12)" with no search, or "(3/12)" when 3 of 12 recipients match.
            if (string.IsNullOrWhiteSpace(searchText))
                Title = $"Empfänger auswählen ({_allRecipients.Count})";
            else
                Title = $"Empfänger auswählen ({_filtered.Count}/{_allRecipients.Count})";
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs on every close, including the window's close button.
            if (recipientListBox.SelectedItem is RecipientItem item)
                SelectedRecipient = item.Recipient;

            base.OnClosed(e);
        }

        #region ListBox-Items mit formatiertem ToString

        private class RecipientItem
        {
            public DeAlarmRecipient Recipient { get; }

            public RecipientItem(DeAlarmRecipient r) => Recipient = r;

            /// <summary>
            /// For example, "Anna Berg  ·  4711"; missing parts become empty text.
            /// </summary>
            public override string ToString()
            {
                var first = Recipient.first_name ?? "";
                var last  = Recipient.last_name  ?? "";
                var pn    = Recipient.personnel_number ?? "";
                return $"{first} {last}  ·  {pn}";
            }
        }

        #endregion
    }
}

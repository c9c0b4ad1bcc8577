/*
 * Dialog that shows the qualification catalogue as a list of check boxes, pre-checks the entries
 * whose GUIDs were passed in, and returns the checked GUIDs in SelectedGuids when Apply is
 * clicked. Only GUIDs of entries in the current catalogue can come back, so passed-in GUIDs that
 * are no longer in it are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Class.Tetra;
using Localization;

namespace Alarmmonitor.Form.SettingsUI
{
    /// <summary>
    /// Allgemeiner "Qualifikation in Freigabe"-Dialog. Gibt gewählte
    /// GUIDs als <see cref="SelectedGuids"/> zurück.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class FormQualificationPermissions : Window
    {
        /// <summary>
        /// Anzeige-Wrapper für "Qualifikation in Freigabe" mit CheckBox-Bindung.
        /// </summary>
        public sealed class QualificationRow
        {
            public string Name { get; set; } = null;
            public string Guid { get; set; } = null;
            public bool IsChecked { get; set; }
        }

        private readonly ObservableCollection<QualificationRow> _rows
            = new ObservableCollection<QualificationRow>();

        /// <summary>
        /// Trimmed, non-blank and case-insensitive, so "ABC " and "abc" count as one GUID.
        /// </summary>
        private readonly HashSet<string> _gewaehlt;

        /// <summary>GUIDs der angekreuzten Qualifikationen.</summary>
        public List<string> SelectedGuids { get; private set; } = new List<string>();

        /// <summary>
        /// Öffnet die Freigabe-Whitelist mit den aktuell gespeicherten GUIDs vorbelegt.
        /// </summary>
        public FormQualificationPermissions(IEnumerable<string> gewaehlt)
        {
            InitializeComponent();
            _gewaehlt = new HashSet<string>(
                (gewaehlt ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // The rows are filled before ItemsSource is bound, so the list view shows them from
            // the start.
            RefreshList();
            qualificationList.ItemsSource = _rows;
        }

        /// <summary>Baut/erneuert die Tabelle anhand des aktuellen Qualifikations-Katalogs.</summary>
        private void RefreshList()
        {
            _rows.Clear();
            foreach (var q in FormQualification.Qualification.Qualifications.OrderBy(x => x.Bit))
                _rows.Add(new QualificationRow { Name = q.Name, Guid = q.Guid, IsChecked = !string.IsNullOrEmpty(q.Guid) && _gewaehlt.Contains(q.Guid) });
        }

        private void SetAll(bool value)
        {
            foreach (var r in _rows) r.IsChecked = value;
            // QualificationRow raises no change notifications, so the view has to be refreshed to
            // show the new check states.
            qualificationList.Items.Refresh();
        }

        private void btnAllSelect_Click(object sender, RoutedEventArgs e) => SetAll(true);
        private void btnAllDeselect_Click(object sender, RoutedEventArgs e) => SetAll(false);

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            SelectedGuids = _rows.Where(r => r.IsChecked && !string.IsNullOrWhiteSpace(r.Guid)).Select(r => r.Guid).ToList();
            // Setting DialogResult is what tells the caller to read SelectedGuids; closing any
            // other way leaves the list empty.
            DialogResult = true;
            Close();
        }
    }
}

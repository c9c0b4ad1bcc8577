/*
 * Fills two WPF lists for one call: the resources assigned to or alarmed for it, minus those
 * reported back, and the TETRA subscribers that could still be added, narrowed by a text filter.
 * Show stores the call, rebuilds the resource rows and the summary line, and then rebuilds the
 * contact list. The contact list leaves out subscribers already shown as resources, so it depends
 * on the resource rows being current. Editing the filter or toggling the select-all box rebuilds
 * only the contacts. Menu items and double-clicks read the current selection and raise one of four
 * events, and the control changes no call data itself.
 */
using Alarmmonitor.Class.Tetra;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Alarmmonitor.Form.Call {
    /// <summary>
    /// Shows the resources assigned to or alarmed for the active call and lets
    /// the operator pick further TETRA subscribers to assign. Context menus raise
    /// events to assign, release, send a message to or record the strength of
    /// the selected entry.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class EinsatzmittelPanelControl : UserControl {
        /// <summary>
        /// Binding row for one resource; the subscriber is optional and every member copes with it
        /// being null.
        /// </summary>
        public sealed class MittelZeile {
            readonly IncidentResource mittel;
            readonly Subscriber sub;

            public MittelZeile(IncidentResource mittel, Subscriber sub) {
                this.mittel = mittel;
                this.sub = sub;
            }

            public IncidentResource Mittel => mittel;
            public Subscriber Subscriber => sub;

            /// <summary>
            /// A null subscriber makes `null == false` false, so only a subscriber known not to be
            /// a vehicle gets the person icon and all other rows get the vehicle icon.
            /// </summary>
            public string Anzeige =>
                (Subscriber?.IstFahrzeug == false ? "👤 " : "🚒 ") + Mittel.Name + (Mittel.HatStaerke ? " — " + Mittel.StaerkeText : "");
            /// <summary>
            /// The alarm time wins over the assignment time, and the text is empty when neither is
            /// set.
            /// </summary>
            public string ZeitText =>
                Mittel.AlarmiertAm?.ToString("HH:mm:ss") ?? Mittel.ZugeteiltAm?.ToString("HH:mm:ss") ?? "";
            public string Tooltip =>
                "Zugeteilt: " + (Mittel.ZugeteiltText.Length > 0 ? Mittel.ZugeteiltText : "—") +
                Environment.NewLine +
                "Alarmiert: " + (Mittel.AlarmiertText.Length > 0 ? Mittel.AlarmiertText : "—") +
                Environment.NewLine +
                "Stärke: " + (!Mittel.HatStaerke ? "keine Stärke" : $"{Mittel.StaerkeText} (gesamt {Mittel.StaerkeGesamt}, inkl. {Mittel.Atemschutz} AS/FA)");
            public Brush ZustandFarbe {
                get {
                    Color c = Mittel.IstAlarmiert
                          ? Color.FromRgb(0x2E, 0x7D, 0x32) // alarmiert = green
                          : Color.FromRgb(0xE6, 0x9A, 0x1E); // zugeteilt = amber
                    SolidColorBrush brush = new SolidColorBrush(c);
                    // A frozen brush cannot be changed and can be shared across threads, but each
                    // read of this property still creates a new brush.
                    brush.Freeze();
                    return brush;
                }
            }
            public Visibility AppVisibility =>
                Subscriber?.HatBrivoZaApp == true ? Visibility.Visible : Visibility.Collapsed;
            /// <summary>
            /// Returning null leaves the row without a tooltip when no app is present.
            /// </summary>
            public string AppTooltip => Subscriber?.HatBrivoZaApp == true
                ? $"{Subscriber.BrivoZaGeraete} Handgerät/e — BrivoZa-App aktiv"
                : null;
        }

        public sealed class KontaktZeile {
            readonly Subscriber sub;
            /// <summary>
            /// Every member dereferences the subscriber, so it must not be null.
            /// </summary>
            public KontaktZeile(Subscriber sub) => this.sub = sub;
            public Subscriber Subscriber => sub;
            public string Anzeige => (this.sub.IstFahrzeug ? "🚒 " : "👤 ") + this.sub.DisplayNameOrIssi;
            public Visibility AppVisibility => this.sub.HatBrivoZaApp ? Visibility.Visible : Visibility.Collapsed;
            public string AppTooltip => this.sub.HatBrivoZaApp
                ? $"{this.sub.BrivoZaGeraete} Handgerät/e — BrivoZa-App aktiv"
                : null;
        }

        CallAlarmData alarm;
        /// <summary>
        /// Both collections are cleared and refilled in place so the ItemsSource bindings set in
        /// the constructor stay valid.
        /// </summary>
        readonly ObservableCollection<MittelZeile> entries = new ObservableCollection<MittelZeile>();
        readonly ObservableCollection<KontaktZeile> manual = new ObservableCollection<KontaktZeile>();

        public event Action<Subscriber> AssignRequested;
        public event Action<Subscriber> ReleaseRequested;
        public event Action<Subscriber> MeldungRequested;
        public event Action<IncidentResource> StaerkeRequested;

        public EinsatzmittelPanelControl() {
            InitializeComponent();
            this.ResourceList.ItemsSource = this.entries;
            this.ContactList.ItemsSource = this.manual;
            this.FilterTextBox.TextChanged += (s, e) => this.UpdateKontakte();
            this.SelectAllCheckBox.Checked += (s, e) => this.UpdateKontakte();
            this.SelectAllCheckBox.Unchecked += (s, e) => this.UpdateKontakte();
            // The ancestor check stops a double-click on empty space or the scrollbar from
            // assigning whatever is still selected.
            this.ContactList.MouseDoubleClick += (s, e) => { if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) != null) this.FireAssign(); }; // double-click on an entry = shortcut, same as context menu
            this.AssignMenuItem.Click += (s, e) => this.FireAssign();
            this.ReleaseMenuItem.Click += (s, e) => this.FireRelease();
            this.StaerkeMenuItem.Click += (s, e) => this.FireStaerke();
            this.MeldungMenuItem.Click += (s, e) => this.FireMeldung();
            // Preview handlers run before the context menu opens, so the selection already points
            // at the clicked row.
            this.ResourceList.PreviewMouseRightButtonDown += (s, e) => SelectItemUnderMouse(ResourceList, e);
            this.ContactList.PreviewMouseRightButtonDown += (s, e) => SelectItemUnderMouse(ContactList, e);
            // No item check is made here, so a double-click anywhere in the list sends the message
            // action for the current selection.
            this.ResourceList.MouseDoubleClick += (s, e) => FireMeldung();
        }

        public void Show(CallAlarmData alarm) {
            this.alarm = alarm;
            entries.Clear();
            // A null call gives an empty list, and rows in state "rueckgemeldet" are dropped
            // whatever their case. Rows without an assignment time sort last through
            // DateTime.MaxValue, and the stable OrderBy keeps the input order for equal times.
            IncidentResource[] einheiten = (alarm?.Einsatzmittel ?? new List<IncidentResource>())
                 .Where(m => !string.Equals(m.Zustand, "rueckgemeldet", StringComparison.OrdinalIgnoreCase))
                 .OrderBy(m => m.ZugeteiltAm ?? DateTime.MaxValue)
                 .ToArray();
            foreach (IncidentResource ea in einheiten) entries.Add(new MittelZeile(ea, ea.ResolveSubscriber()));
            int yk = entries.Count(m => m.Mittel.IstAlarmiert);
            string yk2 = StaerkeHinweis(alarm);
            // For example, 5 rows with 3 alarmed and no strength text give "5 / 3 alarmiert".
            SummaryText.Text = entries.Count != 0
                ? $"{entries.Count} / {yk} alarmiert" + (yk2.Length > 0 ? " / " + yk2 : "")
                : "Keine Einsatzmittel alarmiert/ zugeteilt";
            // This must run after the entries are rebuilt, because the exclusion set for contacts
            // is read from them.
            UpdateKontakte();
        }

        static string StaerkeHinweis(CallAlarmData alarm) {
            string staerke = alarm?.StaerkeAnzeige ?? "";
            return staerke.Length == 0 ? "" : "Stärke: " + staerke;
        }

        void UpdateKontakte() {
            string prefix = (FilterTextBox.Text ?? ""), tisty = prefix.Trim();
            // Rows without a subscriber, or whose EnsureGuid value is null or empty, add nothing
            // to the set, and the comparison ignores case.
            HashSet<string> schonZugeteilt = entries.Select(x => x.Subscriber?.EnsureGuid()).Where(y => !string.IsNullOrEmpty(y)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The filter is trimmed, so an empty or whitespace-only filter matches everyone.
            // Otherwise a subscriber matches on the display name ignoring culture case, or on the
            // decimal ISSI text compared ordinally. Results are capped at 200.
            Subscriber[] treffer = EinsatzmittelService.SelectSubscribers(SelectAllCheckBox.IsChecked == true)
                 .Where(x => !schonZugeteilt.Contains(x.EnsureGuid()) && (tisty.Length == 0 || (x.DisplayNameOrIssi ?? "").IndexOf(tisty, StringComparison.CurrentCultureIgnoreCase) >= 0 || x._Issi.ToString().Contains(tisty, StringComparison.Ordinal)))
                 .Take(200).ToArray();
            manual.Clear();
            foreach (Subscriber x in treffer) manual.Add(new KontaktZeile(x));
        }

        // WPF doesn't select on right-click; select the item under the cursor first so the
        // context menu acts on the entry that was clicked.
        static void SelectItemUnderMouse(ListBox lb, MouseButtonEventArgs e) {
            ListBoxItem i = FindAncestor<ListBoxItem> (e.OriginalSource as DependencyObject);
            if (i != null) i.IsSelected = true;
        }
        /// <summary>
        /// Visual and Visual3D nodes climb the visual tree, and other elements such as text runs
        /// climb the logical tree, which VisualTreeHelper.GetParent would reject. The walk returns
        /// null once the root is passed without a match.
        /// </summary>
        static T FindAncestor<T> (DependencyObject d) where T : DependencyObject {
            while (d != null) {
                if (d is T f) return f;
                d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent ( d ): LogicalTreeHelper.GetParent( d );
            }
            return null;
        }
        /// <summary>
        /// Each Fire method does nothing without a fitting selection; FireStaerke needs only the
        /// resource, so it also works for rows without a subscriber.
        /// </summary>
        void FireAssign() { if ((ContactList.SelectedItem as KontaktZeile)?.Subscriber is { } x) AssignRequested?.Invoke(x); }
        void FireRelease() { if ((ResourceList.SelectedItem as MittelZeile)?.Subscriber is { } x) ReleaseRequested?.Invoke(x); }
        void FireMeldung() { if ((ResourceList.SelectedItem as MittelZeile)?.Subscriber is { } x) MeldungRequested?.Invoke(x); }
        void FireStaerke() { if ((ResourceList.SelectedItem as MittelZeile)?.Mittel is { } x) StaerkeRequested?.Invoke(x); }
    }
}

/*
 * A popup list that offers text suggestions below a target element and reports the chosen one
 * through ItemSelected. Show refills the list, opens the popup, selects the first entry and moves
 * focus into the list so the keyboard works at once. Enter, a click or a double-click picks the
 * selected entry and closes the popup. Escape closes it without choosing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Alarmmonitor.Form.Call
{
    public partial class SuggestionPopup : UserControl
    {
        public ObservableCollection<string> Suggestions { get; } = new();

        public event Action<string>? ItemSelected;

        public SuggestionPopup()
        {
            InitializeComponent();

            // Bound to the collection, so Show only needs to change Suggestions.
            suggestionList.ItemsSource = Suggestions;
            suggestionList.MouseDoubleClick += (_, _) => SelectCurrent();
            suggestionList.MouseLeftButtonUp += (_, _) => SelectCurrent();

            suggestionList.PreviewKeyDown += (_, e) =>
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Enter:
                        SelectCurrent();
                        // Marked handled so the key does not also reach other handlers.
                        e.Handled = true;
                        break;

                    case System.Windows.Input.Key.Escape:
                        Hide();
                        e.Handled = true;
                        break;
                }
            };
        }

        public void Show(UIElement target, IEnumerable<string> values)
        {
            Suggestions.Clear();

            foreach (string value in values)
                Suggestions.Add(value);

            // Nothing to offer: the popup is closed instead of showing an empty list.
            if (Suggestions.Count == 0)
            {
                Hide();
                return;
            }

            popup.PlacementTarget = target;
            popup.IsOpen = true;

            // Preselecting the first entry lets Enter choose it without any arrow key.
            suggestionList.SelectedIndex = 0;
            suggestionList.Focus();
        }

        public void Hide()
        {
            popup.IsOpen = false;
        }

        private void SelectCurrent()
        {
            // Ignores clicks that leave no item selected.
            if (suggestionList.SelectedItem is not string selected)
                return;

            ItemSelected?.Invoke(selected);
            Hide();
        }
    }
}

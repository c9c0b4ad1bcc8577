/*
 * Wraps one selectable entry with a name, an id and a checked flag for data binding. Only
 * IsChecked raises PropertyChanged; setting Name or Id notifies no listener.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Alarmmonitor.Form.Call
{
    public class ActionItem : INotifyPropertyChanged
    {
        private string name = string.Empty;

        private bool isChecked;

        private string id = string.Empty;

        public string Name { 
            get { return name; }
            set { name = value; }
        }

        public string Id { 
            get { return id; }
            set { id = value; }
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                // The null-conditional call skips raising the event when no handler is attached.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

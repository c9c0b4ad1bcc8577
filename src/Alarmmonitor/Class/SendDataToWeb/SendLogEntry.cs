/*
 * Row model for a data grid of sent entries: text columns plus per-cell brushes. Each property
 * setter goes through SetProperty, which stores the value and raises PropertyChanged only when the
 * value really changed. Bound cells therefore refresh only on actual changes, and setting the same
 * value again does nothing.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Bound items must raise PropertyChanged so that later changes, such as a new State or its
    /// colour, show up in an existing row.
    /// </summary>
    public class SendLogEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised synchronously on the thread that sets the property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // -------------------------------------------------------------------
        // 🔹 Eigenschaften mit Benachrichtigung
        // -------------------------------------------------------------------

        public string Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public string Date
        {
            get => _date;
            set => SetProperty(ref _date, value);
        }

        public string Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        public string Receiver
        {
            get => _receiver;
            set => SetProperty(ref _receiver, value);
        }

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public string FullText
        {
            get => _fullText;
            set => SetProperty(ref _fullText, value);
        }

        /// <summary>
        /// Direction, Source, State and Client are plain strings; this class neither checks nor
        /// limits their values.
        /// </summary>
        public string Direction
        {
            get => _direction;
            set => SetProperty(ref _direction, value);
        }

        public string Source
        {
            get => _source;
            set => SetProperty(ref _source, value);
        }

        public string State
        {
            get => _state;
            set => SetProperty(ref _state, value);
        }

        public string Client
        {
            get => _client;
            set => SetProperty(ref _client, value);
        }


        // -------------------------------------------------------------------
        // 🔹 Farben für Datagrid
        // -------------------------------------------------------------------

        public System.Windows.Media.Brush StateBackground
        {
            get => _stateBackground;
            set => SetProperty(ref _stateBackground, value);
        }

        public System.Windows.Media.Brush DateBackground
        {
            get => _dateBackground;
            set => SetProperty(ref _dateBackground, value);
        }

        public System.Windows.Media.Brush TypeBackground
        {
            get => _typeBackground;
            set => SetProperty(ref _typeBackground, value);
        }

        public System.Windows.Media.Brush TypeForeground
        {
            get => _typeForeground;
            set => SetProperty(ref _typeForeground, value);
        }

        public System.Windows.Media.Brush TextBackground
        {
            get => _textBackground;
            set => SetProperty(ref _textBackground, value);
        }

        public System.Windows.Media.Brush TextForeground
        {
            get => _textForeground;
            set => SetProperty(ref _textForeground, value);
        }


        // -------------------------------------------------------------------
        // 🔹 Hilfsmethode zum Setzen + PropertyChanged auslösen
        // -------------------------------------------------------------------
        private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // The default comparer gives value equality for strings, so assigning "ok" over "ok"
            // raises no event. The field is written only inside this check, so old and new value
            // can never differ without a notification.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                // propertyName comes from CallerMemberName, so this method must be called directly
                // from the property setter to report the right name.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Every text property starts as the GetCachedString20 text rather than null.
        /// </summary>
        private string _id = Localization.StringTable.GetCachedString20();
        private string _date = Localization.StringTable.GetCachedString20();
        private string _type = Localization.StringTable.GetCachedString20();
        private string _receiver = Localization.StringTable.GetCachedString20();
        private string _text = Localization.StringTable.GetCachedString20();
        private string _fullText = Localization.StringTable.GetCachedString20();
        private string _direction = Localization.StringTable.GetCachedString20();
        private string _source = Localization.StringTable.GetCachedString20();
        private string _state = Localization.StringTable.GetCachedString20();
        private string _client = Localization.StringTable.GetCachedString20();
        /// <summary>
        /// Default colours until a caller sets others: slate grey behind state and type with white
        /// type text, white smoke behind date and text with black text.
        /// </summary>
        private Brush _stateBackground = Brushes.SlateGray;
        private Brush _dateBackground = Brushes.WhiteSmoke;
        private Brush _typeBackground = Brushes.SlateGray;
        private Brush _typeForeground = Brushes.White;
        private Brush _textBackground = Brushes.WhiteSmoke;
        private Brush _textForeground = Brushes.Black;
    }
}

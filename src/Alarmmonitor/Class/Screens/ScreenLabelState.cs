/*
 * Holds a label's back color, text and width for WPF binding, and raises PropertyChanged only when
 * a setter receives a different value. Background builds a new brush from the back color on every
 * read. For that reason the color setter raises two notifications and the other setters one each.
 */
using Alarmmonitor.Form.ScreensUI;
using System.ComponentModel;
using System.Data.Common;
using System.Drawing;
using Localization;
using static Alarmmonitor.Class.Persistance.SettingsStorage;

namespace Alarmmonitor.Class.Screens
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class ScreenLabelState : INotifyPropertyChanged
    {

        private Color _BackColor = Color.Transparent;
        private string _Text = string.Empty;
        private double _Width = 0;

        public Color BackColor
        {
            get => _BackColor;
            set
            {
                if (_BackColor == value) return;
                _BackColor = value;
                OnPropertyChanged(StringTable.apG());
                OnPropertyChanged(StringTable.apg());
            }
        }

        public string Text
        {
            get => _Text;
            set
            {
                if (_Text == value) return;
                _Text = value;
                OnPropertyChanged(StringTable.aOz());
            }
        }

        public double Width
        {
            get => _Width;
            set
            {
                if (_Width == value) return;
                _Width = value;
                OnPropertyChanged(StringTable.apH());
            }
        }

        /// <summary>
        /// Not stored: each read returns a new, unfrozen brush built from the current color.
        /// </summary>
        public System.Windows.Media.Brush Background => new System.Windows.Media.SolidColorBrush(
                   System.Windows.Media.Color.FromArgb(_BackColor.A,
                                                       _BackColor.R,
                                                       _BackColor.G,
                                                       _BackColor.B));

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setters pass names explicitly, so the CallerMemberName default applies only to calls
        /// that give none.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
           => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }


}

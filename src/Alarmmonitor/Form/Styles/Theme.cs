using System;
using System.Windows;

namespace Alarmmonitor.Form.Styles
{
    /// <summary>Puts the dark theme (Theme.xaml: colours, button styles, symbols, texts) into the application's resources.</summary>
    public static class Theme
    {
        public static void Apply(Application app)
        {
            app.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Alarmmonitor;component/Alarmmonitor/Form/Styles/Theme.xaml", UriKind.Absolute)
            });
        }
    }
}

/*
 * Two WPF user controls display data that is passed in. Each Renew call replaces the whole bound
 * card list, and the statistics control also sets its header text, so callers pass the complete
 * list on every refresh.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;

namespace Alarmmonitor.Form.ScreensUI;

public sealed record StatCard(string Caption, string Value, string Icon);

[SupportedOSPlatform("windows")]
public partial class ScreenStatisticControl : UserControl
{
    public ScreenStatisticControl()
    {
        InitializeComponent();
    }

    public void Renew(string header, IReadOnlyList<StatCard> cards)
    {
        headerText.Text = header;
        cardsList.ItemsSource = cards;
    }
}

[SupportedOSPlatform("windows")]
public partial class ScreenWeatherWarningsControl : UserControl
{
    public ScreenWeatherWarningsControl()
    {
        InitializeComponent();
    }

    public void Renew(IReadOnlyList<WeatherWarningCard> cards)
    {
        warningsList.ItemsSource = cards;
        // With zero cards the border is Visible; with one or more it is Collapsed.
        warningsBorder.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

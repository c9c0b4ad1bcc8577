/*
 * Warning screen view whose Renew rebinds the card list to the given cards.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Windows.Controls;

namespace Alarmmonitor.Form.ScreensUI;

[SupportedOSPlatform("windows")]
public partial class ScreenNinaControl : UserControl
{
    public ScreenNinaControl()
    {
        InitializeComponent();
    }

    public void Renew(IReadOnlyList<NinaWarningCard> cards)
    {
        WarningCards.ItemsSource = cards;
        // The no-warnings panel appears only for an empty list; the card list itself stays
        // visible.
        NoWarningsBorder.Visibility = cards.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
}

/*
 * Draws a bar whose fill width is the value's share of the maximum times the control's current
 * width, recomputed on each SetProgress and on each resize.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;

namespace Alarmmonitor.Form.ScreensUI;

[SupportedOSPlatform("windows")]
public partial class ScreenProgressBar : UserControl
{
    private double _value = 0;
    private double _maximum = 300;
    public ScreenProgressBar()
    {
        InitializeComponent();
    }
    public void SetProgress(double value, double maximum)
    {
        _value = value;
        // A maximum of zero or less becomes 1, so the division stays finite; for example value 50
        // with maximum 0 gives fraction 50, clamped to a full bar.
        _maximum = maximum > 0 ? maximum : 1;
        UpdateBar();
    }
    public void SetActive(bool active)
    {
        Visibility = active ? Visibility.Visible : Visibility.Hidden;
    }
    private void UpdateBar()
    {
        double fraction = Math.Clamp(_value / _maximum, 0, 1);
        fillBorder.Width = ActualWidth * fraction;
    }
    /// <summary>
    /// ActualWidth changes on resize, so the fill width is recomputed.
    /// </summary>
    private void OnSizeChanged(object s, SizeChangedEventArgs e) => UpdateBar();
}

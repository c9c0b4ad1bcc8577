/*
 * Modal RGB colour picker in which the three sliders are the source of truth. Every slider change
 * rebuilds SelectedColor, the preview brush and the hex text. Valid hex typed into the text box is
 * pushed back into the sliders, which then refresh everything else. PickHex wraps the dialog and
 * turns the confirmed colour into "#RRGGBB" text with uppercase digits.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Alarmmonitor.Form.Styles;

public partial class ColorPickerWindow : Window
{
    public ColorPickerWindow(string initialHex = null)
    {
        InitializeComponent();
        // Null, blank or malformed input falls back to white; calling UpdatePreview afterwards
        // makes the display match even when no slider value changed.
        Color initial = TryParseHex(initialHex) ?? Colors.White;
        RedSlider.Value = initial.R;
        GreenSlider.Value = initial.G;
        BlueSlider.Value = initial.B;
        UpdatePreview();
    }

    // Opens a picker and returns the chosen hex, or null when cancelled.
    public static string PickHex(string initialHex = null, Window owner = null)
    {
        var dialog = new ColorPickerWindow(initialHex);
        if (owner != null) dialog.Owner = owner;
        return dialog.ShowDialog() == true
            ? $"#{dialog.SelectedColor.R:X2}{dialog.SelectedColor.G:X2}{dialog.SelectedColor.B:X2}"
            : null;
    }

    public Color SelectedColor { get; private set; } = Colors.White;
    private bool _suppressTextEvent;

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    private void ColorSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdatePreview();

    private void UpdatePreview()
    {
        // The double slider values are truncated to bytes, so 127.9 gives 127.
        byte r = (byte)RedSlider.Value, g = (byte)GreenSlider.Value, b = (byte)BlueSlider.Value;
        SelectedColor = Color.FromRgb(r, g, b);
        PreviewBorder.Background = new SolidColorBrush(SelectedColor);
        // The flag stops HexTextBox_TextChanged from re-parsing text written here, which would
        // otherwise loop back into the sliders.
        _suppressTextEvent = true;
        HexTextBox.Text = $"#{r:X2}{g:X2}{b:X2}";
        _suppressTextEvent = false;
    }

    private void HexTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suppressTextEvent) return;
        var parsed = TryParseHex(HexTextBox.Text);
        // Incomplete or invalid text, such as a half-typed value, leaves the sliders untouched.
        if (!parsed.HasValue) return;
        RedSlider.Value = parsed.Value.R; GreenSlider.Value = parsed.Value.G; BlueSlider.Value = parsed.Value.B;
    }

    private static Color? TryParseHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        // Trims whitespace and every leading '#', then requires exactly six hex digits in any
        // case: " #1A2b3C " gives R=26, G=43, B=60.
        string digits = hex.Trim().TrimStart('#');
        if (digits.Length != 6) return null;
        if (!byte.TryParse(digits.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte r)) return null;
        if (!byte.TryParse(digits.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte g)) return null;
        if (!byte.TryParse(digits.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte b)) return null;
        return Color.FromRgb(r, g, b);
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

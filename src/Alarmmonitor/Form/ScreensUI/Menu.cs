namespace Alarmmonitor.Form.ScreensUI
{
    // The WPF controls under the names that FormMonitor.Init.cs aliases (Menu, RichTextBox).
    public class Menu : System.Windows.Controls.Menu
    {
    }

    public class RichTextBox : System.Windows.Controls.RichTextBox
    {
    }
}

/*
 * Hosts the monitor view as the window's content, restores its stored position and size, and
 * switches fullscreen when the view raises FullScreenRequested. F11 asks the view to toggle, and
 * the view calls back into ToggleFullscreen. While a debugger is attached, F12 opens a pager debug
 * window. Rendering and closing are forwarded to the view's HandleShown and HandleClosing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Alarmmonitor.Class;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form.Debug;

namespace Alarmmonitor.Form;

/// <summary>
/// Interaktionslogik für FrmMonitor.xaml
/// </summary>
[SupportedOSPlatform("windows")]
public partial class FrmMonitor : Window
{
    private readonly FormMonitor vm;
    /// <summary>
    /// Static, so all monitor windows share one debug window; once it is closed, IsLoaded is false
    /// and a new one is created.
    /// </summary>
    private static PagerRxDebugWindow? pagerRxDebugWindow;

    public FrmMonitor()
    {
        InitializeComponent();
        vm = formMonitor;
        // The monitor view is the window's content as well as its DataContext.
        Content = vm;
        
        if (!string.IsNullOrWhiteSpace(vm.WindowTitle))
        {
            Title = vm.WindowTitle;
        }

        // Runs before the window is shown, so the stored position applies on first display.
        RestoreWindowPosition();

        vm.FullScreenRequested += ToggleFullscreen;
        ContentRendered += ResumeMonitor_ContentRendered;

        this.Closing += OnClosing;
    }

    // ============================================================
    // Fensterposition
    // ============================================================

    private void RestoreWindowPosition()
    {
        // The position must be two integers, e.g. "100,50"; unlike the house control window, there
        // is no on-screen check.
        var pos = Settings.LocationMonitor.Split(',');
        if (pos.Length == 2 &&
            int.TryParse(pos[0], out int left) &&
            int.TryParse(pos[1], out int top))
        {
            Left = left;
            Top = top;
        }

        if (!string.IsNullOrWhiteSpace(Settings.SizeMonitor))
        {
            var parts = Settings.SizeMonitor.Split(',');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], out double w) &&
                double.TryParse(parts[1], out double h))
            {
                Width = w;
                Height = h;
            }
        }
    }

    /// <summary>
    /// Only the first fullscreen entry takes the delayed path.
    /// </summary>
    private bool _firstFullscreen = true;

        private void ToggleFullscreen(bool entering)
        {
            if (!entering)
            {
                // Leaving fullscreen restores the border and the normal state, but not the stored
                // position or size.
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Normal;
            }
            else if (_firstFullscreen)
            {
                _firstFullscreen = false;

                // The first entry restores the normal state and stored position, waits 500 ms, and
                // restores the position again before maximizing, so the window maximizes on the
                // screen holding that position.
                if (WindowState != WindowState.Normal)
                    WindowState = WindowState.Normal;

                RestoreWindowPosition();

                var delayTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };

                delayTimer.Tick += (_, _) =>
                {
                    delayTimer.Stop();

                    RestoreWindowPosition();

                    WindowStyle = WindowStyle.None;
                    WindowState = WindowState.Maximized;
                };

                delayTimer.Start();
            }
            else
            {
                // Later entries maximize at once, without touching the position.
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F11)
            {
                // Does not switch directly: the view raises FullScreenRequested, which reaches
                // ToggleFullscreen.
                vm.FullScreen();
                e.Handled = true;
            }
            else if (e.Key == Key.F12 && Debugger.IsAttached)
            {
                if (pagerRxDebugWindow == null || !pagerRxDebugWindow.IsLoaded)
                {
                    pagerRxDebugWindow = new PagerRxDebugWindow();
                }

                pagerRxDebugWindow.Show();
                pagerRxDebugWindow.Activate();

                e.Handled = true;
            }
        }

        private void ResumeMonitor_ContentRendered(object? sender, EventArgs e)
        {
            vm.HandleShown();
        }

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is not cancelled here; the view is only notified.
            vm.HandleClosing();
        }
}

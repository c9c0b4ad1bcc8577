using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Alarmmonitor.Form.SettingsUI;

/// <summary>
/// Opens the loader shown while the program starts. The loader runs on its own UI thread, so it
/// keeps painting while the main thread builds the monitor.
/// </summary>
public static class HostFactory
{
    private static HostController? _current;

    /// <summary>Opens the loader and returns its controller.</summary>
    public static HostController Open()
    {
        var ready = new ManualResetEventSlim();
        HostController? host = null;
        var thread = new Thread(() =>
        {
            host = new HostController();
            ready.Set();
            Dispatcher.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
        return _current = host!;
    }

    /// <summary>The open loader, null once it is closed or before it was opened.</summary>
    public static HostController? Current() => _current is { IsClosed: false } host ? host : null;
}

/// <summary>The loader window: brand line, progress text and a running bar.</summary>
public sealed class HostController
{
    private readonly Window _window;
    private readonly TextBlock _brand;
    private readonly TextBlock _progress;
    private readonly Dispatcher _dispatcher;

    public bool IsClosed { get; private set; }

    internal HostController()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _brand = new TextBlock { FontSize = 14, Foreground = Brushes.LightGray, HorizontalAlignment = HorizontalAlignment.Center };
        _progress = new TextBlock { FontSize = 12, Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Alarmmonitor", FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(_brand);
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 16, 0, 0) });
        panel.Children.Add(_progress);
        _window = new Window
        {
            Width = 460,
            Height = 200,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true,
            Topmost = true,
            Title = "Alarmmonitor",
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            Content = panel,
        };
        _window.Closed += (_, _) => { IsClosed = true; _dispatcher.BeginInvokeShutdown(DispatcherPriority.Background); };
        _window.Show();
    }

    /// <summary>Shows a progress text.</summary>
    public void SetProgress(string text) => _dispatcher.BeginInvoke(() => _progress.Text = text);

    /// <summary>Shows the brand (licence mode and customer).</summary>
    public void SetBrand(string text) => _dispatcher.BeginInvoke(() => _brand.Text = text);

    /// <summary>Closes the loader; more calls do nothing.</summary>
    public void Close()
    {
        if (IsClosed) return;
        _dispatcher.BeginInvoke(() => { if (!IsClosed) _window.Close(); });
    }
}

/*
 * Supplies the data for a weather table: the control sets a WeatherDataViewModel as its
 * DataContext and exposes it so callers can fill in values. The view models derive from
 * ObservableModel, whose SetField stores a value and raises PropertyChanged only when it differs.
 * Texts start as "---" and colours as grey hex strings until set, and the fire-weather list holds
 * three day rows created up front. WeatherWarningCard holds a headline, its colours and optional
 * description and instruction text, fixed at creation.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alarmmonitor;

using WpfColor = System.Windows.Media.Color;

namespace Alarmmonitor.Form.ScreensUI;

/// <summary>
/// Wetter-Tabelle
/// </summary>
[SupportedOSPlatform("windows")]
public partial class ScreenWeatherDataControl : UserControl
{
    /// <summary>
    /// Exposes the same instance that serves as DataContext, so callers update the view by setting
    /// its properties rather than replacing it.
    /// </summary>
    public WeatherDataViewModel ViewModel { get { return _vm; } }
    private readonly WeatherDataViewModel _vm = new WeatherDataViewModel();
    public ScreenWeatherDataControl()
    {
        InitializeComponent();
        this.DataContext = ViewModel;
    }
}

[SupportedOSPlatform("windows")]
public class ObservableModel : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises the event under
    /// its own name without passing it.
    /// </summary>
    protected void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Object.Equals compares strings and bools by value, so assigning the same text again
        // raises no event; two nulls also count as equal.
        if(Equals(field, value))
        {
            return;
        }
        field = value;
        // The field is written before the event, so handlers that read the property see the new
        // value; with no subscribers nothing is raised.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
/// <summary>
/// One day row of the fire-weather table: seven display texts plus a colour per cell and one score
/// colour, each colour a hex string.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FireWeatherDayViewModel : ObservableModel
{
    public string Day { get => _day; set => SetField(ref _day, value); }
    public string TMax { get => _tMax; set => SetField(ref _tMax, value); }
    public string TAvg { get => _tAvg; set => SetField(ref _tAvg, value); }
    public string WMax { get => _wMax; set => SetField(ref _wMax, value); }
    public string WAvg { get => _wAvg; set => SetField(ref _wAvg, value); }
    public string HMin { get => _hMin; set => SetField(ref _hMin, value); }
    public string HAvg { get => _hAvg; set => SetField(ref _hAvg, value); }
    public string ScoreColor { get => _scoreColor; set => SetField(ref _scoreColor, value); }
    public string TMaxColor { get => _tMaxColor; set => SetField(ref _tMaxColor, value); }
    public string TAvgColor { get => _tAvgColor; set => SetField(ref _tAvgColor, value); }
    public string WMaxColor { get => _wMaxColor; set => SetField(ref _wMaxColor, value); }
    public string WAvgColor { get => _wAvgColor; set => SetField(ref _wAvgColor, value); }
    public string HMinColor { get => _hMinColor; set => SetField(ref _hMinColor, value); }
    public string HAvgColor { get => _hAvgColor; set => SetField(ref _hAvgColor, value); }
    /// <summary>
    /// Texts default to "---" so an unfilled row shows a placeholder instead of an empty cell.
    /// </summary>
    private string _day = "---";
    private string _tMax = "---";
    private string _tAvg = "---";
    private string _wMax = "---";
    private string _wAvg = "---";
    private string _hMin = "---";
    private string _hAvg = "---";
    private string _scoreColor = "#555555";
    private string _tMaxColor = "#888888";
    private string _tAvgColor = "#888888";
    private string _wMaxColor = "#888888";
    private string _wAvgColor = "#888888";
    private string _hMinColor = "#888888";
    private string _hAvgColor = "#888888";
}
/// <summary>
/// Values are held as preformatted strings, so any formatting is done by whoever sets them.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WeatherDataViewModel : ObservableModel
{
    public string Stand { get => _stand; set => SetField(ref _stand, value); }
    public string Temp { get => _temp; set => SetField(ref _temp, value); }
    public string Hum { get => _hum; set => SetField(ref _hum, value); }
    public string Wind { get => _wind; set => SetField(ref _wind, value); }
    public string Gust { get => _gust; set => SetField(ref _gust, value); }
    public string Dir { get => _dir; set => SetField(ref _dir, value); }
    public string Beaufort { get => _beaufort; set => SetField(ref _beaufort, value); }
    public string R60 { get => _r60; set => SetField(ref _r60, value); }
    public string R24 { get => _r24; set => SetField(ref _r24, value); }
    public string RDay { get => _rDay; set => SetField(ref _rDay, value); }
    public string RMonth { get => _rMonth; set => SetField(ref _rMonth, value); }
    public string RainInt { get => _rainInt; set => SetField(ref _rainInt, value); }
    public string TrendT { get => _trendT; set => SetField(ref _trendT, value); }
    public string TrendP { get => _trendP; set => SetField(ref _trendP, value); }
    public string MedianToday { get => _medianToday; set => SetField(ref _medianToday, value); }
    public string Forecast2h { get => _forecast2h; set => SetField(ref _forecast2h, value); }
    public string FwState { get => _fwState; set => SetField(ref _fwState, value); }
    public bool FireWeatherVisible
    {
        get => _fireWeatherVisible;
        set => SetField(ref _fireWeatherVisible, value);
    }
    public bool IsLoading { get => _isLoading; set => SetField(ref _isLoading, value); }
    public string FwCardColor { get => _fwCardColor; set => SetField(ref _fwCardColor, value); }
    /// <summary>
    /// There is no setter, so callers edit the three existing rows instead of replacing the
    /// collection, and the binding keeps the same instance.
    /// </summary>
    public ObservableCollection<FireWeatherDayViewModel> FireDays { get => _fireDays; }
    private bool _fireWeatherVisible;
    private string _stand = "---";
    private string _temp = "---";
    private string _hum = "---";
    private string _wind = "---";
    private string _gust = "---";
    private string _dir = "---";
    private string _beaufort = "---";
    private string _r60 = "---";
    private string _r24 = "---";
    private string _rDay = "---";
    private string _rMonth = "---";
    private string _rainInt = "---";
    private string _trendT = "---";
    private string _trendP = "---";
    private string _medianToday = "---";
    private string _forecast2h = "---";
    private string _fwState = "---";
    /// <summary>
    /// Three rows exist from construction and this class never adds or removes rows, so the table
    /// shows three placeholder days until they are filled.
    /// </summary>
    private readonly ObservableCollection<FireWeatherDayViewModel> _fireDays =
    [
        new FireWeatherDayViewModel(),
        new FireWeatherDayViewModel(),
        new FireWeatherDayViewModel()
    ];
    private string _fwCardColor = "#555555";
    private bool _isLoading = true;
}
/// <summary>
/// Init-only properties fix a card's content at creation, and the class raises no change
/// notifications, so a changed warning needs a new card.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WeatherWarningCard
{
    public string HeadlineText { get; init; } = string.Empty;
    public Brush HeadlineBackground { get; init; } = Brushes.Gray;
    public Brush HeadlineForeground { get; init; } = Brushes.White;
    /// <summary>
    /// The Has flags are separate from the texts, so a caller sets them alongside DescriptionText
    /// and InstructionText.
    /// </summary>
    public bool HasDescription { get; init; }
    public string DescriptionText { get; init; } = string.Empty;
    public bool HasInstruction { get; init; }
    public string InstructionText { get; init; } = string.Empty;
}

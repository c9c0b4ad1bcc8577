using System.Windows.Media;
using Alarmmonitor.Form;

namespace Alarmmonitor.Class.TMO
{
    /// <summary>Colours the "status for all" lamp of the overview: green when all may send status, red otherwise.</summary>
    public sealed class IndicatorFillContext
    {
        public bool Active;

        public void ApplyIndicatorFill()
        {
            if (FormMonitor.FrmOverview?.statusIndicator is { } lamp)
                lamp.Fill = Active ? Brushes.LimeGreen : Brushes.Red;
        }
    }
}

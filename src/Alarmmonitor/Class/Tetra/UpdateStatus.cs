using System.Collections.Generic;
using System.Windows.Markup;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>One choice of the status refresh box of the monitor view ("Automatisch", "Manuell").</summary>
    [ContentProperty(nameof(Name))]
    public class UpdateStatus
    {
        public string Name { get; set; } = "";

        public override string ToString() => Name;
    }

    /// <summary>The choices of the status refresh box, as written in FormMonitor.xaml.</summary>
    public class UpdateStatusos : List<UpdateStatus>
    {
    }
}

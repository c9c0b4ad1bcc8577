/*
 * WPF user control that lists monitor groups in its GroupList element; the caller fills it through
 * SetGroups once the constructor has loaded the XAML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Versioning;
using Alarmmonitor.Class;

namespace Alarmmonitor.Form.ScreensUI
{
    [SupportedOSPlatform("windows")]
    public partial class AlarmSubscriberGridControl : UserControl
    {
        public AlarmSubscriberGridControl()
        {
            InitializeComponent();
        }

        /// <param name="groups">Sequence of monitor groups</param>
        public void SetGroups(IEnumerable<MonitorGroup> groups)
        {
            // ToList takes a one-time snapshot, so later changes to the source sequence don't
            // appear, and a null groups throws.
            GroupList.ItemsSource = groups.ToList();
        }
    }
}

/*
 * WPF user control that shows monitor groups in its GroupList element; InitializeComponent in the
 * constructor creates that element, which SetGroups needs.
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
    public partial class ScreenAvailabilityControl : UserControl
    {
        public ScreenAvailabilityControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Binder grupperna till den grafiska vyn.
        /// </summary>
        public void SetGroups(IEnumerable<MonitorGroup> groups)
        {
            // Binding a copied list runs a lazy query only once, and each call replaces the whole
            // set of groups shown before.
            GroupList.ItemsSource = groups.ToList();
        }
    }
}

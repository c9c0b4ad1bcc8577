/*
 * Keeps a bound list of level view models in step with the current level records. Renew updates
 * the entries it matches by image name in place, adds entries for new names and removes entries
 * whose name no longer appears.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows.Controls;
using AlarmJobs;
using Alarmmonitor.Form.Pegel;

namespace Alarmmonitor.Form.ScreensUI;

[SupportedOSPlatform("windows")]
public partial class ScreenPegelControl : UserControl
{
    private readonly ObservableCollection<PegelViewModel> _pegelList = new ObservableCollection<PegelViewModel>();
    public ScreenPegelControl()
    {
        InitializeComponent();
        // Binding the collection itself means adds and removes made in Renew show up in the items
        // control without rebinding.
        this.PegelItemsControl.ItemsSource = _pegelList;
    }
    public void Renew()
    {
        // Anzeigen aktualisieren
        List<PegelRecord> list = PegelRecord.YieldPegelImages().Where(f => !string.IsNullOrWhiteSpace(f.ImageName) && f.PegelLevels.Entries.Count > 0).ToList();
        foreach(PegelRecord pegel in list)
        {
            // Matching is by name only, so if two records share an image name, the first adds the
            // entry and the second is applied onto that same entry.
            PegelViewModel? vmListItem = _pegelList.FirstOrDefault(x => x.Name == pegel.ImageName);
            if(vmListItem == null)
            {
                _pegelList.Add(PegelViewModel.Create(pegel));
            }
            else
            {
                vmListItem.Apply(pegel);
            }
        }
        HashSet<string> activeNames = list.Select(x => x.ImageName).ToHashSet();
        // ToList takes a snapshot of the stale entries first, because removing from the collection
        // while enumerating it would throw.
        foreach(PegelViewModel vm in _pegelList.Where(x => !activeNames.Contains(x.Name)).ToList())
        {
            _ = _pegelList.Remove(vm);
        }
    }
}

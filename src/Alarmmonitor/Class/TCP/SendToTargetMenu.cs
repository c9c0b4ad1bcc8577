/*
 * Builds a submenu that pushes one settings item to other machines. Build looks up a display label
 * for the data type and asks SettingsItemPush for the available targets. It then adds an entry for
 * all targets, a separator, and one entry per target. Each click calls getJson at that moment and
 * passes any non-blank JSON to SettingsItemPush.Send.
 */
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Form.Styles;
using Localization;

namespace Alarmmonitor.Class.TCP;

public static class SendToTargetMenu
{
    /// <summary>
    /// Wraps the submenu from Build in a new context menu as its only item.
    /// </summary>
    public static System.Windows.Controls.ContextMenu CreateContextMenu(
        string dataType,
        Func<string> getJson)
    {
        ContextMenu menu = ContextMenus.Erzeuge();
        menu.Items.Add(Build(dataType, getJson));
        return menu;
    }

    public static MenuItem Build(
        string dataType,
        Func<string> getJson)
    {
        // An unknown data type gets a generic label instead of failing.
        string typeLabel = SettingsItemSync.TypeLabels.TryGetValue(dataType, out string? l)
            ? l : StringTable.aKC();
        MenuItem parent = ContextMenus.Untermenue(
            StringTable.aKc(), StringTable.aKD() + typeLabel + StringTable.GetCachedString126());

        var targets = SettingsItemPush.GetAvailableTargets();
        // With no targets, the submenu is disabled and its header replaced, so an empty submenu
        // never opens.
        if (targets.Count == 0)
        {
            parent.IsEnabled = false;
            parent.Header = StringTable.aKd();
            return parent;
        }

        MenuItem allItem = ContextMenus.MenuEntry(StringTable.aKE(), StringTable.Hv(),
            (_, _) =>
            {
                // The JSON is produced at click time, so the item's current state is sent; a blank
                // result sends nothing.
                var json = getJson();
                if (!string.IsNullOrWhiteSpace(json))
                    SettingsItemPush.Send(StringTable.Fe(), dataType, json);
            });
        parent.Items.Add(allItem);
        parent.Items.Add(ContextMenus.Trenner());

        // Each lambda captures its own machineId, because the foreach variable is fresh on every
        // iteration.
        foreach (var (machineId, label) in targets)
        {
            MenuItem item = ContextMenus.MenuEntry(StringTable.nR(), label, (_, _) =>
            {
                var json = getJson();
                if (!string.IsNullOrWhiteSpace(json))
                    SettingsItemPush.Send(machineId, dataType, json);
            });
            parent.Items.Add(item);
        }

        return parent;
    }
}

using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Form;

namespace Alarmmonitor.Class.SendDataToWeb;

/// <summary>
/// Loest die quellenneutralen Geraetekennungen ("" = Standard, "PAGER" = P8GR,
/// sonst Motorola-ID) auf konfigurierte Geraete auf.
/// </summary>
public static class RadioDeviceResolver
{
    public const string DefaultKey = "";
    public const string PagerKey = "PAGER";

    /// <summary>
    /// A blank key never matches, so devices with an empty Port or DisplayName are not picked by
    /// the empty text.
    /// </summary>
    private static bool Eq(string candidate, string key) =>
        !string.IsNullOrWhiteSpace(key) &&
        string.Equals(candidate, key.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary> Pager-Ruf-Bezeichnung (konfigurierbar, Standard P8GR4). </summary>
    public static string PagerName =>
        string.IsNullOrWhiteSpace(Settings.PagerName) ? "P8GR4" : Settings.PagerName;

    /// <summary> Alle aktuell gueltigen Auswahlmoeglichkeiten (Standard + Motorola + Pager). </summary>
    public static List<RadioDeviceOption> GetOptions(bool includeDefault = true)
    {
        var list = new List<RadioDeviceOption>();
        if (includeDefault)
        {
            list.Add(new RadioDeviceOption { Key = DefaultKey,
                Name = "(Standard-Funk: " + GetDefaultName() + ")" });
        }

        // Fester Eintrag P8GR4
        list.Add(new RadioDeviceOption { Key = PagerKey, Name = PagerName });

        for (int i = 0; i < FormMonitor.ComToMotorolaList.Count; i++)
        {
            var dev = FormMonitor.ComToMotorolaList[i];
            list.Add(new RadioDeviceOption { Key = dev.Id, Name = GetDeviceName(dev, i) });
        }
        return list;
    }

    /// <summary>
    /// Bestimmt den Anzeigenamen eines Funkgeraets:
    /// 1) dev.DisplayName
    /// 2) konfigurierte Bezeichnung (Settings.MotorolaNames[i])
    /// 3) Fallback "Motorola N"
    /// </summary>
    public static string GetDeviceName(ComToMotorola dev, int index)
    {
        if (!string.IsNullOrWhiteSpace(dev.DisplayName))
            return dev.DisplayName;
        if (index >= 0 && index < Settings.MotorolaNames.Count
            && !string.IsNullOrWhiteSpace(Settings.MotorolaNames[index]))
            return Settings.MotorolaNames[index];
        // The index is -1 when the device is not in the list. Index 0 gives "Motorola 1".
        return index < 0 ? "Motorola" : $"Motorola {index + 1}";
    }

    public static string GetDeviceName(ComToMotorola dev) =>
        dev == null ? "" : GetDeviceName(dev, FormMonitor.ComToMotorolaList.IndexOf(dev));

    /// <summary> Anzeigename des Standard-Funkgeraets; ohne passendes Motorola-Geraet der Pager-Name </summary>
    public static string GetDefaultName()
    {
        string key = Settings.DefaultSendDevice ?? DefaultKey;
        if (string.IsNullOrWhiteSpace(key) || key == PagerKey) return PagerName;

        var dev = FormMonitor.ComToMotorolaList
            .FirstOrDefault(c => string.Equals(c.Id, key, StringComparison.OrdinalIgnoreCase));
        if (dev == null) return PagerName;

        return GetDeviceName(dev, FormMonitor.ComToMotorolaList.IndexOf(dev));
    }

    /// <summary> Anzeigename fuer eine Kennung ("" = Standard, "PAGER" = P8GR, sonst Motorola-ID). </summary>
    public static string GetDisplayName(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "(Standard-Funk: " + GetDefaultName() + ")";
        if (key == PagerKey) return PagerName;

        var dev = FormMonitor.ComToMotorolaList
            .FirstOrDefault(c => string.Equals(c.Id, key, StringComparison.OrdinalIgnoreCase));
        // An unknown key is shown as the raw key, while Resolve sends it to the default device.
        return dev != null ? GetDeviceName(dev, FormMonitor.ComToMotorolaList.IndexOf(dev)) : key!;
    }

    /// <summary>
    /// Loest eine quellenneutrale Kennung in eine Sendekanal-Instanz auf.
    /// "" oder unbekannt = Standard.
    /// </summary>
    public static IRadioDevice? Resolve(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return ResolveDefault();
        // The match is exact and case-sensitive, so "pager" goes through the Motorola lookup and
        // falls back to the default.
        if (key == PagerKey) return P8GrRadioDevice.Instance;

        // Motorola-Geraet ueber ComToMotorola.Id
        var dev = FormMonitor.ComToMotorolaList
            .FirstOrDefault(c => string.Equals(c.Id, key, StringComparison.OrdinalIgnoreCase));
        if (dev == null) return ResolveDefault();

        return new MotorolaRadioDevice(dev, GetDeviceName(dev, FormMonitor.ComToMotorolaList.IndexOf(dev)));
    }

    /// <summary> Loest eine lesbare Bezeichnung ('P8GR4', 'Motorola 1', Port oder direkte ID) auf. </summary>
    public static IRadioDevice? ResolveByName(string? name)
    {
        // Unlike Resolve, blank or unknown names give null rather than the default device.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var n = name.Trim();

        // The literal P8GR4 is always accepted, even when another pager name is configured.
        if (string.Equals(n, PagerName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(n, "P8GR4", StringComparison.OrdinalIgnoreCase))
        {
            return P8GrRadioDevice.Instance;
        }

        // Motorola-Geraete per berechneten Anzeigenamen oder direktem ID-Wert
        for (int i = 0; i < FormMonitor.ComToMotorolaList.Count; i++)
        {
            var dev = FormMonitor.ComToMotorolaList[i];
            // The first device matching any of these wins. A name that is one device's port and
            // another's computed name picks whichever comes first in the list.
            if (Eq(n, GetDeviceName(dev, i)) ||
                Eq(n, dev.DisplayName) ||
                Eq(n, $"Motorola {i + 1}") ||
                Eq(n, dev.Port) ||
                Eq(n, dev.Id))
            {
                return new MotorolaRadioDevice(dev, GetDeviceName(dev, i));
            }
        }

        return null;
    }

    /// <summary>
    /// Ersatz-Funkgeraet finden: das erste gerade verfuegbare Geraet,
    /// das NICHT das (ausgefallene) bisher verwendete Geraet ist. null wenn keines vorhanden.
    /// </summary>
    public static IRadioDevice? ResolveFallback(IRadioDevice? used)
    {
        var widerName = used?.DisplayName ?? "";
        // The default entry is left out, so the pager is tried first, then the Motorola devices in
        // list order.
        foreach (var opt in GetOptions(false))
        {
            // A Motorola device with a blank Id resolves to the default device here, not to
            // itself.
            var dev = Resolve(opt.Key);
            if (dev == null || !dev.IsOpen) continue;
            // Devices are compared by display name, ignoring case, so any device that shares the
            // failed device's name is skipped as well. With used null the name is empty, and only
            // a device with an empty display name is skipped.
            if (string.Equals(dev.DisplayName, widerName, StringComparison.OrdinalIgnoreCase)) continue;
            return dev;
        }
        return null;
    }

    /// <summary> Loest das konfigurierte Standard-Geraet ("DefaultSendDevice"). </summary>
    public static IRadioDevice ResolveDefault()
    {
        string key = Settings.DefaultSendDevice ?? DefaultKey;
        if (string.IsNullOrWhiteSpace(key) || key == PagerKey) return P8GrRadioDevice.Instance;

        var dev = FormMonitor.ComToMotorolaList
            .FirstOrDefault(c => string.Equals(c.Id, key, StringComparison.OrdinalIgnoreCase));
        // A stored Id that is no longer configured falls back to the pager.
        if (dev == null) return P8GrRadioDevice.Instance;

        return new MotorolaRadioDevice(dev, GetDeviceName(dev, FormMonitor.ComToMotorolaList.IndexOf(dev)));
    }
}

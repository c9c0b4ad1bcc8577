namespace Alarmmonitor.Class.Security;

/// <summary>
/// Fields of the stored license as TryReadLicense returns it; the initial values only apply where
/// nothing else sets them.
/// </summary>
public sealed class LicensePayload
{
    public Guid Id { get; set; }

    public int Version { get; set; } = 2;

    public DateTime Created { get; set; } = DateTime.UtcNow;

    public string Customer { get; set; } = Language.Empty;

    public LicenseMode Mode { get; set; }

    public LicenseBinding Binding { get; set; }

    public string HardwareId { get; set; } = Language.Empty;

    public DateTime? Expiry { get; set; }

    /// <summary>
    /// ISSIs match ignoring case, as the seen set does.
    /// </summary>
    public HashSet<string> Issis { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public int? MaxClients { get; set; }
}

/// <summary>Die Ausprägung der Lizenz, wie sie in den unteren zwei Bits des Kopfbytes steht.</summary>
public enum LicenseMode { Core, Prime, Apex }

/// <summary>
/// Woran die Lizenz gebunden ist: an die Hardware-ID oder nicht an ein Gerät (portabel); eine
/// portable Lizenz ist an die lizenzierten ISSIs im Funkverkehr gebunden.
/// </summary>
public enum LicenseBinding { Portable, Hardware, Issi = Portable }

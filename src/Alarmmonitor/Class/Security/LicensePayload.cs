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

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Localization;

namespace Alarmmonitor.Class.Security;

/// <summary>
/// Geheimnisse in der Settings.xml schützen: als "DPAPI:"-Blob (DPAPI-CurrentUser), also nur am
/// Ursprungs-Windows-Konto entpackbar. Für Sicherungen werden sie in eine übertragbare
/// "TRANSFER:"-Form gewandelt und am Ziel wieder lokal geschützt.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecretStore
{
    private const string Marker = "DPAPI:";
    private const string TransferMarker = "TRANSFER:";
    public const string SettingsFileName = "Settings.xml";

    /// <summary>
    /// The same entropy must be supplied on Protect and Unprotect, otherwise existing blobs no
    /// longer open.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(StringTable.SecretEntropyText());

    /// <summary>Settings-Elemente mit Geheimnis, die geschützt beziehungsweise entsperrt werden</summary>
    public static readonly string[] SecretElementNames =
        [StringTable.SecretElement1(), StringTable.SecretElement2(), StringTable.SecretElement3(), StringTable.SecretElement4(), StringTable.SecretElement5(), StringTable.SecretElement6(), StringTable.SecretElement7(), StringTable.SecretElement8()];
    private static readonly HashSet<string> SecretElementSet = new(SecretElementNames, StringComparer.OrdinalIgnoreCase);

    // Cache je Name: zuletzt bekannter Klartext und der zugehörige DPAPI-Wert.
    private static readonly Dictionary<string, (string Plain, string Protected)> DecryptCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Name-bewusste Variante von Protect: ist genau dieser Klartext unter dem Namen schon geschützt,
    /// wird der gemerkte DPAPI-Wert zurückgegeben, sonst neu geschützt und gemerkt.
    /// </summary>
    public static string Protect(string? plain, string name)
    {
        plain ??= "";
        if (plain.Length == 0) return "";
        lock (DecryptCache)
        {
            // DPAPI produces a different blob on each call. Reusing the remembered blob keeps
            // unchanged secrets byte-identical, so saving does not rewrite values needlessly.
            if (DecryptCache.TryGetValue(name, out var hit) && string.Equals(hit.Plain, plain, StringComparison.Ordinal))
                return hit.Protected;
        }
        string protectedValue = Protect(plain);
        Remember(name, plain, protectedValue);
        return protectedValue;
    }

    /// <summary>Name-bewusste Variante für GetValue: entspricht Unprotect(stored), merkt sich den Fund.</summary>
    public static string Unprotect(string? stored, string name)
    {
        string plain = Unprotect(stored);
        // This remembers the stored blob together with its plaintext, so a later Protect of the
        // same text returns that exact blob.
        Remember(name, plain, stored ?? "");
        return plain;
    }

    private static void Remember(string? name, string plain, string protectedValue)
    {
        // Empty values are never cached, so an empty secret always stays "" and never maps to a
        // blob.
        if (string.IsNullOrEmpty(name) || plain.Length == 0 || protectedValue.Length == 0) return;
        lock (DecryptCache) DecryptCache[name] = (plain, protectedValue);
    }

    /// <summary>Klartext mit DPAPI (CurrentUser) schützen, "" wenn leer oder bei Fehler</summary>
    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        try
        {
            byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
            // The marker lets Unprotect and WrapPortable recognise protected values. The Base64
            // text keeps the blob XML-safe.
            return Marker + Convert.ToBase64String(blob);
        }
        catch (Exception ex)
        {
            Log.AddLine(StringTable.ProtectFailedText() + ex.Message, Log.Mode.minimal, StringTable.GetCachedString82(),
                        null, null, default, null, StringTable.SecretProtectContext(), StringTable.SecretStoreCategory());
            return "";
        }
    }

    /// <summary>Geschützten Wert entsperren, "" wenn leer, ohne Marker oder nicht entsperrbar</summary>
    public static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        // Values without the marker, including plaintext and TRANSFER: values, are not returned.
        // The result is "".
        if (!stored.StartsWith(Marker, StringComparison.Ordinal))
        {
            Log.AddLine(StringTable.UnprotectMissingMarkerText(), Log.Mode.minimal, StringTable.GetCachedString82(),
                        null, null, default, null, StringTable.SecretUnprotectContext(), StringTable.SecretStoreCategory());
            return "";
        }
        try
        {
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored[Marker.Length..]), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            Log.AddLine(StringTable.UnprotectFailedText() + ex.Message, Log.Mode.minimal, StringTable.GetCachedString82(),
                        null, null, default, null, StringTable.SecretUnprotectContext(), StringTable.SecretStoreCategory());
            return "";
        }
    }

    /// <summary>Alle geschützten Geheimnisse der Settings-Datei in die übertragbare Form wandeln</summary>
    public static byte[] MakePortable(byte[] settingsXml)
    {
        return TransformSettingsSecrets(settingsXml, WrapPortable);
    }

    /// <summary>XDocument in-place in die übertragbare Form wandeln</summary>
    public static void MakePortable(XDocument doc)
    {
        TransformSecretElements(doc, WrapPortable);
    }

    /// <summary>"DPAPI:"-Wert entsperren und als "TRANSFER:"-Wert ablegen, andere Werte bleiben</summary>
    private static string WrapPortable(string v)
    {
        return v.StartsWith(Marker, StringComparison.Ordinal)
            ? TransferMarker + Convert.ToBase64String(Encoding.UTF8.GetBytes(Unprotect(v)))
            : v;
    }

    /// <summary>Übertragbare Geheimnisse der Settings-Datei unter diesem Konto wieder schützen</summary>
    public static byte[] MakeLocal(byte[] settingsXml)
    {
        return TransformSettingsSecrets(settingsXml, UnwrapToLocal);
    }

    /// <summary>XDocument in-place wieder lokal schützen</summary>
    public static void MakeLocal(XDocument doc)
    {
        TransformSecretElements(doc, UnwrapToLocal);
    }

    /// <summary>"TRANSFER:"-Wert auspacken und per DPAPI schützen, andere Werte bleiben, "" bei Fehler</summary>
    private static string UnwrapToLocal(string v)
    {
        // Values already in DPAPI form, or plaintext, pass through unchanged, so running this
        // twice is harmless.
        if (!v.StartsWith(TransferMarker, StringComparison.Ordinal)) return v;
        try
        {
            return Protect(Encoding.UTF8.GetString(Convert.FromBase64String(v[TransferMarker.Length..])));
        }
        catch
        {
            // Invalid Base64 empties the secret instead of keeping an unreadable TRANSFER value.
            return "";
        }
    }

    /// <summary>Settings-Datei auf der Platte wieder lokal schützen, nur schreiben wenn sich etwas ändert</summary>
    public static void MakeLocalInPlace(string settingsXmlPath)
    {
        try
        {
            if (!File.Exists(settingsXmlPath)) return;
            byte[] bytes = File.ReadAllBytes(settingsXmlPath);
            byte[] local = MakeLocal(bytes);
            // A byte comparison avoids rewriting the file, and its timestamp, when there is
            // nothing to convert.
            if (!bytes.AsSpan().SequenceEqual(local))
                File.WriteAllBytes(settingsXmlPath, local);
        }
        catch (Exception ex)
        {
            Log.AddLine(StringTable.MakeLocalFailedText() + ex.Message, Log.Mode.minimal, StringTable.GetCachedString82(),
                        null, null, default, null, StringTable.SecretLocalizeContext(), StringTable.SecretStoreCategory());
        }
    }

    private static byte[] TransformSettingsSecrets(byte[] settingsXml, Func<string, string> wrap)
    {
        try
        {
            using var ms = new MemoryStream(settingsXml);
            var doc = XDocument.Load(ms);
            // When nothing changed, the original bytes are returned unchanged, without an XML
            // round trip that would reformat them. This lets MakeLocalInPlace detect the no-change
            // case.
            if (!TransformSecretElements(doc, wrap)) return settingsXml;
            var outMs = new MemoryStream();
            try { doc.Save(outMs); return outMs.ToArray(); }
            finally { outMs.Dispose(); }
        }
        catch (Exception ex)
        {
            Log.AddLine(StringTable.TransformFailedText() + ex.Message, Log.Mode.minimal, StringTable.GetCachedString82(),
                        null, null, default, null, StringTable.SecretTransformContext(), StringTable.SecretStoreCategory());
            return settingsXml;
        }
    }

    private static bool TransformSecretElements(XDocument doc, Func<string, string> wrap)
    {
        if (doc.Root == null) return false;
        bool changed = false;
        foreach (var e in doc.Root.Descendants())
        {
            // Matching is by local name and ignores case, at any depth, so secrets nested inside
            // groups are also converted.
            if (!SecretElementSet.Contains(e.Name.LocalName)) continue;
            string wrapped = wrap(e.Value);
            if (wrapped == e.Value) continue;
            e.Value = wrapped;
            changed = true;
        }
        return changed;
    }
}

/*
 * Reads a signed license key. Everything but letters and digits is stripped, the ALP2 prefix is
 * checked, and the rest is decoded from Base32. The trailing signature bytes are split off and
 * verified against the embedded public key with SHA-256. Only verified bytes are parsed, from a
 * flag byte, little-endian day counts, varint-prefixed strings and a delta-coded ISSI list, and
 * the payload gets an ID hashed from the signature. The public helpers then test a parsed payload
 * for expiry, ISSI membership and hardware binding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.Security;

/// <summary>
/// Lizenzprüfung: ALP2-Lizenzschlüssel (Base32) lesen, ECDSA-Signatur prüfen und die Nutzdaten
/// auswerten, dazu Hardware-Bindung, ISSI-Liste und Ablauf.
/// </summary>
public static class LicenseCrypto
{
    private const string Prefix = "ALP2";
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    /// <summary>
    /// Number of raw hardware-ID bytes in the payload, so MatchesHardwareId needs at least 24 hex
    /// digits.
    /// </summary>
    private const int MacLength = 12;
    /// <summary>
    /// Fixed-length signature in .NET's default IEEE P1363 form, taken from the end of the decoded
    /// bytes.
    /// </summary>
    private const int SignatureLength = 64;
    private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpb0Jx/fiKg/+gTZhCqb1AH+F85GN\r\nmAWfzgsOo3cYmynmAAbysoPFDdBkDoIT3Mw3NMFmnTus08OgNCIBDdzspw==\r\n-----END PUBLIC KEY-----";
    /// <summary>
    /// Base for the two-byte day counts, so dates reach at most 65535 days past it.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(2020, 1, 1);

    public static string ConvertToSHA1(string value)
    {
        // Returns 40 uppercase hex characters of the SHA-1 of the UTF-8 bytes.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>ALP2-Lizenz lesen + Signatur verifizieren. True mit geparsten Daten, sonst False.</summary>
    public static bool TryReadLicense(string? license, [NotNullWhen(true)] out LicensePayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(license)) return false;
        // Grouped keys with dashes or spaces still parse, and lowercase input is uppercased to
        // match the Base32 alphabet.
        string clean = Clean(license);
        if (!clean.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        return TryParse(clean[Prefix.Length..], out payload);
    }

    private static bool TryParse(string body, [NotNullWhen(true)] out LicensePayload? payload)
    {
        payload = null;
        try
        {
            byte[] raw = FromBase32(body);
            // At least one payload byte must precede the signature.
            if (raw.Length <= SignatureLength) return false;
            byte[] payloadBytes = new byte[raw.Length - SignatureLength];
            byte[] signature = new byte[SignatureLength];
            Buffer.BlockCopy(raw, 0, payloadBytes, 0, payloadBytes.Length);
            Buffer.BlockCopy(raw, payloadBytes.Length, signature, 0, SignatureLength);
            // The signature is checked before any decoding, so unverified bytes are never parsed.
            if (!Verify(PublicKeyPem, payloadBytes, signature)) return false;
            payload = DecodeBinary(payloadBytes);
            // The same signature always yields the same ID.
            payload.Id = DeriveId(signature);
            return true;
        }
        catch
        {
            // Catches bad Base32 characters, truncated payloads and key or verify errors, so
            // callers only ever see false.
            return false;
        }
    }

    /// <summary>Lizenz ist unbefristet (Payload ohne Ablauf).</summary>
    public static bool IsUnlimited(LicensePayload payload) => payload.Expiry == null;

    /// <summary>Lizenz ist abgelaufen (Ablauftag liegt vor heute).</summary>
    public static bool IsExpired(LicensePayload payload) =>
        payload.Expiry != null && payload.Expiry.Value.Date < DateTime.Today;

    /// <summary>Liegt die ISSI in der signierten ISSI-Whitelist?</summary>
    public static bool HasIssi(LicensePayload payload, string? issi)
    {
        if (payload?.Issis == null) return false;
        if (payload.Issis.Contains(issi!)) return true;
        // After no exact match, compares the TetraId.Short forms of both sides; an empty short
        // form ends with false.
        string shortId = TetraId.Short(issi);
        if (shortId.Length == 0) return false;
        foreach (string entry in payload.Issis)
            if (TetraId.Short(entry) == shortId) return true;
        return false;
    }

    /// <summary>
    /// Binding-Vergleich für die Hardware-gebundene Lizenz: die Hardware-ID im Payload (mindestens
    /// zwölf Byte) muss am Anfang der lokalen Hardware-ID stehen.
    /// </summary>
    public static bool MatchesHardwareId(LicensePayload payload, string? hardwareId)
    {
        string licenseId = NormalizeHex(payload?.HardwareId);
        string local = NormalizeHex(hardwareId);
        // For example, a licensed ID of 24 digits matches a local "00:1a:2b:..." value whose
        // normalized form starts with those digits.
        if (licenseId.Length < MacLength * 2 || local.Length < licenseId.Length)
        {
            return false;
        }
        return local.StartsWith(licenseId, StringComparison.Ordinal);
    }

    private static string NormalizeHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Keeps only hex digits, uppercased, so "00-1a" and "00:1A" both become "001A".
        StringBuilder hex = new(value.Length);
        foreach (char c in value)
            if (Uri.IsHexDigit(c)) hex.Append(char.ToUpperInvariant(c));
        return hex.ToString();
    }

    /// <summary>Lizenz-ID aus der Signatur: SHA-256, erste 16 Byte als Guid.</summary>
    private static Guid DeriveId(byte[] signature)
    {
        byte[] digest = SHA256.HashData(signature);
        return new Guid(digest.AsSpan(0, 16).ToArray());
    }

    private static LicensePayload DecodeBinary(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        // Flag bits: 0-1 mode, 2 hardware binding, 3 expiry present, 4 hardware ID present, 5 max
        // clients present. Fields follow in fixed order: created, expiry, customer, hardware ID,
        // ISSIs, max clients.
        int first = stream.ReadByte();
        if (first < 0) throw new InvalidDataException("LALP2: Payload zu kurz.");

        LicensePayload payload = new()
        {
            Version = 2,
            Mode = (LicenseMode)(first & 0x03),
            Binding = (first & 0x04) != 0 ? LicenseBinding.Hardware : LicenseBinding.Portable,
            Created = ReadDay(stream)
        };
        if ((first & 0x08) != 0) payload.Expiry = ReadDay(stream);

        payload.Customer = ReadString(stream);
        if ((first & 0x10) != 0)
        {
            byte[] mac = new byte[MacLength];
            // Read returns fewer bytes at the end of the stream, which counts as a short payload.
            if (stream.Read(mac, 0, MacLength) != MacLength) throw new InvalidDataException("LALP2: Payload zu kurz.");
            payload.HardwareId = Convert.ToHexString(mac);
        }
        payload.Issis = ReadDeltaSet(stream);
        if ((first & 0x20) != 0) payload.MaxClients = (int)ReadVarInt(stream);
        return payload;
    }

    private static DateTime ReadDay(Stream s)
    {
        int low = s.ReadByte(), high = s.ReadByte();
        if (low < 0 || high < 0) throw new InvalidDataException("LALP2: Payload zu kurz.");
        // Little-endian: bytes 0x2C 0x01 give 300 days after Epoch.
        return Epoch.AddDays(low | (high << 8));
    }

    private static string ReadString(Stream s)
    {
        // The byte length comes first as a varint; zero means an empty string.
        int length = (int)ReadVarInt(s);
        if (length == 0) return "";
        byte[] bytes = new byte[length];
        if (s.Read(bytes, 0, length) != length) throw new InvalidDataException("LALP2: Payload zu kurz.");
        return Encoding.UTF8.GetString(bytes);
    }

    private static HashSet<string> ReadDeltaSet(Stream s)
    {
        HashSet<string> values = new(StringComparer.OrdinalIgnoreCase);
        uint count = ReadVarInt(s);
        uint last = 0;
        for (uint i = 0; i < count; i++)
        {
            // Each entry is stored as the difference to the previous one: deltas 1000, 5, 20 give
            // 1000, 1005, 1025.
            last += ReadVarInt(s);
            values.Add(last.ToString(CultureInfo.InvariantCulture));
        }
        return values;
    }

    private static uint ReadVarInt(Stream s)
    {
        uint value = 0;
        int shift = 0;
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0) throw new InvalidDataException("LALP2: Payload zu kurz.");
            // Seven value bits per byte, low group first, with the high bit meaning that more
            // bytes follow: 0xAC 0x02 gives 44 + 2·128 = 300.
            value |= (uint)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
            shift += 7;
            // Allows at most five bytes, the last one at shift 28.
            if (shift > 28) throw new InvalidDataException("LALP2: Zahl zu lang.");
        }
    }

    private static byte[] FromBase32(string value)
    {
        if (value.Length == 0) return Array.Empty<byte>();
        List<byte> bytes = new(value.Length * 5 / 8 + 1);
        int buffer = 0, bits = 0;
        foreach (char ch in value)
        {
            int index = Base32Alphabet.IndexOf(ch);
            if (index < 0) throw new FormatException("LALP2: ungültiges Base32-Zeichen");
            // Only the lowest `bits` bits of buffer are still pending; older bits have already
            // been emitted.
            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                // Emits the top eight pending bits. Eight characters give 40 bits, or five bytes;
                // fewer than eight leftover bits at the end are dropped.
                bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return bytes.ToArray();
    }

    /// <summary>Nur Buchstaben und Ziffern, uppercase.</summary>
    private static string Clean(string value)
    {
        StringBuilder clean = new(value.Length);
        foreach (char c in value)
            if (char.IsLetterOrDigit(c)) clean.Append(char.ToUpperInvariant(c));
        return clean.ToString();
    }

    private static bool Verify(string publicPem, byte[] data, byte[] signature)
    {
        using ECDsa ecdsa = ECDsa.Create();
        // The key is imported again on every call; nothing is cached.
        ecdsa.ImportFromPem(publicPem);
        return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }
}

using System.Text;
using Alarmmonitor.Class.Security;
using Xunit;

namespace Alarmmonitor.Tests;

// License.Check starts with FormMonitor.GetThis() (WPF): the tests take the LicenseCrypto steps that Check takes, in its order.
public class LicenseTests
{
    /// <summary>"ALP2" and the bytes in Base32, as a key is typed in; no key is signed here.</summary>
    private static string Key(byte[] raw)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var key = new StringBuilder("ALP2");
        int buffer = 0, bits = 0;
        foreach (byte b in raw)
        {
            (buffer, bits) = ((buffer << 8 | b) & 0xFFFF, bits + 8);
            while (bits >= 5) key.Append(alphabet[(buffer >> (bits -= 5)) & 31]);
        }
        if (bits > 0) key.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return key.ToString();
    }

    [Fact]
    public void KeyWithABadSignatureIsRefused()
    {
        // a payload that would decode (Core, portable, created day 0, customer "Test", no ISSIs), then 64 bytes that don't sign it
        byte[] payload = { 0x00, 0x00, 0x00, 4, (byte)'T', (byte)'e', (byte)'s', (byte)'t', 0 };
        byte[] signature = new byte[64];
        new Random(17).NextBytes(signature);
        string key = Key(payload.Concat(signature).ToArray());

        Assert.False(LicenseCrypto.TryReadLicense(key, out var read));
        Assert.Null(read);
        // typed in groups and lower case it is the same key, refused the same way
        Assert.False(LicenseCrypto.TryReadLicense(string.Join("-", key.ToLowerInvariant().Chunk(5).Select(c => new string(c))), out _));
        // no key, another prefix, a character outside Base32, nothing beyond a signature's length
        Assert.False(LicenseCrypto.TryReadLicense("  ", out _));
        Assert.False(LicenseCrypto.TryReadLicense("ALP1" + key[4..], out _));
        Assert.False(LicenseCrypto.TryReadLicense(key + "0", out _));
        Assert.False(LicenseCrypto.TryReadLicense(Key(signature), out _));

        // with no key read, nothing is licensed
        Assert.False(License.licenseValid);
        Assert.False(License.HasFeature(License.LicenseFeature.TriggerActions));
        Assert.Equal(0, License.MaxActions);
    }

    // A key for another machine or past its date would need a signature that verifies, which can't be made here: these checks
    // begin behind the signature, with the payload that TryReadLicense hands to Check.
    [Fact]
    public void KeyForAnotherMachineOrPastItsDateIsRefused()
    {
        string here = License.GetHardwareId();   // this machine, as Check reads it
        var payload = new LicensePayload { Binding = LicenseBinding.Hardware, HardwareId = "0123456789ABCDEF01234567" };
        Assert.NotEqual(here[..24], payload.HardwareId);
        Assert.False(LicenseCrypto.MatchesHardwareId(payload, here));
        // the id is compared as hex: twelve bytes at least, at the start of this machine's id
        payload.HardwareId = string.Join(":", here[..24].ToLowerInvariant().Chunk(2).Select(c => new string(c)));
        Assert.True(LicenseCrypto.MatchesHardwareId(payload, here));
        payload.HardwareId = here[..22];
        Assert.False(LicenseCrypto.MatchesHardwareId(payload, here));
        payload.HardwareId = here[2..26];
        Assert.False(LicenseCrypto.MatchesHardwareId(payload, here));
        Assert.False(LicenseCrypto.MatchesHardwareId(new LicensePayload { HardwareId = here[..24] }, ""));

        // expired is a day before today; the last day still counts, no date never expires
        payload.Expiry = DateTime.Today.AddDays(-1);
        Assert.True(LicenseCrypto.IsExpired(payload));
        payload.Expiry = DateTime.Today.AddHours(1);
        Assert.False(LicenseCrypto.IsExpired(payload));
        payload.Expiry = null;
        Assert.False(LicenseCrypto.IsExpired(payload));
        Assert.True(LicenseCrypto.IsUnlimited(payload));
    }
}

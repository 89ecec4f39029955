using System.Security.Cryptography;
using System.Text;
using WakeControlShared;
using Xunit;

namespace WakeControl.Tests;

public class SharedTests : Harness
{
    private static string Id(string raw)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").Substring(0, 24);
    }

    [Fact]
    public void DeviceIdentityFallsBackToMachineNameAndSkipsPlaceholders()
    {
        Assert.Equal(Id(Environment.MachineName.ToUpperInvariant()), DeviceIdentity.GetStableDeviceId());

        File.WriteAllText("wmic-csproduct.txt", "UUID\r\n00000000-0000-0000-0000-000000000000\r\n");
        File.WriteAllText("wmic-bios.txt", "SerialNumber\r\n  bios-1  \r\n");
        File.WriteAllText("wmic-baseboard.txt", "SerialNumber\r\nTo be filled by O.E.M.\r\n");
        Assert.Equal(Id("BIOS-1"), DeviceIdentity.GetStableDeviceId());

        File.WriteAllText("wmic-csproduct.txt", "UUID\r\nuuid-7\r\n");
        File.WriteAllText("wmic-baseboard.txt", "SerialNumber\r\nboard-3\r\n");
        Assert.Equal(Id("UUID-7|BIOS-1|BOARD-3"), DeviceIdentity.GetStableDeviceId());

        var fingerprint = DeviceIdentity.GetDeviceFingerprint();
        Assert.Equal("bios-1", fingerprint.GetType().GetProperty("biosSerial")!.GetValue(fingerprint));
        string? mac = DeviceIdentity.GetPrimaryEthernetMacAddress();
        Assert.True(mac is null || System.Text.RegularExpressions.Regex.IsMatch(mac, "^([0-9A-F]{2}-){5}[0-9A-F]{2}$"), mac);
    }
}

/*
 * Derives a hardware-based identifier and a descriptive fingerprint for the machine. Both read the
 * product UUID, BIOS serial and baseboard serial through the wmic tool, and SafeValue drops blank
 * values and common placeholder strings. GetStableDeviceId hashes the surviving values into a
 * short hex ID and falls back to the machine name when none survive. GetDeviceFingerprint returns
 * the filtered values, which may be null, together with the MAC, host, user and OS details.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace WakeControlShared;

public static class DeviceIdentity
{
    /// <summary>
    /// Example: a UUID and a BIOS serial that pass the filter, with no baseboard serial, hash as
    /// "UUID|SERIAL". Adding or losing one of the three sources therefore changes the ID.
    /// </summary>
    public static string GetStableDeviceId()
    {
        var parts = new List<string>();

        AddIfValid(parts, GetWmicValue("csproduct", "UUID"));
        AddIfValid(parts, GetWmicValue("bios", "SerialNumber"));
        AddIfValid(parts, GetWmicValue("baseboard", "SerialNumber"));

        // The machine name is used only when all three hardware values were rejected.
        if (parts.Count == 0)
        {
            AddIfValid(parts, Environment.MachineName);
        }

        // Trimming and upper-casing keep case or whitespace differences in wmic output from
        // changing the ID.
        var raw = string.Join("|", parts.Select(p => p.Trim().ToUpperInvariant()));

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        // SHA-256 gives 32 bytes, or 64 uppercase hex characters, and only the first 24 characters
        // are kept.
        return Convert.ToHexString(hash)[..24];
    }

    /// <summary>
    /// An anonymous object, so consumers reach the values by reflection or serialization under the
    /// property names written here.
    /// </summary>
    public static object GetDeviceFingerprint()
    {
        return new
        {
            pcMac = GetPrimaryEthernetMacAddress(),
            productUuid = SafeValue(GetWmicValue("csproduct", "UUID")),
            biosSerial = SafeValue(GetWmicValue("bios", "SerialNumber")),
            baseboardSerial = SafeValue(GetWmicValue("baseboard", "SerialNumber")),
            hostname = Environment.MachineName,
            windowsUser = Environment.UserName,
            osVersion = Environment.OSVersion.ToString()
        };
    }

    /// <summary>
    /// Obtiene una MAC Ethernet (excluye adaptadores virtuales y WiFi).
    /// </summary>
    public static string? GetPrimaryEthernetMacAddress()
    {
        try
        {
            // Unlike the Wake-on-LAN adapter choice, this filter keeps adapters that are not Up
            // and ranks them after Up ones, then orders by Speed. It excludes fewer virtual names.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n =>
                    n.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                    !n.Description.ToLowerInvariant().Contains("virtual") &&
                    !n.Description.ToLowerInvariant().Contains("vmware") &&
                    !n.Description.ToLowerInvariant().Contains("hyper-v") &&
                    !n.Description.ToLowerInvariant().Contains("virtualbox") &&
                    !n.Name.ToLowerInvariant().Contains("virtual") &&
                    !n.Name.ToLowerInvariant().Contains("vmware") &&
                    !n.Name.ToLowerInvariant().Contains("hyper-v") &&
                    !n.Name.ToLowerInvariant().Contains("virtualbox"))
                .Select(n => new { Nic = n, Bytes = n.GetPhysicalAddress()?.GetAddressBytes() })
                .Where(x => x.Bytes != null && x.Bytes.Length == 6)
                .OrderByDescending(x => x.Nic.OperationalStatus == OperationalStatus.Up)
                .ThenByDescending(x => x.Nic.Speed)
                .ToList()
                .FirstOrDefault();

            if (nic?.Bytes == null) return null;
            return string.Join("-", nic.Bytes.Select(b => b.ToString("X2")));
        }
        catch
        {
            // Any failure during enumeration yields null rather than an exception.
            return null;
        }
    }

    private static void AddIfValid(List<string> parts, string? value)
    {
        value = SafeValue(value);
        if (!string.IsNullOrWhiteSpace(value)) parts.Add(value);
    }

    private static string? SafeValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        value = value.Trim();

        // Compared after upper-casing, so "Default string" or "None" is rejected just like the
        // listed forms.
        var bad = new[]
        {
            "TO BE FILLED BY O.E.M.",
            "TO BE FILLED BY OEM",
            "DEFAULT STRING",
            "SYSTEM SERIAL NUMBER",
            "NONE",
            "NULL",
            "N/A",
            "0",
            "00000000-0000-0000-0000-000000000000"
        };

        if (bad.Contains(value.ToUpperInvariant())) return null;
        return value;
    }

    private static string? GetWmicValue(string alias, string property)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "wmic",
                Arguments = $"{alias} get {property}",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });

            if (process == null) return null;

            // Stdout is read to the end before the 5-second wait, and the wait's result is not
            // checked.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);

            var lines = output
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToList();

            // wmic prints a header line and then the value, so the second non-blank line is the
            // value. Fewer than two lines yields null.
            return lines.Count < 2 ? null : lines[1].Trim();
        }
        catch
        {
            return null;
        }
    }
}

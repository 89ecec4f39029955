/*
 * Prepares the fastest active physical Ethernet adapter for Wake-on-LAN by running powercfg and
 * PowerShell commands, and reports what happened. PrepareAsync picks the adapter, records its
 * name, description and MAC, then runs a fixed sequence of commands. Each command goes through
 * RunProcessAsync, which appends either a command record or an error string to the one shared
 * result object. Failed commands never stop the sequence, so Success only means an adapter was
 * found and no exception reached PrepareAsync's own catch.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace WakeControlActivator;

internal static class WakeOnLanConfigurator
{
    /// <summary>
    /// The optional callbacks receive only the start line and the final message. Per-command output
    /// and errors are kept only in the returned result.
    /// </summary>
    public static async Task<WakeOnLanPreparationResult> PrepareAsync(
        Action<string>? logInfo = null,
        Action<string>? logWarning = null)
    {
        var result = new WakeOnLanPreparationResult();

        try
        {
            var nic = GetPrimaryPhysicalEthernetAdapter();
            // With no suitable adapter, no command runs and the result carries only the warning
            // message.
            if (nic == null)
            {
                result.Success = false;
                result.Message = "No se encontró un adaptador Ethernet físico activo para preparar Wake-on-LAN.";
                logWarning?.Invoke(result.Message);
                return result;
            }

            result.AdapterName = nic.Name;
            result.AdapterDescription = nic.Description;
            // Example: bytes 00 1A 2B 3C 4D 5E become "00-1A-2B-3C-4D-5E".
            result.MacAddress = FormatMac(nic.GetPhysicalAddress().GetAddressBytes());

            logInfo?.Invoke($"Preparando Wake-on-LAN para {result.AdapterName} / {result.AdapterDescription} / {result.MacAddress}");

            // Windows-wide settings.
            await RunProcessAsync("powercfg.exe", "/hibernate off", result);

            // Try both identifiers: the adapter description and its friendly name.
            await RunProcessAsync("powercfg.exe", $"/deviceenablewake \"{nic.Description}\"", result);
            // Both identifiers are tried and each run is recorded separately in Commands. A
            // non-zero exit code from either one does not change Success.
            await RunProcessAsync("powercfg.exe", $"/deviceenablewake \"{nic.Name}\"", result);

            // NetAdapter power settings.
            await RunPowerShellAsync($"Set-NetAdapterPowerManagement -Name {PsQuote(nic.Name)} -WakeOnMagicPacket Enabled -WakeOnPattern Enabled -ErrorAction SilentlyContinue", result);

            // Advanced NIC properties vary a lot. Apply the common ones only if present.
            string[] enableDisplayNames =
            {
                "Wake on Magic Packet",
                "Wake on pattern match",
                "Wake on Pattern Match",
                "Shutdown Wake-On-Lan",
                "Shutdown Wake On Lan",
                "Wake from S5",
                "Wake on Link Settings"
            };

            // These power-saving properties are switched off, while the names in the list above
            // are switched on.
            string[] disableDisplayNames =
            {
                "Energy Efficient Ethernet",
                "Green Ethernet",
                "EEE",
                "Ultra Low Power Mode"
            };

            // Each property name gets both an English and a Spanish display value, because the Set
            // call matches the driver's display text. SetAdvancedPropertyAsync skips the property
            // when the adapter does not expose it.
            foreach (var displayName in enableDisplayNames)
            {
                await SetAdvancedPropertyAsync(nic.Name, displayName, "Enabled", result);
                await SetAdvancedPropertyAsync(nic.Name, displayName, "Activado", result);
            }

            foreach (var displayName in disableDisplayNames)
            {
                await SetAdvancedPropertyAsync(nic.Name, displayName, "Disabled", result);
                await SetAdvancedPropertyAsync(nic.Name, displayName, "Desactivado", result);
            }

            // Only lists the devices that are armed for wake. Its output is captured in Commands
            // for inspection and changes nothing.
            await RunProcessAsync("powercfg.exe", "/devicequery wake_armed", result);

            result.Success = true;
            result.Message = "Wake-on-LAN preparado correctamente para el adaptador Ethernet principal.";
            logInfo?.Invoke(result.Message);
        }
        catch (Exception ex)
        {
            // Reached only by exceptions thrown outside RunProcessAsync, such as from the adapter
            // queries, because RunProcessAsync catches its own.
            result.Success = false;
            result.Message = $"No se pudo preparar Wake-on-LAN automáticamente: {ex.Message}";
            result.Errors.Add(ex.ToString());
            logWarning?.Invoke(result.Message);
        }

        return result;
    }

    /// <summary>
    /// Keeps Ethernet adapters that are Up, have a 6-byte MAC and have no virtual-looking name or
    /// description, then takes the highest Speed. Returns null when none qualify.
    /// </summary>
    private static NetworkInterface? GetPrimaryPhysicalEthernetAdapter()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n =>
                n.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                n.OperationalStatus == OperationalStatus.Up &&
                !LooksVirtual(n.Name) &&
                !LooksVirtual(n.Description) &&
                n.GetPhysicalAddress().GetAddressBytes().Length == 6)
            .OrderByDescending(n => n.Speed)
            .FirstOrDefault();
    }

    /// <summary>
    /// Case-insensitive substring test. For example, "Hyper-V Virtual Ethernet Adapter" matches,
    /// while a null or blank value counts as not virtual.
    /// </summary>
    private static bool LooksVirtual(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value.ToLowerInvariant();
        return new[]
        {
            "virtual", "virtualbox", "vmware", "hyper-v", "tap", "openvpn",
            "surfshark", "wireguard", "bluetooth", "loopback"
        }.Any(v.Contains);
    }

    private static string FormatMac(byte[] bytes)
    {
        return string.Join("-", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Builds a single-quoted PowerShell literal with embedded quotes doubled, so it's becomes
    /// 'it''s'.
    /// </summary>
    private static string PsQuote(string value)
    {
        return "'" + value.Replace("'", "''") + "'";
    }

    private static async Task SetAdvancedPropertyAsync(
        string adapterName,
        string displayName,
        string displayValue,
        WakeOnLanPreparationResult result)
    {
        // Looks the property up first and sets it only if found. -NoRestart avoids restarting the
        // adapter on each of the many calls.
        var cmd =
            $"$p = Get-NetAdapterAdvancedProperty -Name {PsQuote(adapterName)} -DisplayName {PsQuote(displayName)} -ErrorAction SilentlyContinue; " +
            $"if ($p) {{ Set-NetAdapterAdvancedProperty -Name {PsQuote(adapterName)} -DisplayName {PsQuote(displayName)} -DisplayValue {PsQuote(displayValue)} -NoRestart -ErrorAction SilentlyContinue }}";

        await RunPowerShellAsync(cmd, result);
    }

    private static Task RunPowerShellAsync(string command, WakeOnLanPreparationResult result)
    {
        // -NoProfile keeps user profile scripts out of the run, and Bypass lets the command run
        // regardless of the execution policy.
        return RunProcessAsync(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command " + QuoteArg(command),
            result);
    }

    /// <summary>
    /// Wraps the whole script as one command-line argument, escaping inner double quotes with a
    /// backslash.
    /// </summary>
    private static string QuoteArg(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Never throws. Each call adds exactly one entry, either to result.Commands or to
    /// result.Errors.
    /// </summary>
    private static async Task RunProcessAsync(string file, string arguments, WakeOnLanPreparationResult result)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            using var process = Process.Start(psi);
            if (process == null)
            {
                result.Errors.Add($"No se pudo iniciar {file} {arguments}");
                return;
            }

            // Both streams are read before waiting, so a child that fills a pipe buffer cannot
            // stall while the wait runs.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // The blocking wait is moved to the thread pool, with a limit of 15 seconds per
            // command.
            if (!await Task.Run(() => process.WaitForExit(15000)))
            {
                // A kill failure is ignored. A timed-out command shows up only in Errors, never in
                // Commands.
                try { process.Kill(entireProcessTree: true); } catch { }
                result.Errors.Add($"Timeout ejecutando {file} {arguments}");
                return;
            }

            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // The exit code is stored but never interpreted here.
            result.Commands.Add(new WakeOnLanCommandResult
            {
                File = file,
                Arguments = arguments,
                ExitCode = process.ExitCode,
                Output = stdout.Trim(),
                Error = stderr.Trim()
            });
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Error ejecutando {file} {arguments}: {ex.Message}");
        }
    }
}

/// <summary>
/// Accumulates the outcome of one PrepareAsync call. Errors and Commands are filled in execution
/// order.
/// </summary>
internal sealed class WakeOnLanPreparationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string? AdapterName { get; set; }
    public string? AdapterDescription { get; set; }
    public string? MacAddress { get; set; }
    public List<string> Errors { get; } = new();
    public List<WakeOnLanCommandResult> Commands { get; } = new();
}

internal sealed class WakeOnLanCommandResult
{
    public int ExitCode { get; set; }
    public string File { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string Output { get; set; } = "";
    public string Error { get; set; } = "";
}

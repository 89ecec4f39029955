/*
 * Runs a single-instance Windows tray application that reports on a background agent service and
 * its license state. Main claims a global named mutex and returns at once if another process
 * already owns it; otherwise TrayAppContext runs the message loop. The context owns the tray icon
 * and a 15-second timer. Each tick re-reads a JSON status file under ProgramData to refresh the
 * tooltip and the first menu item, and may open the activator when that status asks for activation
 * or reports an invalid license. Menu actions show a status dialog built from the service state,
 * that status file and a second device JSON file, open the activator elevated, or restart the
 * service through elevated sc.exe runs.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.Json;

namespace WakeControlTray;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        // The using scope ends only after Application.Run returns, so the mutex is held for the
        // whole session. The Global\ prefix makes the name visible across logon sessions, so a
        // tray started in another user's session also sees created as false.
        using var mutex = new Mutex(true, @"Global\WakeControlTray", out var created);
        if (!created)
        {
            // A second instance quits silently and shows nothing to the user.
            return;
        }

        Application.Run(new TrayAppContext());
    }
}

public sealed class TrayAppContext : ApplicationContext
{
    /// <summary>
    /// sc.exe arguments in RestartServiceElevated and its confirmation text spell this name
    /// literally, so renaming the service means changing those strings too.
    /// </summary>
    private const string ServiceName = "WakeControlAgent";
    private readonly NotifyIcon _trayIcon;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Together with the launch time below, this throttles automatic activator launches. It starts
    /// as null, which never equals a real status, so the first qualifying status always launches.
    /// </summary>
    private string? _lastAutomaticActivatorStatus;
    private DateTime _lastAutomaticActivatorLaunchUtc = DateTime.MinValue;

    public TrayAppContext()
    {
        _trayIcon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "WakeControl",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };

        _trayIcon.DoubleClick += (_, _) => ShowStatus();

        _timer = new System.Windows.Forms.Timer
        {
            Interval = 15000
        };
        // A WinForms timer raises Tick on the UI thread, and it keeps firing while a modal
        // MessageBox is open.
        _timer.Tick += (_, _) =>
        {
            RefreshTrayText();
            TryLaunchActivatorIfRequired();
        };
        _timer.Start();

        // Runs once immediately so the tooltip and an activation prompt do not wait for the first
        // 15-second tick.
        RefreshTrayText();
        TryLaunchActivatorIfRequired();
    }

    /// <summary>
    /// A missing or unreadable icon file falls back to the stock application icon instead of
    /// failing construction.
    /// </summary>
    private static Icon LoadTrayIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "wakecontrol.ico");
            if (File.Exists(iconPath))
            {
                return new Icon(iconPath);
            }
        }
        catch
        {
        }

        return SystemIcons.Application;
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();

        menu.Items.Add("Estado", null, (_, _) => ShowStatus());
        menu.Items.Add("Abrir activador", null, (_, _) => OpenActivator());
        menu.Items.Add("Reiniciar servicio", null, (_, _) => RestartServiceElevated());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir", null, (_, _) => ExitTray());

        return menu;
    }

    private void RefreshTrayText()
    {
        var agentStatus = GetAgentStatusSummary();

        // ShortTrayText keeps the tooltip within 63 characters, the length NotifyIcon text
        // accepts.
        _trayIcon.Text = ShortTrayText($"WakeControl - {agentStatus}");

        if (_trayIcon.ContextMenuStrip is not null && _trayIcon.ContextMenuStrip.Items.Count > 0)
        {
            // Index 0 is the "Estado" item added first in BuildMenu, so reordering the menu would
            // relabel a different item.
            _trayIcon.ContextMenuStrip.Items[0].Text = $"Estado: {agentStatus}";
        }
    }

    private static string ShortTrayText(string value)
    {
        // For example, a 70-character string keeps only its first 63 characters.
        return value.Length <= 63 ? value : value[..63];
    }

    private void ShowStatus()
    {
        var service = GetServiceStatusText();
        var agent = GetAgentStatusSummary(shortText: false);
        var license = GetLicenseSummary();

        // Relies on the exact Spanish texts from GetServiceStatusText and ToCustomerStatus.
        // "Conectando con WakeControl" does not contain "Conectado", so only a connected agent
        // with a running service gets the information icon.
        var ok = service.Contains("En ejecución", StringComparison.OrdinalIgnoreCase) &&
                 agent.Contains("Conectado", StringComparison.OrdinalIgnoreCase);

        MessageBox.Show(
            $"WakeControl\n\nServicio: {service}\nConexión: {agent}\n{license}",
            "WakeControl",
            MessageBoxButtons.OK,
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// A missing file, unreadable JSON or any other error yields the same text as an unknown
    /// status. The short form omits the timestamp. In the long form, an updatedAt value that
    /// DateTimeOffset.TryParse rejects is dropped instead of being shown raw.
    /// </summary>
    private static string GetAgentStatusSummary(bool shortText = true)
    {
        try
        {
            var path = @"C:\ProgramData\WakeControl\agent-status.json";
            if (!File.Exists(path))
            {
                return "Preparando conexión";
            }

            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            var status = TryGetString(doc, "status") ?? "unknown";
            var updated = TryGetString(doc, "updatedAt") ?? "";
            var customerStatus = ToCustomerStatus(status);

            if (shortText)
            {
                return customerStatus;
            }

            if (DateTimeOffset.TryParse(updated, out var parsed))
            {
                updated = parsed.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
                return $"{customerStatus}\nÚltima actualización: {updated}";
            }

            return customerStatus;
        }
        catch
        {
            return "Preparando conexión";
        }
    }

    private static string ToCustomerStatus(string status)
    {
        // Matching is case-insensitive, and anything unlisted, including the "unknown" fallback,
        // maps to the preparing text.
        return (status ?? "").ToLowerInvariant() switch
        {
            "connected" => "Conectado",
            "connecting" or "reconnecting" or "validating" => "Conectando con WakeControl",
            "activation_required" => "Necesita activar la licencia",
            "license_invalid" => "Necesita revisar la licencia",
            _ => "Preparando conexión"
        };
    }

    /// <summary>
    /// Reads the status file on its own, separately from GetAgentStatusSummary, so each tick reads
    /// it twice. Every error, including a malformed file, is swallowed.
    /// </summary>
    private void TryLaunchActivatorIfRequired()
    {
        try
        {
            var statusPath = @"C:\ProgramData\WakeControl\agent-status.json";
            if (!File.Exists(statusPath))
            {
                return;
            }

            var json = File.ReadAllText(statusPath);
            using var doc = JsonDocument.Parse(json);
            var status = (TryGetString(doc, "status") ?? "").ToLowerInvariant();

            if (status != "activation_required" && status != "license_invalid")
            {
                return;
            }

            var now = DateTime.UtcNow;
            // Example: activation_required launches at 10:00; later ticks are suppressed until
            // 10:10. If the status becomes license_invalid at 10:02, the status differs, so it
            // launches at once.
            if (_lastAutomaticActivatorStatus == status &&
                now - _lastAutomaticActivatorLaunchUtc < TimeSpan.FromMinutes(10))
            {
                return;
            }

            // Recorded before the modal box is shown, so ticks that fire while the box is open hit
            // the throttle instead of stacking more dialogs.
            _lastAutomaticActivatorStatus = status;
            _lastAutomaticActivatorLaunchUtc = now;

            MessageBox.Show(
                "WakeControl necesita confirmar la licencia de este equipo. Se abrirá el activador para completar el proceso.",
                "WakeControl",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            OpenActivator();
        }
        catch
        {
        }
    }

    private static string GetServiceStatusText()
    {
        try
        {
            using var svc = new ServiceController(ServiceName);
            // States without a mapping, such as ContinuePending or PausePending, show their enum
            // name. Any exception, including a service that does not exist, reads as not
            // installed.
            return svc.Status switch
            {
                ServiceControllerStatus.Running => "En ejecución",
                ServiceControllerStatus.Stopped => "Detenido",
                ServiceControllerStatus.StartPending => "Iniciando",
                ServiceControllerStatus.StopPending => "Deteniendo",
                ServiceControllerStatus.Paused => "Pausado",
                _ => svc.Status.ToString()
            };
        }
        catch
        {
            return "No instalado";
        }
    }

    private static string GetLicenseSummary()
    {
        try
        {
            var path = @"C:\ProgramData\WakeControl\device.json";
            if (!File.Exists(path))
            {
                return "Licencia: pendiente de activación";
            }

            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);

            // TryGetString returns the raw JSON text for non-string values. A JSON null becomes an
            // empty string, so these ?? fallbacks apply only when the property is absent.
            var licenseKey = TryGetString(doc, "licenseKey") ?? "desconocida";
            // Either the isTrial flag or a key starting with "TRIAL-" marks a trial, which hides
            // the key and relabels the expiry line.
            var isTrial = IsTrue(doc, "isTrial") || licenseKey.StartsWith("TRIAL-", StringComparison.OrdinalIgnoreCase);
            var machineName = TryGetString(doc, "machineName") ?? Environment.MachineName;
            // trialExpiresAt takes precedence over expiresAt. An unparseable date is shown as it
            // is stored.
            var expires = TryGetString(doc, "trialExpiresAt") ?? TryGetString(doc, "expiresAt") ?? "desconocido";

            if (DateTimeOffset.TryParse(expires, out var parsedExpires))
            {
                expires = parsedExpires.ToLocalTime().ToString("dd/MM/yyyy");
            }

            var licenseLabel = isTrial ? "Prueba gratuita" : licenseKey;
            var expiryLabel = isTrial ? "Disponible hasta" : "Vence";

            return $"Licencia: {licenseLabel}\nEquipo: {machineName}\n{expiryLabel}: {expires}";
        }
        catch
        {
            return "Licencia: pendiente de revisión";
        }
    }

    /// <summary>
    /// Counts as true only for a JSON true literal or a string that bool.TryParse reads as true;
    /// numbers and other kinds give false.
    /// </summary>
    private static bool IsTrue(JsonDocument doc, string propertyName)
    {
        if (doc.RootElement.TryGetProperty(propertyName, out var value))
        {
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
                _ => false
            };
        }

        return false;
    }

    private static string? TryGetString(JsonDocument doc, string propertyName)
    {
        // TryGetProperty throws if the root is not a JSON object; each caller's catch handles
        // that.
        if (doc.RootElement.TryGetProperty(propertyName, out var value))
        {
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }

        return null;
    }

    private static void OpenActivator()
    {
        // Checked in order: beside this executable first, then the two Program Files locations.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "WakeControlActivator.exe"),
            @"C:\Program Files\WakeControl\WakeControlActivator.exe",
            @"C:\Program Files (x86)\WakeControl\WakeControlActivator.exe"
        };

        var path = candidates.FirstOrDefault(File.Exists);
        if (path is null)
        {
            MessageBox.Show(
                "No se encontró WakeControlActivator.exe. Abre el activador desde el menú Inicio o reinstala WakeControl.",
                "WakeControl",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // Both the menu action and automatic launches run the activator elevated with --manual. A
        // cancelled elevation prompt is swallowed in StartProcess.
        StartProcess(path, "--manual", runAs: true);
    }

    private static async void RestartServiceElevated()
    {
        if (MessageBox.Show("¿Quieres reiniciar el servicio WakeControlAgent?", "WakeControl", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // The two sc.exe calls each raise their own elevation prompt and run without waiting; start
        // is issued once the service reports stopped, or after 30 seconds, off the UI thread.
        RunScElevated("stop WakeControlAgent");
        await Task.Run(() =>
        {
            try
            {
                using var svc = new ServiceController(ServiceName);
                // WaitForStatus throws a timeout after 30 seconds; the exception is swallowed so
                // start is still issued.
                svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            catch
            {
            }
        });
        RunScElevated("start WakeControlAgent");
    }

    private static void RunScElevated(string arguments)
    {
        StartProcess("sc.exe", arguments, runAs: true);
    }

    private static void StartProcess(string fileName, string arguments, bool runAs)
    {
        try
        {
            // The "runas" verb takes effect only through shell execution, hence UseShellExecute
            // follows runAs. The Process handle is disposed at once, and exit codes are never
            // read.
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = runAs,
                Verb = runAs ? "runas" : "",
                CreateNoWindow = true
            })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Se canceló UAC o Windows no dejó ejecutar la acción.
        }
        catch (Exception ex)
        {
            // Errors other than Win32Exception are reported to the user instead of being
            // swallowed.
            MessageBox.Show($"No se pudo ejecutar la acción.\n\n{ex.Message}", "WakeControl", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ExitTray()
    {
        _timer.Stop();
        // Hiding the icon before disposal removes it from the notification area at once.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        // Ending the thread makes Application.Run return, after which Main disposes the mutex.
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the timer and the icon when the context is disposed, in addition to the
            // disposal in ExitTray.
            _timer.Dispose();
            _trayIcon.Dispose();
        }

        base.Dispose(disposing);
    }
}

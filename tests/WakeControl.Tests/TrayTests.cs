using WakeControlTray;
using Xunit;

namespace WakeControl.Tests;

public class TrayTests : Harness
{
    private static NotifyIcon Icon(TrayAppContext tray) => Get<NotifyIcon>(tray, "_trayIcon");

    private static void Click(TrayAppContext tray, string item) =>
        Icon(tray).ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();

    [Fact]
    public void StartShowsAgentStatusInIconAndFirstItem() => Ui(() =>
    {
        File.WriteAllText(StatusJson, "{\"status\":\"connected\"}");
        using var tray = new TrayAppContext();

        Assert.Equal("WakeControl - Conectado", Icon(tray).Text);
        Assert.Equal("Estado: Conectado", Icon(tray).ContextMenuStrip!.Items[0].Text);
        Assert.True(Get<System.Windows.Forms.Timer>(tray, "_timer").Enabled);

        File.WriteAllText(StatusJson, "{\"status\":\"Reconnecting\"}");
        Call(tray, "RefreshTrayText");
        Assert.Equal("WakeControl - Conectando con WakeControl", Icon(tray).Text);
        Assert.Empty(Boxes);
    });

    [Fact]
    public void StatusTextMapsAgentStatusAndFitsTheIcon()
    {
        var type = typeof(TrayAppContext);
        Assert.Equal("Necesita activar la licencia", Call(type, "ToCustomerStatus", "ACTIVATION_REQUIRED"));
        Assert.Equal("Necesita revisar la licencia", Call(type, "ToCustomerStatus", "license_invalid"));
        Assert.Equal("Preparando conexión", Call(type, "ToCustomerStatus", "unknown"));
        Assert.Equal(63, ((string)Call(type, "ShortTrayText", new string('x', 70))!).Length);

        Assert.Equal("Preparando conexión", Call(type, "GetAgentStatusSummary", true));
        File.WriteAllText(StatusJson, "{ broken");
        Assert.Equal("Preparando conexión", Call(type, "GetAgentStatusSummary", true));
    }

    [Fact]
    public void EstadoShowsServiceConnectionAndLicence() => Ui(() =>
    {
        File.WriteAllText(StatusJson, "{\"status\":\"connected\",\"updatedAt\":\"2030-01-01T12:00:00Z\"}");
        File.WriteAllText(DeviceJson, "{\"licenseKey\":\"ABC-1\",\"machineName\":\"EQUIPO-GUARDADO\",\"expiresAt\":\"2030-06-01T12:00:00Z\"}");
        using var tray = new TrayAppContext();

        Click(tray, "Estado: Conectado");

        var (caption, text) = Boxes.Single();
        Assert.Equal("WakeControl", caption);
        Assert.Contains("Servicio: No instalado", text);
        Assert.Contains("Conexión: Conectado\nÚltima actualización: 01/01/2030", text);
        Assert.EndsWith("Licencia: ABC-1\nEquipo: EQUIPO-GUARDADO\nVence: 01/06/2030", text);
    });

    [Fact]
    public void LicenceSummaryReadsTrialAndItsDateAndReportsBadFiles()
    {
        var type = typeof(TrayAppContext);
        Assert.Equal("Licencia: pendiente de activación", Call(type, "GetLicenseSummary"));

        File.WriteAllText(DeviceJson, "{\"licenseKey\":\"trial-9\",\"trialExpiresAt\":\"2030-02-01T12:00:00Z\",\"expiresAt\":\"2031-01-01T12:00:00Z\"}");
        Assert.Equal($"Licencia: Prueba gratuita\nEquipo: {Environment.MachineName}\nDisponible hasta: 01/02/2030", Call(type, "GetLicenseSummary"));

        File.WriteAllText(DeviceJson, "not json");
        Assert.Equal("Licencia: pendiente de revisión", Call(type, "GetLicenseSummary"));
    }

    [Fact]
    public void LicenceProblemWarnsThenOpensActivator()
    {
        File.WriteAllText(StatusJson, "{\"status\":\"activation_required\"}");
        Ui(() =>
        {
            using var tray = new TrayAppContext();
            Assert.StartsWith("WakeControl necesita confirmar la licencia", Boxes.Single().Text);
        });

        Assert.True(EndStarted("WakeControlActivator.exe", "--manual"));
    }

    [Fact]
    public void AutomaticActivatorWaitsTenMinutesForSameStatusOnly() => Ui(() =>
    {
        File.WriteAllText(StatusJson, "{\"status\":\"license_invalid\"}");
        using var tray = new TrayAppContext();
        Assert.Single(Boxes);

        Call(tray, "TryLaunchActivatorIfRequired");
        Assert.Single(Boxes);

        File.WriteAllText(StatusJson, "{\"status\":\"activation_required\"}");
        Call(tray, "TryLaunchActivatorIfRequired");
        Assert.Equal(2, Boxes.Count);

        Set(tray, "_lastAutomaticActivatorLaunchUtc", DateTime.UtcNow.AddMinutes(-11));
        Call(tray, "TryLaunchActivatorIfRequired");
        Assert.Equal(3, Boxes.Count);
    });

    [Fact]
    public void OpenActivatorStartsItManualFromBesideTheTray() => Ui(() =>
    {
        using var tray = new TrayAppContext();
        Click(tray, "Abrir activador");

        Assert.True(EndStarted("WakeControlActivator.exe", "--manual"));
        Assert.Empty(Boxes);
    });

    [Fact]
    public void RestartServiceAsksThenStopsAndStarts() => Ui(() =>
    {
        using var tray = new TrayAppContext();

        Answer = DialogResult.No;
        Click(tray, "Reiniciar servicio");
        Assert.False(File.Exists("sc.log"));

        Answer = DialogResult.Yes;
        Click(tray, "Reiniciar servicio");
        PumpUntil(() => File.Exists("sc.log") && File.ReadAllLines("sc.log").Length == 2);
        Assert.Equal(new[] { "stop WakeControlAgent", "start WakeControlAgent" }, File.ReadAllLines("sc.log"));
        Assert.Equal("¿Quieres reiniciar el servicio WakeControlAgent?", Boxes.Last().Text);
    });

    [Fact]
    public void ExitRemovesIconAndEnds() => Ui(() =>
    {
        var tray = new TrayAppContext();
        bool ended = false;
        tray.ThreadExit += (_, _) => ended = true;

        Click(tray, "Salir");

        Assert.True(ended);
        Assert.False(Icon(tray).Visible);
        Assert.False(Get<System.Windows.Forms.Timer>(tray, "_timer").Enabled);
    });
}

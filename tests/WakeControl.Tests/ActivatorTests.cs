using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WakeControlActivator;
using Xunit;

namespace WakeControl.Tests;

public class ActivatorTests : Harness
{
    private const string TrialInfo = "Puedes probar WakeControl durante 15 días sin licencia comercial.";

    /// <summary>A manual-mode Form1, shown, once its first trial-state request has answered.</summary>
    private static Form1 Open()
    {
        var form = new Form1();
        Get<Label>(form, "lblTrialInfo").Text = "";
        form.Show();
        PumpUntil(() => Text(form, "lblTrialInfo") != "");
        return form;
    }

    /// <summary>A shown Form1 past the licence check, in the state a trial the test builds leaves.</summary>
    private static Form1 Activated(bool showMessage = false)
    {
        var form = Open();
        Await(form, "ActivateTrialResultAsync", Response("ActivationResponse",
            ("ok", true), ("valid", true), ("status", "trial"), ("licenseKey", " trial-abc "), ("deviceId", "DEV-1"),
            ("expiresAt", "2030-01-01T12:00:00Z"), ("trialExpiresAt", "2030-01-15T12:00:00Z")), showMessage);
        return form;
    }

    private static object Response(string typeName, params (string Name, object? Value)[] values)
    {
        var type = typeof(Form1).GetNestedType(typeName, BindingFlags.NonPublic)!;
        var response = Activator.CreateInstance(type)!;
        foreach (var (name, value) in values) type.GetProperty(name)!.SetValue(response, value);
        return response;
    }

    private static string Text(Form1 form, string control) => Get<Control>(form, control).Text;

    private static string Decrypt(string path) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine));

    [Fact]
    public void ManualStartSetsTrialButtonFromServerState() => Ui(() =>
    {
        var form = Open();

        Assert.Equal(1, form.Opacity);
        Assert.True(form.ShowInTaskbar);
        Assert.Equal(TrialInfo, Text(form, "lblTrialInfo"));
        Assert.True(Get<Button>(form, "btnTrial").Enabled);
        Assert.Equal("Probar gratis 15 días", Text(form, "btnTrial"));
    });

    [Fact]
    public void SilentStartShowsWindowWhenStoredKeyUnreadableOrRefused() => Ui(() =>
    {
        File.WriteAllText(Dat, "not encrypted");
        File.WriteAllText(DeviceJson, "{}");
        var unreadable = new Form1();
        Assert.Equal(0, unreadable.Opacity);
        unreadable.Show();
        PumpUntil(() => Text(unreadable, "lblStatus") != "");
        Assert.Equal("No se pudo leer la licencia local. Introduce tu licencia.", Text(unreadable, "lblStatus"));
        Assert.Equal(1, unreadable.Opacity);

        Await(unreadable, "SaveLicenseFilesAsync", "abc-1");
        var refused = new Form1();
        refused.Show();
        PumpUntil(() => Text(refused, "lblStatus") != "");
        Assert.Equal("La licencia local no es válida. Introduce una licencia.", Text(refused, "lblStatus"));
        Assert.False(refused.IsDisposed);
        Assert.Equal(FormWindowState.Normal, refused.WindowState);
    });

    [Fact]
    public void StoredKeyIsSavedEncryptedAndReadFromMainThenBackup() => Ui(() =>
    {
        var form = new Form1();
        Await(form, "SaveLicenseFilesAsync", " abc-1 ");

        Assert.Equal(File.ReadAllBytes(Dat), File.ReadAllBytes(Dat + ".bak"));
        Assert.DoesNotContain("ABC-1", File.ReadAllText(Dat));
        Assert.Equal("ABC-1", Decrypt(Dat));

        File.WriteAllText(Dat, "corrupt");
        Assert.Equal("ABC-1", Await(form, "ReadStoredLicenseKeyAsync"));
        Assert.Equal("ABC-1", Decrypt(Dat));

        File.Delete(Dat);
        File.Delete(Dat + ".bak");
        Assert.Null(Await(form, "ReadStoredLicenseKeyAsync"));
    });

    [Fact]
    public void ActivateKeyAsksForKeyThenShowsRefusal() => Ui(() =>
    {
        var form = Open();
        var activate = Get<Button>(form, "btnActivate");

        activate.PerformClick();
        Assert.Equal("Debes introducir una licencia.", Text(form, "lblStatus"));

        Get<TextBox>(form, "txtKey").Text = "abc-123";
        activate.PerformClick();
        PumpUntil(() => activate.Enabled);

        Assert.Equal("Error activando.", Text(form, "lblStatus"));
        Assert.Equal("Activación", Boxes.Single().Caption);
        Assert.Contains("\"ok\":false", Boxes.Single().Text);
        Assert.True(Get<Button>(form, "btnTrial").Enabled);
        Assert.False(File.Exists(Dat));
    });

    [Fact]
    public void FreeTrialRefusedThenAcceptedResultIsSaved() => Ui(() =>
    {
        var form = Open();
        Get<Button>(form, "btnTrial").PerformClick();
        PumpUntil(() => Get<Button>(form, "btnActivate").Enabled);
        Assert.Equal("No se pudo iniciar la prueba gratuita.", Text(form, "lblStatus"));
        Assert.Equal("Prueba gratuita", Boxes.Single().Caption);

        File.WriteAllText(StatusJson, "{}");
        form = Activated(showMessage: true);

        Assert.Equal("TRIAL-ABC", Decrypt(Dat));
        using var device = JsonDocument.Parse(File.ReadAllText(DeviceJson));
        Assert.True(device.RootElement.GetProperty("isTrial").GetBoolean());
        Assert.Equal(" trial-abc ", device.RootElement.GetProperty("licenseKey").GetString());
        Assert.Equal(Environment.MachineName, device.RootElement.GetProperty("machineName").GetString());
        Assert.Equal("2030-01-15T12:00:00Z", device.RootElement.GetProperty("trialExpiresAt").GetString());
        Assert.False(File.Exists(StatusJson));
        Assert.Equal("Vincular con Amazon", Text(form, "btnActivate"));
        Assert.Equal("Prueba gratuita activa", Text(form, "btnTrial"));
        Assert.False(Get<TextBox>(form, "txtKey").Enabled);
        Assert.Equal("WakeControl", Boxes.Last().Caption);
    });

    [Fact]
    public void TrialButtonShowsActiveOrUsedTrialAndExistingTrialIsApplied() => Ui(() =>
    {
        var form = new Form1();
        Call(form, "DisableTrialButton", Response("TrialStatusResponse", ("status", "trial"), ("expiresAt", "2030-03-01T12:00:00Z")));
        Assert.Equal("Prueba gratuita activa", Text(form, "btnTrial"));
        Assert.Equal("Prueba gratuita activa hasta: 01/03/2030.", Text(form, "lblTrialInfo"));

        Call(form, "DisableTrialButton", Response("TrialStatusResponse", ("status", "expired")));
        Assert.Equal("Prueba ya usada", Text(form, "btnTrial"));
        Assert.False(Get<Button>(form, "btnTrial").Enabled);

        Await(form, "ApplyExistingTrialAsync", Response("TrialStatusResponse",
            ("status", "trial"), ("licenseKey", "TRIAL-1"), ("deviceId", "DEV-1"), ("expiresAt", "2030-03-01T12:00:00Z")));
        using var device = JsonDocument.Parse(File.ReadAllText(DeviceJson));
        Assert.Equal(1, device.RootElement.GetProperty("maxDevices").GetInt32());
        Assert.Equal("2030-03-01T12:00:00Z", device.RootElement.GetProperty("trialExpiresAt").GetString());
        Assert.Empty(Boxes);
    });

    [Fact]
    public void LinkAmazonAccountStartsTrayAndCloses() => Ui(() =>
    {
        var form = Activated();
        var link = Get<Button>(form, "btnActivate");
        link.PerformClick();
        Assert.Equal("Esperando...", link.Text);
        PumpUntil(() => link.Enabled);
        string state = Get<string>(form, "currentAlexaLinkState");

        // Debian's Mono 6.8 never hands a URL to xdg-open (see README), so the click stops at the
        // browser step; the user opens linkUrl and Form1's own poll goes on from there.
        using (var browser = new WebClient())
        {
            browser.DownloadString($"{ServerUrl}/alexa/link/authorize?state={state}");
        }

        Await(form, "PollAmazonLinkStatusAsync", state);
        Assert.True(form.IsDisposed);
        Assert.StartsWith("Cuenta Amazon vinculada correctamente.", Boxes.Last().Text);
        Assert.True(EndStarted("WakeControlTray.exe"));
    });

    [Fact]
    public void FailedOrExpiredLinkLetsUserRetry()
    {
        string url = StartServer(TimeSpan.Zero, out var server);
        Environment.SetEnvironmentVariable("WAKECONTROL_API_URL", url);
        using (server)
        {
            Ui(() =>
            {
                var form = Activated();
                var link = Get<Button>(form, "btnActivate");
                link.PerformClick();
                PumpUntil(() => link.Enabled);

                Assert.Equal("Vincular con Amazon", link.Text);
                Assert.Equal("No se pudo vincular con Amazon.", Text(form, "lblStatus"));
                Assert.Equal("Vincular con Amazon", Boxes.Single().Caption);
                Assert.False(Get<bool>(form, "amazonLinkInProgress"));

                var expired = Assert.Throws<Exception>(() => Await(form, "PollAmazonLinkStatusAsync", Get<string>(form, "currentAlexaLinkState")));
                Assert.StartsWith("La vinculación expiró.", expired.Message);
            });
        }
    }

    [Fact]
    public void ClosingBeforeLinkingAsksAndOnlyYesCloses() => Ui(() =>
    {
        var form = Activated();

        Answer = DialogResult.No;
        form.Close();
        Assert.False(form.IsDisposed);
        Assert.Equal("Vinculación con Amazon pendiente", Boxes.Single().Caption);

        Answer = DialogResult.Yes;
        form.Close();
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void WakeOnLanPreparationRecordsEachCommand() => Ui(() =>
    {
        var configurator = typeof(Form1).Assembly.GetType("WakeControlActivator.WakeOnLanConfigurator")!;
        var info = new List<string>();
        var result = Await(configurator, "PrepareAsync", (Action<string>)info.Add, null)!;
        var errors = Get<List<string>>(result, "Errors");

        if (Get<string?>(result, "AdapterName") is null)
        {
            Assert.False(Get<bool>(result, "Success"));
            Assert.StartsWith("No se encontró un adaptador Ethernet", Get<string>(result, "Message"));
            Assert.Empty(errors);
            return;
        }

        Assert.True(Get<bool>(result, "Success"));
        Assert.Matches("^([0-9A-F]{2}-){5}[0-9A-F]{2}$", Get<string>(result, "MacAddress"));
        Assert.StartsWith("Preparando Wake-on-LAN para " + Get<string>(result, "AdapterName"), info[0]);
        // powercfg and PowerShell are not on this machine: each of the 27 steps records its failure.
        Assert.Equal(27, errors.Count);
        Assert.StartsWith("Error ejecutando powercfg.exe /hibernate off", errors[0]);
        Assert.StartsWith("Error ejecutando powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"Set-NetAdapterPowerManagement", errors[3]);
        Assert.StartsWith("Error ejecutando powercfg.exe /devicequery wake_armed", errors[26]);
    });

    [Fact]
    public void VirtualAdaptersAreLeftOut()
    {
        var configurator = typeof(Form1).Assembly.GetType("WakeControlActivator.WakeOnLanConfigurator")!;
        foreach (var name in new[] { "Hyper-V Virtual Ethernet Adapter", "TAP-Windows Adapter V9", "WireGuard Tunnel", "Bluetooth Device (PAN)" })
        {
            Assert.True((bool)Call(configurator, "LooksVirtual", name)!, name);
        }

        Assert.False((bool)Call(configurator, "LooksVirtual", "Intel(R) Ethernet Connection I219-V")!);
        Assert.False((bool)Call(configurator, "LooksVirtual", (string?)null)!);
    }

    [Fact]
    public void ServiceStartQueriesAgentAndTrayStartsBeside()
    {
        Assert.True((bool)Call(typeof(Form1), "StartWakeControlService")!);
        Assert.Equal(new[] { "start WakeControlAgent", "query WakeControlAgent" }, File.ReadAllLines("sc.log"));

        Call(typeof(Form1), "StartWakeControlTray");
        Assert.True(EndStarted("WakeControlTray.exe"));

        // Without sc.exe, as on this machine, the start reports failure.
        Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
        Assert.False((bool)Call(typeof(Form1), "StartWakeControlService")!);
    }
}

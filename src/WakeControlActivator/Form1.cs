/*
 * Drives the activation of this machine against a remote licensing API, with either a commercial
 * key or a free trial, and then links an Amazon account. It stores the key encrypted with DPAPI at
 * machine scope, writes a device JSON record, starts a Windows service through sc.exe and can
 * launch a tray executable. On startup the form can stay invisible: if the license and device
 * files exist and --manual is not given, it revalidates the stored key and, on success, starts the
 * service and tray and closes itself. A failure at any step of that path reveals the form for
 * manual entry. The flags activationCompleted, amazonLinked and amazonLinkInProgress decide
 * whether the main button activates or links, and whether closing asks for confirmation. The
 * nested ModernButton draws rounded flat buttons with the shared RoundedRectangle helper.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using WakeControlShared;

namespace WakeControlActivator
{
    /// <summary>
    /// Builds the whole UI in code. Each network call creates its own HttpClient with its own
    /// timeout and posts JSON to a path appended to apiUrl.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Every endpoint is built by concatenating a path that starts with a slash onto this
        /// value, so the variable must hold the base address only.
        /// </summary>
        private readonly string apiUrl = Environment.GetEnvironmentVariable("WAKECONTROL_API_URL") ?? "https://api.wakecontrol.example";

        /// <summary>
        /// Created with Directory.CreateDirectory before any license or device write, so the first
        /// activation on a machine works without the folder existing.
        /// </summary>
        private readonly string configPath =
            @"C:\ProgramData\WakeControl";

        /// <summary>
        /// Holds the license key, uppercased and encrypted with ProtectedData at LocalMachine
        /// scope. Its presence, together with deviceFile, makes the constructor pick silent
        /// startup.
        /// </summary>
        private readonly string licenseFile =
            @"C:\ProgramData\WakeControl\license.dat";

        /// <summary>
        /// Receives the same encrypted bytes as licenseFile on every save. It is read only when the
        /// main file is missing or cannot be decrypted, and a successful read rewrites both files.
        /// </summary>
        private readonly string licenseBackupFile =
            @"C:\ProgramData\WakeControl\license.dat.bak";

        /// <summary>
        /// Indented JSON with the license key, device id, dates and device counts taken from the
        /// server response. It is written only after Wake-on-LAN preparation succeeds.
        /// </summary>
        private readonly string deviceFile =
            @"C:\ProgramData\WakeControl\device.json";

        /// <summary>
        /// Any existing copy is deleted after each successful activation or trial. Errors from that
        /// delete are ignored.
        /// </summary>
        private readonly string statusFile =
            @"C:\ProgramData\WakeControl\agent-status.json";

        private TextBox txtKey;
        private Button btnActivate;
        private Button btnTrial;
        private Label lblStatus;
        private Label lblTrialInfo;

        /// <summary>
        /// Set after a successful activation, trial or silent revalidation. From then on the main
        /// button runs the Amazon link and FormClosing may ask for confirmation.
        /// </summary>
        private bool activationCompleted;
        /// <summary>
        /// When true, FormClosing returns without prompting. The silent startup path sets it so
        /// that its own Close does not raise the dialog.
        /// </summary>
        private bool amazonLinked;
        /// <summary>
        /// Guards StartAmazonLinkAsync against a second run while a session is open or being
        /// polled. The catch block and a successful poll reset it.
        /// </summary>
        private bool amazonLinkInProgress;

        /// <summary>
        /// Set only by ActivateAsync and ActivateTrialResultAsync from the server response.
        /// StartAmazonLinkAsync refuses to start while either this or activatedDeviceId is blank.
        /// </summary>
        private string? activatedLicenseKey;
        private string? activatedDeviceId;
        /// <summary>
        /// Holds the state token of the latest link session once the server has returned it.
        /// </summary>
        private string? currentAlexaLinkState;
        /// <summary>
        /// Makes the Shown handler body run at most once.
        /// </summary>
        private bool formInitialized;
        /// <summary>
        /// Decided before the window is created and cleared whenever the form has to be shown to
        /// the user, so later code can tell which mode is active.
        /// </summary>
        private bool startupSilentMode;

        /// <summary>
        /// Container created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private IContainer components;

        public Form1()
        {
            // Matches the switch case-insensitively against every argument, so "--MANUAL" also
            // forces the visible form.
            bool forceManual =
                Environment.GetCommandLineArgs()
                    .Any(a => a.Equals("--manual",
                        StringComparison.OrdinalIgnoreCase));

            // Only checks that the files exist. Their contents are read and validated later in
            // Form1_ShownAsync, and any failure there switches back to the visible form.
            startupSilentMode =
                !forceManual &&
                File.Exists(licenseFile) &&
                File.Exists(deviceFile);

            // Must run before BuildUi, because InitializeComponent sets Text and ClientSize to
            // placeholder values that BuildUi then overwrites. Reversing the order would leave the
            // placeholder title and size.
            InitializeComponent();

            // Hides the window before it is first shown, so nothing flashes on screen while the
            // stored license is checked over the network.
            if (startupSilentMode)
            {
                Opacity = 0;
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
            }

            BuildUi();
            FormClosing += Form1_FormClosing;

            // The startup work waits for Shown so that the window handle exists when Activate or
            // Close is called. The lambda awaits the task so that both paths continue on the UI
            // thread.
            Shown += async (_, _) =>
            {
                await Form1_ShownAsync();
            };
        }

        /// <summary>
        /// Lays out every control with absolute coordinates for a fixed 720 by 360 window. Maximize
        /// and minimize are disabled, so the layout never has to reflow.
        /// </summary>
        private void BuildUi()
        {
            Text = "WakeControl - Activación";
            Width = 720;
            Height = 360;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(10, 15, 26);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            DoubleBuffered = true;

            // Thin colored strip across the top, anchored left and right so that it keeps spanning
            // the width.
            var accent = new Panel
            {
                Left = 0,
                Top = 0,
                Width = 704,
                Height = 4,
                BackColor = Color.FromArgb(0, 119, 255),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var title = new Label
            {
                Text = "Ingresar licencia",
                Left = 42,
                Top = 30,
                Width = 250,
                Height = 24,
                ForeColor = Color.FromArgb(242, 246, 252),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 11.5F, FontStyle.Bold)
            };

            // Whatever is typed here is trimmed and uppercased in ActivateAsync before it is sent.
            // The box is disabled once activation or a trial succeeds.
            txtKey = new TextBox
            {
                Left = 42,
                Top = 62,
                Width = 620,
                Height = 34,
                Font = new Font("Segoe UI", 11F),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(248, 250, 253),
                ForeColor = Color.FromArgb(18, 26, 40)
            };

            // Created as ModernButton so that HoverBackColor and DisabledBackColor can be set in
            // the initializer, though the field is typed as Button. Its text and enabled state are
            // later driven by the trial status from the server.
            btnTrial = new ModernButton
            {
                Text = "Probar gratis 15 días",
                Left = 42,
                Top = 116,
                Width = 284,
                Height = 44,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                BackColor = Color.FromArgb(36, 49, 70),
                ForeColor = Color.White,
                HoverBackColor = Color.FromArgb(50, 68, 96),
                DisabledBackColor = Color.FromArgb(42, 48, 58)
            };

            btnActivate = new ModernButton
            {
                Text = "Activar licencia",
                Left = 378,
                Top = 116,
                Width = 284,
                Height = 44,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 119, 255),
                ForeColor = Color.White,
                HoverBackColor = Color.FromArgb(25, 140, 255),
                DisabledBackColor = Color.FromArgb(56, 70, 92)
            };

            // RefreshTrialAvailabilityAsync, DisableTrialButton and ActivateTrialResultAsync
            // replace this text with the current trial state.
            lblTrialInfo = new Label
            {
                Left = 42,
                Top = 184,
                Width = 620,
                Height = 42,
                Text = "Puedes probar WakeControl durante 15 días sin licencia comercial.",
                ForeColor = Color.FromArgb(190, 202, 220),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9.4F, FontStyle.Regular)
            };

            // Shared progress and error line written by every flow. AutoEllipsis is off, so long
            // server messages are clipped rather than ending in "...".
            lblStatus = new Label
            {
                Left = 42,
                Top = 226,
                Width = 620,
                Height = 44,
                Text = "",
                ForeColor = Color.FromArgb(125, 210, 255),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9.2F),
                AutoEllipsis = false
            };

            // This label and the next both use AutoSize with no Left. Their horizontal positions
            // are computed further down from PreferredWidth.
            var companyName = new Label
            {
                Text = "Contoso Software",
                AutoSize = true,
                ForeColor = Color.FromArgb(158, 172, 194),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Semibold", 8.2F, FontStyle.Regular),
                Top = 292
            };

            var signature = new Label
            {
                Text = "by Alex Doe",
                AutoSize = true,
                ForeColor = Color.FromArgb(112, 128, 150),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                Top = 292
            };

            // Right-aligns the pair by hand. With a client width of 704 and a preferred width of
            // 70, signature.Left becomes 704 - 38 - 70 = 596, and the company label ends 8 px
            // before that.
            signature.Left = ClientSize.Width - 38 - signature.PreferredWidth;
            companyName.Left = signature.Left - 8 - companyName.PreferredWidth;

            // The same button first activates and later links Amazon; MainButtonClickAsync picks
            // the action from activationCompleted.
            btnActivate.Click += async (_, _) =>
            {
                await MainButtonClickAsync();
            };

            btnTrial.Click += async (_, _) =>
            {
                await StartTrialAsync();
            };

            Controls.Add(accent);
            Controls.Add(title);
            Controls.Add(txtKey);
            Controls.Add(btnTrial);
            Controls.Add(btnActivate);
            Controls.Add(lblTrialInfo);
            Controls.Add(lblStatus);
            Controls.Add(companyName);
            Controls.Add(signature);
        }

        /// <summary>
        /// Runs once per form. The visible path loads trial availability before bringing the window
        /// forward. The silent path tries automatic startup and falls back to a visible form if
        /// anything throws.
        /// </summary>
        private async Task Form1_ShownAsync()
        {
            if (formInitialized)
                return;

            formInitialized = true;

            // Normal startup, either because --manual was given or because a license or device
            // file is missing.
            if (!startupSilentMode)
            {
                Opacity = 1;
                ShowInTaskbar = true;
                WindowState = FormWindowState.Normal;
                await RefreshTrialAvailabilityAsync();
                Activate();
                return;
            }

            try
            {
                await TryAutoStartIfAlreadyActivatedAsync();
            }
            catch
            {
                // Reached only by an exception that escapes TryAutoStartIfAlreadyActivatedAsync.
                // The expected failures are handled inside it through
                // ShowActivatorForManualActivation.
                startupSilentMode = false;
                Opacity = 1;
                ShowInTaskbar = true;
                WindowState = FormWindowState.Normal;
                lblStatus.Text = "No se pudo validar la activación local. Introduce tu licencia.";
                Activate();
            }
        }

        /// <summary>
        /// Rechecks the files because they may have changed since the constructor ran. It reads the
        /// key from the main file or the backup, asks the server to validate it, and on success
        /// starts the service and tray and closes the form. Each failure reveals the form with a
        /// specific message.
        /// </summary>
        private async Task TryAutoStartIfAlreadyActivatedAsync()
        {
            if (!File.Exists(licenseFile) || !File.Exists(deviceFile))
            {
                ShowActivatorForManualActivation();
                return;
            }

            string? storedKey = await ReadStoredLicenseKeyAsync();

            if (string.IsNullOrWhiteSpace(storedKey))
            {
                ShowActivatorForManualActivation(
                    "No se pudo leer la licencia local. Introduce tu licencia.");

                return;
            }

            bool valid = await ValidateExistingLicenseAsync(storedKey);

            if (!valid)
            {
                ShowActivatorForManualActivation(
                    "La licencia local no es válida. Introduce una licencia.");

                return;
            }

            // The service result is not checked on this path. Both starts are attempted before the
            // form closes.
            StartWakeControlService();
            StartWakeControlTray();

            // Both flags are set before Close, so FormClosing returns early at the amazonLinked
            // check and no confirmation dialog appears.
            amazonLinked = true;
            activationCompleted = true;

            Close();
        }

        /// <summary>
        /// Leaves silent mode and restores a normal, visible, taskbar window with the key box and
        /// both buttons enabled. A null or blank message leaves the current status text unchanged.
        /// </summary>
        private void ShowActivatorForManualActivation(string? message = null)
        {
            startupSilentMode = false;

            Opacity = 1;
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;

            if (!string.IsNullOrWhiteSpace(message))
            {
                lblStatus.Text = message;
            }

            txtKey.Enabled = true;
            btnActivate.Enabled = true;
            btnActivate.Text = "Activar licencia";

            if (btnTrial != null)
            {
                btnTrial.Enabled = true;
            }

            // Started without awaiting, so the window is brought forward at once while the trial
            // status loads. RefreshTrialAvailabilityAsync catches its own errors.
            _ = RefreshTrialAvailabilityAsync();
            Activate();
        }

        /// <summary>
        /// Returns the first readable key, trying the main file before the backup. When only the
        /// backup decrypts, both files are rewritten from it, which restores the main file. Returns
        /// null when neither yields a non-blank key.
        /// </summary>
        private async Task<string?> ReadStoredLicenseKeyAsync()
        {
            string? mainLicense =
                await TryReadEncryptedLicenseFileAsync(licenseFile);

            if (!string.IsNullOrWhiteSpace(mainLicense))
            {
                return mainLicense;
            }

            string? backupLicense =
                await TryReadEncryptedLicenseFileAsync(licenseBackupFile);

            if (!string.IsNullOrWhiteSpace(backupLicense))
            {
                await SaveLicenseFilesAsync(backupLicense);
                return backupLicense;
            }

            return null;
        }

        /// <summary>
        /// Returns null when the file is missing or when reading, decrypting or decoding throws.
        /// Data protected at LocalMachine scope on another computer fails to decrypt and so also
        /// yields null. The decoded text is trimmed before it is returned.
        /// </summary>
        private async Task<string?> TryReadEncryptedLicenseFileAsync(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                byte[] encrypted = await File.ReadAllBytesAsync(path);

                byte[] bytes = ProtectedData.Unprotect(
                    encrypted,
                    null,
                    DataProtectionScope.LocalMachine);

                return Encoding.UTF8
                    .GetString(bytes)
                    .Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Normalizes the key to trimmed uppercase, encrypts it once and writes the same ciphertext
        /// to the main file and then to the backup. For example, " abc-1 " is stored as "ABC-1".
        /// </summary>
        private async Task SaveLicenseFilesAsync(string licenseKey)
        {
            Directory.CreateDirectory(configPath);

            var bytes =
                Encoding.UTF8.GetBytes(
                    licenseKey.Trim().ToUpperInvariant());

            byte[] encryptedLicense =
                ProtectedData.Protect(
                    bytes,
                    null,
                    DataProtectionScope.LocalMachine);

            await AtomicWriteBytesAsync(
                licenseFile,
                encryptedLicense);

            await AtomicWriteBytesAsync(
                licenseBackupFile,
                encryptedLicense);
        }

        /// <summary>
        /// Writes the full content to path + ".tmp" first, then deletes the target and renames the
        /// temporary file over it. A failure while writing the temporary file leaves the existing
        /// target unchanged, and a leftover .tmp file is overwritten on the next call.
        /// </summary>
        private static async Task AtomicWriteBytesAsync(
            string path,
            byte[] bytes)
        {
            string tempPath = path + ".tmp";

            await File.WriteAllBytesAsync(
                tempPath,
                bytes);

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(tempPath, path);
        }

        /// <summary>
        /// Same sequence as AtomicWriteBytesAsync for UTF-8 text, used for the device JSON.
        /// </summary>
        private static async Task AtomicWriteTextAsync(
            string path,
            string text)
        {
            string tempPath = path + ".tmp";

            await File.WriteAllTextAsync(
                tempPath,
                text,
                Encoding.UTF8);

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(tempPath, path);
        }

        /// <summary>
        /// Posts the key and the stable device id to the validate endpoint with a 15 second
        /// timeout. Any exception, including a timeout or malformed JSON, yields false, which the
        /// caller treats as an invalid license.
        /// </summary>
        private async Task<bool> ValidateExistingLicenseAsync(string key)
        {
            try
            {
                using var client = new HttpClient()
                {
                    Timeout = TimeSpan.FromSeconds(15)
                };

                string deviceId =
                    DeviceIdentity.GetStableDeviceId();

                var payload = new
                {
                    licenseKey = key,
                    deviceId = deviceId
                };

                string json =
                    JsonSerializer.Serialize(payload);

                var content = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json");

                var response =
                    await client.PostAsync(
                        apiUrl + "/api/licenses/validate",
                        content);

                // The body is read before the status check but used only on success.
                string responseJson =
                    await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                var result =
                    JsonSerializer.Deserialize<ActivationResponse>(
                        responseJson,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                // All three checks must pass. For example, ok true, valid true and status
                // "expired" returns false. The comparison is ordinal and case-sensitive, so
                // "Active" would also be rejected.
                return result?.ok == true &&
                       result.valid &&
                       (result.status == "active" ||
                        result.status == "trial");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Routes the single main button. Before activation it submits the key; afterwards it
        /// starts the Amazon link.
        /// </summary>
        private async Task MainButtonClickAsync()
        {
            if (!activationCompleted)
            {
                await ActivateAsync();
                return;
            }

            await StartAmazonLinkAsync();
        }

        /// <summary>
        /// Sends the typed key, device id, machine name and fingerprint to the activate endpoint.
        /// On acceptance it saves the key, prepares Wake-on-LAN, writes the device file, starts the
        /// service and switches the UI to the Amazon link step. Every failure branch re-enables
        /// both buttons so the user can retry.
        /// </summary>
        private async Task ActivateAsync()
        {
            // Normalized the same way SaveLicenseFilesAsync normalizes, so the value sent and the
            // value stored match.
            string licenseKey =
                txtKey.Text.Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                lblStatus.Text = "Debes introducir una licencia.";
                return;
            }

            // Both buttons stay disabled for the whole request, so a second click cannot start a
            // parallel activation or trial.
            btnActivate.Enabled = false;
            btnTrial.Enabled = false;
            lblStatus.Text = "Activando...";

            try
            {
                using var client = new HttpClient()
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };

                string deviceId =
                    DeviceIdentity.GetStableDeviceId();

                var payload = new
                {
                    licenseKey = licenseKey,
                    deviceId = deviceId,
                    machineName = Environment.MachineName,
                    deviceFingerprint =
                        DeviceIdentity.GetDeviceFingerprint()
                };

                string json =
                    JsonSerializer.Serialize(payload);

                var content = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json");

                var response =
                    await client.PostAsync(
                        apiUrl + "/api/licenses/activate",
                        content);

                string responseJson =
                    await response.Content.ReadAsStringAsync();

                // The raw server body is shown to the user, whatever its format.
                if (!response.IsSuccessStatusCode)
                {
                    lblStatus.Text = "Error activando.";

                    MessageBox.Show(
                        "No se pudo activar la licencia.\n\n" +
                        "Respuesta del servidor:\n" +
                        responseJson,
                        "Activación",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    btnActivate.Enabled = true;
                    btnTrial.Enabled = true;
                    return;
                }

                var result =
                    JsonSerializer.Deserialize<ActivationResponse>(
                        responseJson,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                // Stricter than ValidateExistingLicenseAsync: only "active" is accepted here, so a
                // trial key entered in the box is rejected.
                if (result?.ok != true ||
                    !result.valid ||
                    result.status != "active")
                {
                    lblStatus.Text = "Licencia no válida.";

                    MessageBox.Show(
                        "La licencia no fue aceptada por el servidor.\n\n" +
                        "Respuesta:\n" +
                        responseJson,
                        "Activación",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    btnActivate.Enabled = true;
                    btnTrial.Enabled = true;
                    return;
                }

                Directory.CreateDirectory(configPath);

                // Stores the locally typed, normalized key, not result.licenseKey. The device file
                // below records the server's value.
                await SaveLicenseFilesAsync(licenseKey);

                lblStatus.Text =
                    "Preparando Wake-on-LAN...";

                // If this throws, the license files are already written but the device file is
                // not. The catch below then leaves activationCompleted false, and the next launch
                // is not silent because deviceFile is missing.
                await WakeOnLanConfigurator.PrepareAsync();

                var deviceData = new
                {
                    licenseKey = result.licenseKey,
                    deviceId = result.deviceId,
                    machineName = Environment.MachineName,
                    firstActivatedAt =
                        result.firstActivatedAt,
                    expiresAt = result.expiresAt,
                    maxDevices = result.maxDevices,
                    usedDevices = result.usedDevices
                };

                await AtomicWriteTextAsync(
                    deviceFile,
                    JsonSerializer.Serialize(
                        deviceData,
                        new JsonSerializerOptions
                        {
                            WriteIndented = true
                        }));

                if (File.Exists(statusFile))
                {
                    try
                    {
                        File.Delete(statusFile);
                    }
                    catch
                    {
                    }
                }

                string readableExpiration =
                    FormatExpirationDate(
                        result.expiresAt);

                lblStatus.Text =
                    "Activación correcta. Iniciando servicio...";

                bool started =
                    StartWakeControlService();

                string serviceMessage = started
                    ? "El servicio WakeControlAgent se inició correctamente."
                    : "La licencia quedó activada, pero no se pudo iniciar el servicio automáticamente. " +
                      "Reinicia el PC o inicia el servicio WakeControlAgent manualmente.";

                // Adds a usage line only when the server reports a positive limit. For example,
                // usedDevices 2 and maxDevices 3 give "Equipos usados: 2 de 3".
                string deviceMessage =
                    result.maxDevices > 0
                        ? $"\n\nEquipos usados: {result.usedDevices} de {result.maxDevices}"
                        : "";

                // From here the main button links Amazon, and FormClosing prompts until
                // amazonLinked becomes true.
                activationCompleted = true;
                amazonLinked = false;
                amazonLinkInProgress = false;
                activatedLicenseKey = result.licenseKey;
                activatedDeviceId = result.deviceId;

                txtKey.Enabled = false;
                btnTrial.Enabled = false;
                btnActivate.Enabled = true;
                btnActivate.Text = "Vincular con Amazon";
                lblStatus.Text = "Licencia activada. Falta vincular con Amazon.";

                MessageBox.Show(
                    $"WakeControl activado correctamente.\n\n" +
                    $"Vence: {readableExpiration}" +
                    $"{deviceMessage}\n\n" +
                    $"{serviceMessage}\n\n" +
                    $"Ahora pulsa 'Vincular con Amazon' para conectar tu cuenta y que Alexa pueda encontrar este equipo.",
                    "Activación",
                    MessageBoxButtons.OK,
                    started
                        ? MessageBoxIcon.Information
                        : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                lblStatus.Text =
                    "Error: " + ex.Message;

                btnActivate.Enabled = true;
                btnTrial.Enabled = true;
            }
        }

        /// <summary>
        /// First asks the server whether this device already has a trial. A live trial with a key
        /// is reused silently, while any other existing trial disables the trial button. Otherwise
        /// it requests a new trial and activates it.
        /// </summary>
        private async Task StartTrialAsync()
        {
            btnTrial.Enabled = false;
            btnActivate.Enabled = false;
            lblStatus.Text = "Comprobando prueba gratuita...";

            try
            {
                // A null result, from a non-success HTTP status, is treated like "no trial" and
                // falls through to the start request.
                TrialStatusResponse? existingTrial = await GetTrialStatusAsync();

                if (existingTrial?.ok == true && existingTrial.hasTrial)
                {
                    if (existingTrial.status == "trial" &&
                        !string.IsNullOrWhiteSpace(existingTrial.licenseKey))
                    {
                        // Exceptions thrown inside this call land in the empty catch below, and
                        // the method then continues to the trial start request.
                        await ApplyExistingTrialAsync(existingTrial);
                        return;
                    }

                    // An existing trial that is no longer in "trial" state, or has no key, counts
                    // as used up.
                    DisableTrialButton(existingTrial);
                    btnActivate.Enabled = true;

                    lblStatus.Text =
                        "La prueba gratuita ya fue usada en este equipo. Puedes activar una licencia comercial.";

                    MessageBox.Show(
                        "La prueba gratuita ya fue usada en este equipo.\n\n" +
                        "Para continuar usando WakeControl, introduce una licencia comercial.",
                        "Prueba gratuita",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return;
                }
            }
            catch
            {
                // Si no se puede comprobar, el servidor también valida al activar.
            }

            lblStatus.Text = "Creando prueba gratuita...";

            try
            {
                // The same device id and fingerprint as the status check, plus the machine name.
                // No key is sent; the server issues one.
                using var client = new HttpClient()
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };

                string deviceId =
                    DeviceIdentity.GetStableDeviceId();

                var payload = new
                {
                    deviceId = deviceId,
                    machineName = Environment.MachineName,
                    deviceFingerprint =
                        DeviceIdentity.GetDeviceFingerprint()
                };

                string json =
                    JsonSerializer.Serialize(payload);

                var content = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json");

                var response =
                    await client.PostAsync(
                        apiUrl + "/api/trials/start",
                        content);

                string responseJson =
                    await response.Content.ReadAsStringAsync();

                // Refreshes availability so the trial button reflects what the server now reports,
                // and re-enables only the activate button.
                if (!response.IsSuccessStatusCode)
                {
                    lblStatus.Text = "No se pudo iniciar la prueba gratuita.";

                    MessageBox.Show(
                        "No se pudo iniciar la prueba gratuita en este equipo.\n\n" +
                        "Si ya la usaste, introduce una licencia comercial.",
                        "Prueba gratuita",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    await RefreshTrialAvailabilityAsync();
                    btnActivate.Enabled = true;
                    return;
                }

                var result =
                    JsonSerializer.Deserialize<ActivationResponse>(
                        responseJson,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                // A trial is accepted only with status "trial" and a non-blank key, because the
                // key is needed for saving and later linking.
                if (result?.ok != true ||
                    !result.valid ||
                    result.status != "trial" ||
                    string.IsNullOrWhiteSpace(result.licenseKey))
                {
                    lblStatus.Text = "No se pudo iniciar la prueba gratuita.";

                    MessageBox.Show(
                        "El servidor no aceptó la prueba gratuita.",
                        "Prueba gratuita",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    await RefreshTrialAvailabilityAsync();
                    btnActivate.Enabled = true;
                    return;
                }

                await ActivateTrialResultAsync(result, true);
            }
            catch (Exception ex)
            {
                lblStatus.Text =
                    "Error: " + ex.Message;

                await RefreshTrialAvailabilityAsync();
                btnActivate.Enabled = true;
            }
        }

        /// <summary>
        /// Sets the trial button and info text from the server's trial status. Because it returns
        /// early when the controls do not exist yet, it can be called from any path. Failures keep
        /// the button usable and tell the user the server will check when the button is pressed.
        /// </summary>
        private async Task RefreshTrialAvailabilityAsync()
        {
            if (btnTrial == null || lblTrialInfo == null)
            {
                return;
            }

            try
            {
                TrialStatusResponse? status = await GetTrialStatusAsync();

                if (status?.ok == true && status.hasTrial)
                {
                    DisableTrialButton(status);
                    return;
                }

                // Even with no trial on record, the button stays disabled once activation has
                // completed.
                btnTrial.Enabled = !activationCompleted;
                btnTrial.Text = "Probar gratis 15 días";
                lblTrialInfo.Text =
                    "Puedes probar WakeControl durante 15 días sin licencia comercial.";
            }
            catch
            {
                btnTrial.Enabled = !activationCompleted;
                lblTrialInfo.Text =
                    "No se pudo comprobar la prueba gratuita. La API lo validará al pulsar.";
            }
        }

        /// <summary>
        /// Posts the stable device id and fingerprint to the trial status endpoint with a 15 second
        /// timeout. A non-success status returns null. Network and JSON exceptions propagate to the
        /// callers, which catch them.
        /// </summary>
        private async Task<TrialStatusResponse?> GetTrialStatusAsync()
        {
            using var client = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            var payload = new
            {
                deviceId = DeviceIdentity.GetStableDeviceId(),
                deviceFingerprint = DeviceIdentity.GetDeviceFingerprint()
            };

            string json = JsonSerializer.Serialize(payload);

            var content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json");

            var response = await client.PostAsync(
                apiUrl + "/api/trials/status",
                content);

            string responseJson = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return JsonSerializer.Deserialize<TrialStatusResponse>(
                responseJson,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
        }

        /// <summary>
        /// Disables the trial button and labels it from the status. "trial" means a live trial with
        /// its end date; any other status is shown as already used.
        /// </summary>
        private void DisableTrialButton(TrialStatusResponse status)
        {
            btnTrial.Enabled = false;

            if (status.status == "trial")
            {
                btnTrial.Text = "Prueba gratuita activa";
                // Prefers trialExpiresAt and falls back to expiresAt. If both are null,
                // FormatExpirationDate returns "No disponible".
                string expiration = FormatExpirationDate(status.trialExpiresAt ?? status.expiresAt);
                lblTrialInfo.Text =
                    "Prueba gratuita activa hasta: " + expiration + ".";
                return;
            }

            btnTrial.Text = "Prueba ya usada";
            lblTrialInfo.Text =
                "La prueba gratuita ya fue usada en este equipo. Introduce una licencia comercial para continuar.";
        }

        /// <summary>
        /// Converts a live trial reported by the status endpoint into the response shape that
        /// ActivateTrialResultAsync expects. The activation then goes through the same code as a
        /// newly created trial, but without the confirmation dialog.
        /// </summary>
        private async Task ApplyExistingTrialAsync(TrialStatusResponse status)
        {
            var result = new ActivationResponse
            {
                ok = true,
                valid = true,
                status = "trial",
                licenseKey = status.licenseKey,
                firstActivatedAt = status.firstActivatedAt,
                expiresAt = status.expiresAt,
                trialExpiresAt = status.trialExpiresAt ?? status.expiresAt,
                trialDays = status.trialDays,
                deviceId = status.deviceId,
                maxDevices = status.maxDevices == 0 ? 1 : status.maxDevices,
                usedDevices = status.usedDevices == 0 ? 1 : status.usedDevices
            };

            await ActivateTrialResultAsync(result, false);
        }

        /// <summary>
        /// Persists and starts a trial the same way ActivateAsync does for a commercial key, adding
        /// isTrial to the device file. It has no try block, so exceptions go to the caller.
        /// showMessage is true only for a newly created trial.
        /// </summary>
        private async Task ActivateTrialResultAsync(ActivationResponse result, bool showMessage)
        {
            Directory.CreateDirectory(configPath);

            await SaveLicenseFilesAsync(result.licenseKey);

            lblStatus.Text = "Preparando Wake-on-LAN...";
            await WakeOnLanConfigurator.PrepareAsync();

            var deviceData = new
            {
                licenseKey = result.licenseKey,
                isTrial = true,
                deviceId = result.deviceId,
                machineName = Environment.MachineName,
                firstActivatedAt = result.firstActivatedAt,
                expiresAt = result.expiresAt,
                trialExpiresAt = result.trialExpiresAt ?? result.expiresAt,
                maxDevices = result.maxDevices,
                usedDevices = result.usedDevices
            };

            await AtomicWriteTextAsync(
                deviceFile,
                JsonSerializer.Serialize(
                    deviceData,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));

            if (File.Exists(statusFile))
            {
                try
                {
                    File.Delete(statusFile);
                }
                catch
                {
                }
            }

            string readableExpiration =
                FormatExpirationDate(result.trialExpiresAt ?? result.expiresAt);

            // The result only chooses the dialog icon. The trial stays active either way.
            bool started = StartWakeControlService();

            activationCompleted = true;
            amazonLinked = false;
            amazonLinkInProgress = false;
            activatedLicenseKey = result.licenseKey;
            activatedDeviceId = result.deviceId;

            txtKey.Enabled = false;
            btnTrial.Enabled = false;
            btnTrial.Text = "Prueba gratuita activa";
            lblTrialInfo.Text =
                "Prueba gratuita activa hasta: " + readableExpiration + ".";
            btnActivate.Enabled = true;
            btnActivate.Text = "Vincular con Amazon";
            lblStatus.Text = "Prueba gratuita activada. Falta vincular con Amazon.";

            if (showMessage)
            {
                MessageBox.Show(
                    "Prueba gratuita activada correctamente.\n\n" +
                    "Disponible hasta: " + readableExpiration + "\n\n" +
                    "Ahora pulsa 'Vincular con Amazon' para conectar tu cuenta y que Alexa pueda encontrar este equipo.",
                    "WakeControl",
                    MessageBoxButtons.OK,
                    started
                        ? MessageBoxIcon.Information
                        : MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks the server for a link session, opens the returned URL in the default browser and
        /// polls until the account is linked, the session expires or five minutes pass. Every
        /// failure, including those raised by the poll, goes to one catch that restores the button
        /// so the user can retry.
        /// </summary>
        private async Task StartAmazonLinkAsync()
        {
            if (amazonLinkInProgress)
                return;

            // These values are set only by a successful activation or trial in this run of the
            // form.
            if (string.IsNullOrWhiteSpace(activatedLicenseKey) ||
                string.IsNullOrWhiteSpace(activatedDeviceId))
            {
                MessageBox.Show(
                    "No se encontró la información de activación necesaria para vincular con Amazon.",
                    "WakeControl",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            // The button stays disabled from here until the poll ends, so it cannot open a second
            // session.
            amazonLinkInProgress = true;
            btnActivate.Enabled = false;
            btnActivate.Text = "Esperando...";
            lblStatus.Text =
                "Abriendo vinculación con Amazon...";

            try
            {
                using var client = new HttpClient()
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };

                var payload = new
                {
                    licenseKey = activatedLicenseKey,
                    deviceId = activatedDeviceId
                };

                string json =
                    JsonSerializer.Serialize(payload);

                var content = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json");

                var response =
                    await client.PostAsync(
                        apiUrl + "/alexa/link/session",
                        content);

                string responseJson =
                    await response.Content.ReadAsStringAsync();

                // Throwing sends both HTTP errors and invalid payloads to the same catch, which
                // shows the raw body.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(
                        "No se pudo crear la sesión de vinculación.\n\n" +
                        responseJson);
                }

                var result =
                    JsonSerializer
                        .Deserialize<AlexaLinkSessionResponse>(
                            responseJson,
                            new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });

                if (result?.ok != true ||
                    string.IsNullOrWhiteSpace(result.linkUrl) ||
                    string.IsNullOrWhiteSpace(result.state))
                {
                    throw new Exception(
                        "Respuesta inválida del servidor al crear la vinculación.\n\n" +
                        responseJson);
                }

                currentAlexaLinkState = result.state;

                // With UseShellExecute, the URL is passed to the shell, so it opens in the user's
                // default browser. The returned Process, when there is one, is disposed at once.
                ProcessStartInfo psi =
                    new ProcessStartInfo
                    {
                        FileName = result.linkUrl,
                        UseShellExecute = true
                    };

                Process.Start(psi)?.Dispose();

                lblStatus.Text =
                    "Completa el inicio de sesión de Amazon en el navegador...";

                await PollAmazonLinkStatusAsync(result.state);
            }
            catch (Exception ex)
            {
                amazonLinkInProgress = false;
                btnActivate.Enabled = true;
                btnActivate.Text = "Vincular con Amazon";
                lblStatus.Text =
                    "No se pudo vincular con Amazon.";

                MessageBox.Show(
                    ex.Message,
                    "Vincular con Amazon",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Polls the status endpoint every 3 seconds for up to 5 minutes. Each request may take up
        /// to 15 seconds, so the loop runs at most about 100 times and usually fewer. Linking
        /// closes the form, while expiry or running out of time throws.
        /// </summary>
        private async Task PollAmazonLinkStatusAsync(string state)
        {
            using var client = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            DateTimeOffset startedAt =
                DateTimeOffset.UtcNow;

            while ((DateTimeOffset.UtcNow - startedAt)
                .TotalMinutes < 5)
            {
                await Task.Delay(3000);

                string url =
                    apiUrl +
                    "/alexa/link/status?state=" +
                    Uri.EscapeDataString(state);

                // GetStringAsync throws on a non-success status. That ends the loop and goes to
                // the catch in StartAmazonLinkAsync.
                string responseJson =
                    await client.GetStringAsync(url);

                var result =
                    JsonSerializer
                        .Deserialize<AlexaLinkStatusResponse>(
                            responseJson,
                            new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });

                if (result?.linked == true)
                {
                    // Setting amazonLinked before Close keeps FormClosing from asking for
                    // confirmation.
                    amazonLinked = true;
                    amazonLinkInProgress = false;

                    lblStatus.Text =
                        "Cuenta Amazon vinculada correctamente.";

                    btnActivate.Enabled = false;
                    btnActivate.Text = "Vinculado";

                    MessageBox.Show(
                        "Cuenta Amazon vinculada correctamente.\n\n" +
                        "Ahora abre la app Alexa y busca dispositivos para encontrar este equipo.",
                        "WakeControl",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    StartWakeControlTray();
                    Close();
                    return;
                }

                if (result?.expired == true)
                {
                    throw new Exception(
                        "La vinculación expiró. Pulsa 'Vincular con Amazon' e inténtalo de nuevo.");
                }

                lblStatus.Text =
                    "Esperando confirmación de Amazon...";
            }

            throw new Exception(
                "No se confirmó la vinculación con Amazon. " +
                "Si completaste el inicio de sesión, inténtalo de nuevo.");
        }

        /// <summary>
        /// Looks for the tray executable in the application's base directory. A missing file or a
        /// launch failure is ignored, so the caller continues either way.
        /// </summary>
        private static void StartWakeControlTray()
        {
            try
            {
                string trayPath =
                    Path.Combine(
                        AppContext.BaseDirectory,
                        "WakeControlTray.exe");

                if (!File.Exists(trayPath))
                {
                    return;
                }

                ProcessStartInfo psi =
                    new ProcessStartInfo
                    {
                        FileName = trayPath,
                        UseShellExecute = true
                    };

                Process.Start(psi)?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks for confirmation only when a license or trial is active but no Amazon account is
        /// linked. The default button is No, and any answer other than Yes cancels the close.
        /// </summary>
        private void Form1_FormClosing(
            object sender,
            FormClosingEventArgs e)
        {
            if (!activationCompleted)
            {
                return;
            }

            if (amazonLinked)
            {
                return;
            }

            DialogResult result =
                MessageBox.Show(
                    "Aún no has vinculado tu cuenta de Amazon.\n\n" +
                    "Si no la vinculas, Alexa no podrá encontrar ni controlar este equipo.\n\n" +
                    "¿Seguro que quieres cerrar?",
                    "Vinculación con Amazon pendiente",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

            if (result != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs "sc.exe start" and then up to 10 "sc.exe query" calls, 2 seconds apart, until the
        /// output contains RUNNING. It returns true on the first match and false when no match is
        /// found or anything throws. A service that is already running passes, because only the
        /// query output is checked. All of this runs synchronously on the calling thread.
        /// </summary>
        private static bool StartWakeControlService()
        {
            try
            {
                ProcessStartInfo psi =
                    new ProcessStartInfo
                    {
                        FileName = "sc.exe",
                        Arguments = "start WakeControlAgent",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };

                using Process? startProcess =
                    Process.Start(psi);

                if (startProcess == null)
                {
                    return false;
                }

                // Waits at most 30 seconds. The exit code and output of the start command are not
                // inspected.
                startProcess.WaitForExit(30000);

                for (int attempt = 0; attempt < 10; attempt++)
                {
                    ProcessStartInfo queryInfo =
                        new ProcessStartInfo
                        {
                            FileName = "sc.exe",
                            Arguments = "query WakeControlAgent",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        };

                    using Process? queryProcess =
                        Process.Start(queryInfo);

                    if (queryProcess == null)
                    {
                        return false;
                    }

                    // Output is read to the end before WaitForExit, so the wait starts only once
                    // the query has finished writing.
                    string output =
                        queryProcess.StandardOutput.ReadToEnd();

                    queryProcess.WaitForExit(10000);

                    if (output.Contains(
                        "RUNNING",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    System.Threading.Thread.Sleep(2000);
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Formats a server date string for display. A null or blank value gives "No disponible", a
        /// value that parses gives the local date as dd/MM/yyyy, and anything else is returned
        /// unchanged.
        /// </summary>
        private static string FormatExpirationDate(
            string expiresAt)
        {
            if (string.IsNullOrWhiteSpace(expiresAt))
            {
                return "No disponible";
            }

            if (DateTimeOffset.TryParse(
                expiresAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out DateTimeOffset parsed))
            {
                return parsed
                    .ToLocalTime()
                    .ToString("dd/MM/yyyy");
            }

            return expiresAt;
        }

        /// <summary>
        /// Builds a closed path from four quarter arcs, each in a square of twice the radius,
        /// clockwise from the top-left corner. For a 284 by 44 rectangle with radius 12, each arc
        /// spans 24 px, and the right-hand arcs start at x = 260.
        /// </summary>
        private static GraphicsPath RoundedRectangle(
            Rectangle bounds,
            int radius)
        {
            int diameter = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(
                bounds.Left,
                bounds.Top,
                diameter,
                diameter,
                180,
                90);
            path.AddArc(
                bounds.Right - diameter,
                bounds.Top,
                diameter,
                diameter,
                270,
                90);
            path.AddArc(
                bounds.Right - diameter,
                bounds.Bottom - diameter,
                diameter,
                diameter,
                0,
                90);
            path.AddArc(
                bounds.Left,
                bounds.Bottom - diameter,
                diameter,
                diameter,
                90,
                90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Disposes the designer container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Placeholder values that BuildUi overwrites with the real title and size.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "Form1";
        }

        /// <summary>
        /// Shared shape of the activate, trial start and validate responses. Property names are
        /// lowercase to match the JSON, and deserialization is case-insensitive. Fields that are
        /// absent keep their defaults: false, null or 0.
        /// </summary>
        private class ActivationResponse
        {
            public bool ok { get; set; }
            public bool valid { get; set; }
            public string? status { get; set; }
            public string? licenseKey { get; set; }
            public string? firstActivatedAt { get; set; }
            public string? expiresAt { get; set; }
            public string? trialExpiresAt { get; set; }
            public int trialDays { get; set; }
            public string? deviceId { get; set; }
            public int maxDevices { get; set; }
            public int usedDevices { get; set; }
        }

        /// <summary>
        /// Link session result. StartAmazonLinkAsync requires ok, state and linkUrl.
        /// </summary>
        private class AlexaLinkSessionResponse
        {
            public bool ok { get; set; }
            public string? state { get; set; }
            public string? linkUrl { get; set; }
            public string? expiresAt { get; set; }
        }

        /// <summary>
        /// Poll result. linked ends the poll successfully and expired aborts it.
        /// </summary>
        private class AlexaLinkStatusResponse
        {
            public bool ok { get; set; }
            public bool linked { get; set; }
            public bool expired { get; set; }
            public string? status { get; set; }
        }

        /// <summary>
        /// Trial status result. hasTrial together with status decides between reusing a live trial
        /// and disabling the trial button.
        /// </summary>
        private class TrialStatusResponse
        {
            public bool ok { get; set; }
            public bool hasTrial { get; set; }
            public bool eligible { get; set; }
            public string? status { get; set; }
            public string? licenseKey { get; set; }
            public string? firstActivatedAt { get; set; }
            public string? expiresAt { get; set; }
            public string? trialExpiresAt { get; set; }
            public int trialDays { get; set; }
            public string? deviceId { get; set; }
            public int maxDevices { get; set; }
            public int usedDevices { get; set; }
        }

        /// <summary>
        /// Fills its whole client area with a diagonal two-color gradient, from the top-left corner
        /// to the bottom-right.
        /// </summary>
        private class GradientPanel : Panel
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                using var brush =
                    new LinearGradientBrush(
                        ClientRectangle,
                        Color.FromArgb(0, 92, 210),
                        Color.FromArgb(20, 28, 48),
                        LinearGradientMode.ForwardDiagonal);

                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }

        /// <summary>
        /// Fills and outlines a rounded rectangle with BackColor and BorderColor. The attributes
        /// keep both properties out of the designer and its serialization.
        /// </summary>
        private class RoundedPanel : Panel
        {
            [Browsable(false)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            internal int Radius { get; set; } = 16;

            [Browsable(false)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            internal Color BorderColor { get; set; } =
                Color.FromArgb(45, 55, 75);

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode =
                    SmoothingMode.AntiAlias;

                using GraphicsPath path =
                    RoundedRectangle(
                        new Rectangle(
                            0,
                            0,
                            Width - 1,
                            Height - 1),
                        Radius);

                using var brush =
                    new SolidBrush(BackColor);

                using var pen =
                    new Pen(BorderColor, 1);

                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Flat, borderless button with a rounded clip region. Its fill color follows the enabled
        /// and hover state, and it draws its own centered text. The corner radius is fixed at 12.
        /// </summary>
        private class ModernButton : Button
        {
            /// <summary>
            /// Tracks whether the mouse is over the button. Only OnPaint reads it.
            /// </summary>
            private bool hovering;

            [Browsable(false)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            internal Color HoverBackColor { get; set; } =
                Color.FromArgb(40, 120, 220);

            [Browsable(false)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            internal Color DisabledBackColor { get; set; } =
                Color.FromArgb(55, 60, 70);

            public ModernButton()
            {
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                UseVisualStyleBackColor = false;
                Cursor = Cursors.Hand;

                // The region depends on size, so it is rebuilt on every resize. Without this, a
                // resized button would keep the old clip shape.
                Resize += (_, _) =>
                {
                    ApplyRoundedRegion();
                };
            }

            /// <summary>
            /// Clips the control to the full rounded rectangle. The replaced Region is not disposed
            /// here.
            /// </summary>
            private void ApplyRoundedRegion()
            {
                using GraphicsPath path =
                    RoundedRectangle(
                        new Rectangle(
                            0,
                            0,
                            Width,
                            Height),
                        12);

                Region = new Region(path);
            }

            protected override void OnCreateControl()
            {
                base.OnCreateControl();
                ApplyRoundedRegion();
            }

            /// <summary>
            /// Paints the parent's back color so the corners cut away by the rounded shape blend
            /// with the form. A fixed dark color is used while there is no parent.
            /// </summary>
            protected override void OnPaintBackground(
                PaintEventArgs pevent)
            {
                using var parentBrush =
                    new SolidBrush(
                        Parent?.BackColor ??
                        Color.FromArgb(18, 25, 39));

                pevent.Graphics.FillRectangle(
                    parentBrush,
                    ClientRectangle);
            }

            /// <summary>
            /// Invalidate makes the next OnPaint pick the hover color.
            /// </summary>
            protected override void OnMouseEnter(
                EventArgs e)
            {
                hovering = true;
                Invalidate();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(
                EventArgs e)
            {
                hovering = false;
                Invalidate();
                base.OnMouseLeave(e);
            }

            /// <summary>
            /// The hand cursor appears only while the button can be clicked, and the repaint
            /// switches to the disabled color.
            /// </summary>
            protected override void OnEnabledChanged(
                EventArgs e)
            {
                Cursor = Enabled
                    ? Cursors.Hand
                    : Cursors.Default;

                Invalidate();
                base.OnEnabledChanged(e);
            }

            /// <summary>
            /// Does not call base.OnPaint, so the standard button drawing, focus rectangle
            /// included, is replaced entirely by this code.
            /// </summary>
            protected override void OnPaint(
                PaintEventArgs pevent)
            {
                pevent.Graphics.SmoothingMode =
                    SmoothingMode.AntiAlias;

                using var parentBrush =
                    new SolidBrush(
                        Parent?.BackColor ??
                        Color.FromArgb(18, 25, 39));

                pevent.Graphics.FillRectangle(
                    parentBrush,
                    ClientRectangle);

                // Disabled takes precedence over hover, which takes precedence over the normal
                // BackColor, so a disabled button ignores the mouse.
                Color buttonColor =
                    !Enabled
                        ? DisabledBackColor
                        : hovering
                            ? HoverBackColor
                            : BackColor;

                using GraphicsPath path =
                    RoundedRectangle(
                        new Rectangle(
                            0,
                            0,
                            Width - 1,
                            Height - 1),
                        12);

                using var brush =
                    new SolidBrush(buttonColor);

                pevent.Graphics.FillPath(
                    brush,
                    path);

                // Text is centered both ways and ends with an ellipsis if it is too wide. A
                // disabled button uses a fixed grey instead of ForeColor.
                TextRenderer.DrawText(
                    pevent.Graphics,
                    Text,
                    Font,
                    ClientRectangle,
                    Enabled
                        ? ForeColor
                        : Color.FromArgb(175, 182, 195),
                    TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.VerticalCenter |
                    TextFormatFlags.EndEllipsis);
            }
        }
    }
}

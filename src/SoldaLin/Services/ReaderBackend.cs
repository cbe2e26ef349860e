/*
 * Wraps a USB badge reader with licensing, logging and Windows service control, acting as the one
 * backend that callers query and drive. StartReading checks the license file, logs into the
 * device, validates the license against the device serial and only then starts reading. After
 * that, a timer revalidates every two minutes and stops reading on failure. Reader events update
 * shared state under stateLock, and each change goes through TouchState, which stamps the time and
 * raises StatusChanged. Service start, stop and restart go through ServiceController, and service
 * status is cached for three seconds so frequent status polls reuse one query.
 */
using System.Diagnostics;
using System.Net;
using System.IO;
using System.ServiceProcess;
using SoldaLin.Device;

namespace SoldaLin.Services
{
    /// <summary>
    /// Dispose stops any active reading and then disposes the underlying reader, both while holding
    /// stateLock.
    /// </summary>
    public class ReaderBackend : IDisposable
    {
        private const string ServiceNameConst = "SoldaLin";
        /// <summary>
        /// Status reads within three seconds of the last fetch reuse the cached result; a forced
        /// read always refreshes it.
        /// </summary>
        private static readonly TimeSpan ServiceStatusCacheTtl = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Used both as the first delay and as the repeat period of the license timer, so the first
        /// recheck happens two minutes after reading starts.
        /// </summary>
        private static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromMinutes(2);
        /// <summary>
        /// A repeat read of the same card within five seconds of its last log entry is not written
        /// to the log again.
        /// </summary>
        private static readonly TimeSpan CardLogCooldown = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Guards only the cached service status and its timestamp; GetServiceStatusResponse takes
        /// this lock and not stateLock.
        /// </summary>
        private readonly object serviceStatusLock = new();
        /// <summary>
        /// Guards device, card, license and active-device fields; every caller of
        /// StopReadingInternal holds it.
        /// </summary>
        private readonly object stateLock = new();
        private ServiceStatusData? cachedServiceStatus;
        private DateTime cachedServiceStatusAtUtc;
        private readonly UsbBadgeReader reader;
        private readonly CardTechnologyConfigStore cardTechnologyConfigStore;
        private readonly string logFilePath;
        private string? deviceName;
        private string? deviceSerial;
        private string? lastCard;
        private System.Threading.Timer? licenseTimer;
        /// <summary>
        /// Set to 1 while a license timer callback runs; Interlocked exchanges on it make an
        /// overlapping tick return at once.
        /// </summary>
        private int licenseCheckRunning;
        /// <summary>
        /// MinValue means no card has been logged yet, so the first read is never inside the
        /// cooldown.
        /// </summary>
        private DateTime lastLoggedAt = DateTime.MinValue;
        private string? lastLoggedCard;
        /// <summary>
        /// Starts as missing until StartReading or a timer tick records a real validation result.
        /// </summary>
        private LicenseRuntimeState licenseState = new("missing", "Arquivo Licenciador não encontrado", DateTime.UtcNow);
        private DateTime lastStateChangedAtUtc = DateTime.UtcNow;
        private int? activeDeviceId = null;

        public event Action<string>? CardRead;
        public event Action<string>? LogEmitted;
        public event Action<string>? DeviceDetected;
        public event Action? DeviceDisconnected;
        public event Action? StatusChanged;

        public string LogFilePath => logFilePath;
        public string? DeviceName => deviceName;
        public string? LastCard => lastCard;
        public bool IsReading => reader.IsReading;
        public string ServiceName => ServiceNameConst;
        public int? ActiveDeviceId => activeDeviceId;
        public string LicenseStatus => licenseState.Status;
        public string LicenseMessage => licenseState.Message;
        public DateTime StateTimestamp => lastStateChangedAtUtc;
        public string CardTechnology => cardTechnologyConfigStore.GetTechnology();
        public string CardTechnologyConfigPath => cardTechnologyConfigStore.ConfigFilePath;

        /// <summary>
        /// Creates the log directory before anything is written, then loads card settings and
        /// builds the reader with the configured read interval. The reader's events are wired
        /// before InitializeSdk, so handlers are already attached for anything raised during SDK
        /// setup.
        /// </summary>
        public ReaderBackend(string? logDir = null)
        {
            // The store receives EmitLog as its log callback, so its messages go to the same file
            // and LogEmitted event.
            cardTechnologyConfigStore = new CardTechnologyConfigStore(null, EmitLog);

            var logDirPath = logDir ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            // CreateDirectory does nothing when the folder already exists, so repeated starts with
            // the same directory succeed.
            Directory.CreateDirectory(logDirPath);
            logFilePath = Path.Combine(logDirPath, "reader.log");

            // Log caminhos importantes para diagnóstico de portabilidade/arquivos em C:\Windows\System32
            var mainModuleFile = Process.GetCurrentProcess().MainModule?.FileName ?? "<desconhecido>";
            EmitLog($"Processo: {mainModuleFile}");
            EmitLog($"BaseDirectory: {AppDomain.CurrentDomain.BaseDirectory}");
            EmitLog($"CurrentDirectory: {Environment.CurrentDirectory}");

            // ReadInterval is in seconds and becomes the reader's interval between reads, e.g. a
            // value of 2 gives a two-second TimeSpan.
            var cardTechnologySettings = cardTechnologyConfigStore.EnsureInitialized();
            reader = new UsbBadgeReader(TimeSpan.FromSeconds(cardTechnologySettings.ReadInterval));
            reader.CardRead += OnCardRead;
            reader.LogMessage += EmitLog;
            reader.DeviceDetected += OnDeviceDetected;
            reader.DeviceDisconnected += OnDeviceDisconnected;
            EmitLog($"Tecnologia de cartão configurada: {cardTechnologySettings.TecnologyCard}");
            EmitLog($"Intervalo entre leituras configurado: {cardTechnologySettings.ReadInterval} segundo(s)");
            reader.InitializeSdk();
        }

        /// <summary>
        /// Returns true without changes if already reading, even when a different deviceId is
        /// passed. Otherwise the steps run in order: license file present, device login, serial
        /// read, license validation for that serial, then reader start. Any failure clears
        /// activeDeviceId and returns false. The whole sequence holds stateLock, so concurrent
        /// calls run one after another.
        /// </summary>
        public bool StartReading(string? username, string? password, int? deviceId = null)
        {
            lock (stateLock)
            {
                if (reader.IsReading)
                    return true;
                // Recorded before login so StatusChanged raised by TouchState already reports the
                // requested device; each failure path below resets it.
                activeDeviceId = deviceId;
                TouchState();

                // The license file is checked before touching the device, and its absence is
                // recorded as the missing license status.
                if (!Crypto.LicenseFileExists())
                {
                    UpdateLicenseState(new LicenseValidationResult(LicenseValidationStatus.Missing, "Arquivo Licenciador não encontrado"));
                    EmitLog("Arquivo Licenciador não encontrado");
                    activeDeviceId = null;
                    TouchState();
                    return false;
                }

                // A login failure is recorded as an invalid license state, so status callers see
                // it through LicenseStatus and LicenseMessage.
                if (!reader.TryLogin(username, password, deviceId, out var loginDevice))
                {
                    UpdateLicenseState(new LicenseValidationResult(LicenseValidationStatus.Invalid, "Falha ao logar no dispositivo."));
                    EmitLog("Falha ao logar no dispositivo.");
                    activeDeviceId = null;
                    TouchState();
                    return false;
                }

                deviceName = loginDevice;
                // The serial comes from the reader after login, and license validation is tied to
                // it.
                deviceSerial = reader.DeviceSerialNumber;
                TouchState();

                EmitLog($"Dispositivo: {loginDevice}");

                if (string.IsNullOrWhiteSpace(deviceSerial))
                {
                    EmitLog("Serial do dispositivo não encontrado.");
                    // From here on the device is logged in, so failures go through
                    // StopReadingInternal, which stops the reader and clears device, card and
                    // timer state, not just activeDeviceId.
                    StopReadingInternal();
                    return false;
                }

                if (!ValidateLicense(deviceSerial))
                {
                    StopReadingInternal();
                    return false;
                }

                // The license timer starts only when the reader actually started.
                var started = reader.StartReading();
                if (started)
                {
                    StartLicenseTimer();
                    TouchState();
                    return true;
                }

                activeDeviceId = null;
                TouchState();
                return false;
            }
        }


        public DeviceInfo[] GetDevices()
        {
            lock (stateLock)
            {
                return reader.GetDevices();
            }
        }

        public void StopReading()
        {
            lock (stateLock)
            {
                StopReadingInternal();
            }
        }

        /// <summary>
        /// Lines are prefixed with local time as year-month-day hour:minute:second. A failed file
        /// write is swallowed, so logging does not throw to callers, and LogEmitted still receives
        /// the line.
        /// </summary>
        public void EmitLog(string msg)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {msg}";
            try
            {
                File.AppendAllText(logFilePath, line + Environment.NewLine);
            }
            catch { }
            LogEmitted?.Invoke(line);
        }

        /// <summary>
        /// Streams the whole file and keeps the last entries; asking for 200 from a 50-line file
        /// returns all 50, and a missing file gives an empty array.
        /// </summary>
        public string[] TailLogs(int lines = 200)
        {
            if (!File.Exists(logFilePath))
                return Array.Empty<string>();
            return File.ReadLines(logFilePath).TakeLast(lines).ToArray();
        }

        /// <summary>
        /// Normalizes the card number before storing it, so LastCard, the CardRead event and the
        /// log all carry the converted value. The event and the log run after the lock is released.
        /// </summary>
        private void OnCardRead(string card)
        {
            var normalizedCard = ResolveCardNumber(card);

            lock (stateLock)
            {
                lastCard = normalizedCard;
                TouchState();
            }

            CardRead?.Invoke(normalizedCard);
            LogCard(normalizedCard);
        }

        /// <summary>
        /// Deduplicates only consecutive reads of one card: reading A, then B, then A again logs
        /// all three even within five seconds.
        /// </summary>
        private void LogCard(string card)
        {
            var now = DateTime.UtcNow;
            var sameCard = string.Equals(card, lastLoggedCard, StringComparison.Ordinal);
            if (sameCard && now - lastLoggedAt < CardLogCooldown)
            {
                // Mantem ultima leitura atualizada em memoria, mas evita flood de log.
                return;
            }

            lastLoggedCard = card;
            lastLoggedAt = now;
            EmitLog($"Cartão: {card}");
        }

        private void OnDeviceDetected(string name)
        {
            lock (stateLock)
            {
                deviceName = name;
                TouchState();
            }
            DeviceDetected?.Invoke(name);
        }

        /// <summary>
        /// Clears all per-device state, including the log cooldown, so the same card read after
        /// reconnecting is logged again.
        /// </summary>
        private void OnDeviceDisconnected()
        {
            lock (stateLock)
            {
                deviceName = null;
                deviceSerial = null;
                lastCard = null;
                activeDeviceId = null;
                lastLoggedCard = null;
                lastLoggedAt = DateTime.MinValue;
                TouchState();
            }
            DeviceDisconnected?.Invoke();
        }

        /// <summary>
        /// Stores the result in licenseState and logs its message; only Valid counts as success.
        /// </summary>
        private bool ValidateLicense(string serial)
        {
            EmitLog("Tentativa de validação de licença");
            var result = Crypto.ObterStatusLicenca(serial);
            UpdateLicenseState(result);
            EmitLog(result.Message);
            return result.Status == LicenseValidationStatus.Valid;
        }

        /// <summary>
        /// Any existing timer is disposed first, so one backend never has two license timers.
        /// </summary>
        private void StartLicenseTimer()
        {
            StopLicenseTimer();
            licenseTimer = new System.Threading.Timer(_ => LicenseTimerCallback(), null, LicenseCheckInterval, LicenseCheckInterval);
        }

        private void StopLicenseTimer()
        {
            if (licenseTimer == null)
                return;
            // Disabling the timer before disposing stops further scheduled ticks.
            licenseTimer.Change(Timeout.Infinite, Timeout.Infinite);
            licenseTimer.Dispose();
            licenseTimer = null;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The Interlocked flag drops a tick that arrives while the
        /// previous one is still running, and finally clears the flag even when the check returns
        /// early or throws. Inside stateLock it does nothing unless the reader is reading, then
        /// revalidates the stored serial, falling back to the reader's, and stops reading on
        /// failure.
        /// </summary>
        private void LicenseTimerCallback()
        {
            if (Interlocked.Exchange(ref licenseCheckRunning, 1) == 1)
                return;
            try
            {
                lock (stateLock)
                {
                    if (!reader.IsReading)
                        return;
                    var serial = deviceSerial ?? reader.DeviceSerialNumber;
                    if (string.IsNullOrWhiteSpace(serial))
                    {
                        EmitLog("Serial do dispositivo não encontrado para validação.");
                        StopReadingInternal();
                        return;
                    }

                    if (!ValidateLicense(serial))
                    {
                        StopReadingInternal();
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref licenseCheckRunning, 0);
            }
        }

        public void Dispose()
        {
            lock (stateLock)
            {
                StopReadingInternal();
                reader.Dispose();
            }
        }

        /// <summary>
        /// Fetches service status, cached up to three seconds, and if the service is installed but
        /// stopped while this process still reads, stops local reading before building the
        /// snapshot. The state timestamp is UTC while the last field is local time.
        /// </summary>
        public ReaderStatusResponse GetStatusResponse()
        {
            lock (stateLock)
            {
                var serviceStatus = GetServiceStatusData(force: false);
                ReconcileStoppedServiceState(serviceStatus);
                return new ReaderStatusResponse(
                    deviceName,
                    lastCard,
                    reader.IsReading,
                    logFilePath,
                    ServiceNameConst,
                    activeDeviceId,
                    serviceStatus.Running,
                    serviceStatus.Installed,
                    cardTechnologyConfigStore.GetTechnology(),
                    cardTechnologyConfigStore.ConfigFilePath,
                    licenseState.Status,
                    licenseState.Message,
                    lastStateChangedAtUtc,
                    DateTime.Now);
            }
        }

        public LicenseStatusResponse GetLicenseStatusResponse()
        {
            lock (stateLock)
            {
                return new LicenseStatusResponse(licenseState.Status, licenseState.Message, lastStateChangedAtUtc);
            }
        }

        public CardTechnologySettings GetCardTechnologySettings()
        {
            lock (stateLock)
            {
                return cardTechnologyConfigStore.GetSettings();
            }
        }

        /// <summary>
        /// Leaves the technology unchanged: it returns the current settings, logs that the update
        /// was ignored and raises StatusChanged. GetCardTechnologySettings re-enters stateLock
        /// here, which a Monitor allows on the same thread.
        /// </summary>
        public CardTechnologySettings UpdateCardTechnology(string technology)
        {
            lock (stateLock)
            {
                var current = GetCardTechnologySettings();
                EmitLog("Atualização de tecnologia ignorada. Backend está operando em modo somente leitura para application.json.");
                TouchState();
                return current;
            }
        }

        /// <summary>
        /// Registers this executable as a service started with the --service argument, using the
        /// same name for the service and its display name.
        /// </summary>
        public ServiceInstallResult InstallService(string username, string password)
        {
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(exe))
            {
                return new ServiceInstallResult(false, HttpStatusCode.InternalServerError, "Não foi possível localizar o executável para instalar o serviço.");
            }

            var installed = WindowsServiceInstaller.Install(
                ServiceNameConst,
                ServiceNameConst,
                exe,
                "--service",
                EmitLog,
                out var error,
                out var permissionError);

            if (!installed && !permissionError && string.IsNullOrWhiteSpace(error))
                error = "Execute o aplicativo como Administrador (elevação/UAC).";
            if (!installed && string.IsNullOrWhiteSpace(error))
                error = "Falha ao instalar o serviço. Veja o log.";

            // Success maps to 200; on failure the installer's permissionError flag chooses between
            // 400 and 403.
            var status = installed ? HttpStatusCode.OK : permissionError ? HttpStatusCode.BadRequest : HttpStatusCode.Forbidden;
            if (installed)
                EmitLog("Serviço SoldaLin instalado.");
            else
                EmitLog("Falha ao instalar serviço: " + error);

            return new ServiceInstallResult(installed, status, error);
        }

        /// <summary>
        /// messageOverride replaces only the text; Running and Installed still come from the status
        /// data, and force bypasses the cache.
        /// </summary>
        public ServiceStatusResponse GetServiceStatusResponse(bool force = false, string? messageOverride = null)
        {
            var status = GetServiceStatusData(force);
            var message = messageOverride ?? status.Message;
            return new ServiceStatusResponse(
                status.Running,
                status.Installed,
                ServiceNameConst,
                message,
                DateTime.UtcNow);
        }

        public ServiceStatusResponse StartService()
        {
            EmitLog("Solicitado iniciar serviço.");
            return ChangeServiceState(ServiceAction.Start);
        }

        public ServiceStatusResponse StopService()
        {
            EmitLog("Solicitado parar serviço.");
            return ChangeServiceState(ServiceAction.Stop);
        }

        public ServiceStatusResponse RestartService()
        {
            EmitLog("Solicitado reiniciar serviço.");
            return ChangeServiceState(ServiceAction.Restart);
        }

        /// <summary>
        /// Checks existence first and returns not installed without opening a ServiceController.
        /// Each action waits up to ten seconds for its target status, and a timeout or other
        /// exception lands in the catch, whose result carries the message. After a stop, in-process
        /// reading is stopped too, and every result is read with force so the cache reflects the
        /// change.
        /// </summary>
        private ServiceStatusResponse ChangeServiceState(ServiceAction action)
        {
            if (!WindowsServiceInstaller.ServiceExists(ServiceNameConst))
            {
                return new ServiceStatusResponse(false, false, ServiceNameConst, "Serviço não instalado.", DateTime.UtcNow);
            }

            try
            {
                using var controller = new ServiceController(ServiceNameConst);
                controller.Refresh();

                if (action == ServiceAction.Start)
                {
                    if (controller.Status == ServiceControllerStatus.Running)
                        return GetServiceStatusResponse(force: true, messageOverride: "Serviço já está em execução.");

                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    return GetServiceStatusResponse(force: true, messageOverride: "Serviço iniciado.");
                }

                if (action == ServiceAction.Stop)
                {
                    if (controller.Status == ServiceControllerStatus.Stopped)
                    {
                        StopReading();
                        return GetServiceStatusResponse(force: true, messageOverride: "Serviço já está parado.");
                    }

                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    StopReading();
                    return GetServiceStatusResponse(force: true, messageOverride: "Serviço parado.");
                }

                // Restart stops first only when the service is not already stopped: a Running
                // service is stopped, local reading ends, then it is started, while a Stopped one
                // is just started.
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    StopReading();
                }

                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                return GetServiceStatusResponse(force: true, messageOverride: "Serviço reiniciado.");
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                // Native error 5 is the Windows access-denied code; only that case is replaced
                // with the administrator message, others keep the exception text.
                if (ex is InvalidOperationException { InnerException: System.ComponentModel.Win32Exception w32 })
                {
                    if (w32.NativeErrorCode == 5)
                        message = "Sem permissão para controlar o serviço. Execute como Administrador.";
                }
                EmitLog("Erro ao controlar serviço: " + message);
                return GetServiceStatusResponse(force: true, messageOverride: message);
            }
        }

        /// <summary>
        /// now is taken before waiting on the lock, so the stored timestamp can be slightly older
        /// than the fetch. Example: fetched at t, a call at t+3s still uses the cache because the
        /// TTL check is inclusive, while at t+3.1s it refetches.
        /// </summary>
        private ServiceStatusData GetServiceStatusData(bool force)
        {
            var now = DateTime.UtcNow;
            lock (serviceStatusLock)
            {
                if (!force &&
                    cachedServiceStatus != null &&
                    now - cachedServiceStatusAtUtc <= ServiceStatusCacheTtl)
                {
                    return cachedServiceStatus.Value;
                }

                var fresh = FetchServiceStatusData();
                cachedServiceStatus = fresh;
                cachedServiceStatusAtUtc = now;
                return fresh;
            }
        }

        /// <summary>
        /// An exception after the existence check is reported as installed but not running, with
        /// the exception text as the message.
        /// </summary>
        private ServiceStatusData FetchServiceStatusData()
        {
            try
            {
                if (!WindowsServiceInstaller.ServiceExists(ServiceNameConst))
                    return new ServiceStatusData(false, false, "Serviço não instalado.");

                using var controller = new ServiceController(ServiceNameConst);
                controller.Refresh();
                var running = controller.Status == ServiceControllerStatus.Running;
                var message = $"Status: {controller.Status}";
                return new ServiceStatusData(running, true, message);
            }
            catch (Exception ex)
            {
                return new ServiceStatusData(false, true, ex.Message);
            }
        }

        /// <summary>
        /// Stops the license timer first so no tick revalidates during shutdown. The reader's
        /// StopReading sits in try/finally, so even if it throws, the device, card and cooldown
        /// fields are cleared and StatusChanged is raised before the exception propagates.
        /// </summary>
        private void StopReadingInternal()
        {
            StopLicenseTimer();
            try
            {
                reader.StopReading();
            }
            finally
            {
                activeDeviceId = null;
                deviceName = null;
                deviceSerial = null;
                lastCard = null;
                lastLoggedCard = null;
                lastLoggedAt = DateTime.MinValue;
                TouchState();
            }
        }

        /// <summary>
        /// Acts only when all three hold: service installed, service not running, and this process
        /// reading; an uninstalled service never triggers it.
        /// </summary>
        private void ReconcileStoppedServiceState(ServiceStatusData serviceStatus)
        {
            if (!serviceStatus.Installed || serviceStatus.Running || !reader.IsReading)
                return;

            EmitLog("Serviço Windows parado. Limpando estado local de leitura.");
            StopReadingInternal();
        }

        /// <summary>
        /// Turns the validation result into the lowercase status text exposed by LicenseStatus; any
        /// status other than Valid or Missing becomes invalid.
        /// </summary>
        private void UpdateLicenseState(LicenseValidationResult result)
        {
            var status = result.Status switch
            {
                LicenseValidationStatus.Valid => "valid",
                LicenseValidationStatus.Missing => "missing",
                _ => "invalid"
            };

            licenseState = new LicenseRuntimeState(status, result.Message, DateTime.UtcNow);
            TouchState();
        }

        private void MarkLicenseUnchecked(string message)
        {
            licenseState = new LicenseRuntimeState("invalid", message, DateTime.UtcNow);
            TouchState();
        }

        /// <summary>
        /// Only the technology code W triggers conversion; any other value returns the read string
        /// unchanged.
        /// </summary>
        private string ResolveCardNumber(string card)
        {
            var technology = cardTechnologyConfigStore.GetTechnology();

            if (technology == "W")
                return ConvertHidCardToWiegand(card);

            return card;
        }

        /// <summary>
        /// Keeps the digits of the read value, parses them as a decimal number and writes it as
        /// uppercase hex padded to at least seven digits. The first three hex digits form the
        /// facility, the rest the card part, and both are printed in decimal and joined without a
        /// separator. Example: 1234567 is 12D687, padded 012D687, facility 012 is 18, card D687 is
        /// 54919, result 1854919. Input with no digits, or too large for ulong, is returned as is.
        /// </summary>
        private static string ConvertHidCardToWiegand(string card)
        {
            var digitsOnly = new string(card.Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(digitsOnly))
                return card;

            if (!ulong.TryParse(digitsOnly, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var rawCard))
                return card;

            var hex = rawCard.ToString("X", System.Globalization.CultureInfo.InvariantCulture).PadLeft(7, '0');
            var facility = hex[..3];
            var wiegand = hex[3..];

            var facilityValue = int.Parse(facility, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);

            // A facility above 255 drops its first hex digit, which does not move into the card
            // part: hex 1234ABCD gives facility 123, which is 291, trimmed to 23, which is 35,
            // with card 4ABCD, which is 306125, giving 35306125.
            if (facilityValue > 255)
            {
                facility = facility[1..];
                facilityValue = int.Parse(facility, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            }

            var wiegandValue = long.Parse(wiegand, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);

            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{facilityValue}{wiegandValue}");
        }

        /// <summary>
        /// Every state change passes through here; StatusChanged handlers run synchronously on the
        /// calling thread, mostly while that caller holds stateLock.
        /// </summary>
        private void TouchState()
        {
            lastStateChangedAtUtc = DateTime.UtcNow;
            StatusChanged?.Invoke();
        }
    }
}

/*
 * Declares the status payload records for the service, reader, license and tray, plus a Windows
 * service that builds a tray host and a local API server around it when started and disposes both
 * when stopped. OnStart creates the tray host first, because the server is constructed with it.
 * OnStop disposes them in the reverse order.
 */
using System;
using System.ServiceProcess;

namespace SoldaLin.Services {
    public record ServiceStatusResponse(
        bool Running,
        bool Installed,
        string Name,
        string Message,
        DateTime Timestamp);

    public record ReaderStatusResponse(
        string? DeviceName,
        string? LastCard,
        bool IsReading,
        string? LogFilePath,
        string? ServiceName,
        int? DeviceId,
        bool ServiceRunning,
        bool ServiceInstalled,
        string? CardTechnology,
        string? CardTechnologyConfigPath,
        string? LicenseStatus,
        string? LicenseMessage,
        DateTime StateTimestamp,
        DateTime Timestamp);

    public record LicenseStatusResponse(
        string? LicenseStatus,
        string? LicenseMessage,
        DateTime Timestamp);

    public record TrayStatusResponse(
        string TrayName,
        bool Running,
        bool BackendAvailable,
        bool IsReading,
        int? ActiveDeviceId,
        string? DeviceName,
        string StatusMessage,
        string? LicenseStatus,
        string? LicenseMessage,
        DateTime LastHeartbeat);

    internal record struct LicenseRuntimeState(string Status, string Message, DateTime Timestamp);
    internal record struct ServiceStatusData(bool Running, bool Installed, string Message);

    public class ReaderWindowsService : ServiceBase
    {
        private TrayHost? trayHost;
        private LocalApiServer? api;

        public ReaderWindowsService()
        {
            // The service control manager identifies the service by this name, so it is set in the
            // constructor before the service is run.
            ServiceName = "SoldaLin";
        }

        protected override void OnStart(string[] args)
        {
            trayHost = new TrayHost();
            // The port is fixed at 51050, and the server holds the tray host passed in here.
            api = new LocalApiServer(trayHost, 51050);
            api.Start();
        }

        protected override void OnStop()
        {
            // The null-conditional calls cover fields left null if OnStart failed partway. The
            // server is disposed before the tray host it references.
            api?.Dispose();
            trayHost?.Dispose();
        }
    }
}

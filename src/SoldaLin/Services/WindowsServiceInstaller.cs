using System.Diagnostics;
using System.Security.Principal;
using System.ServiceProcess;

namespace SoldaLin.Services;

/// <summary>
/// Windows service manager access. Where there is none, no service exists and the process is
/// never Administrator.
/// </summary>
public static class WindowsServiceInstaller
{
    public static bool ServiceExists(string name)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Registers the service with sc.exe, started automatically. Without Administrator it returns
    /// false with no error, and the caller words the answer. permissionError is true when sc
    /// says access is denied (exit code 5).
    /// </summary>
    public static bool Install(string serviceName, string displayName, string exePath, string arguments, Action<string> log, out string error, out bool permissionError)
    {
        error = string.Empty;
        permissionError = false;
        if (!IsAdministrator())
            return false;

        var startInfo = new ProcessStartInfo("sc.exe", $"create {serviceName} binPath= \"\\\"{exePath}\\\" {arguments}\" DisplayName= \"{displayName}\" start= auto")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo)!;
        var output = (process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd()).Trim();
        process.WaitForExit();
        log("sc.exe: " + output);

        if (process.ExitCode == 0)
            return true;
        error = output;
        permissionError = process.ExitCode == 5;
        return false;
    }
}

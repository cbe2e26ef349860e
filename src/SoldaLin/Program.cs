using System.ServiceProcess;
using SoldaLin.Services;

// --service: run as the Windows service that ReaderBackend.InstallService registers.
if (args.Contains("--service"))
{
    ServiceBase.Run(new ReaderWindowsService());
    return 0;
}

var trayHost = new TrayHost();

if (args.Contains("--install"))
{
    var result = trayHost.GetBackend()?.InstallService(string.Empty, string.Empty);
    Console.WriteLine(result?.Message ?? trayHost.GetStatus().StatusMessage);
    trayHost.Dispose();
    return result?.Success == true ? 0 : 1;
}

var api = new LocalApiServer(trayHost, 51050);
api.Start();
Console.WriteLine("API local em http://localhost:51050/ (ou na próxima porta livre até 51059). Ctrl+C encerra.");

var exit = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    exit.Set();
};
exit.Wait();

// The API goes before the tray host it was given, as ReaderWindowsService.OnStop does.
api.Dispose();
trayHost.Dispose();
return 0;

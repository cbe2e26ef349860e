using System.Runtime.InteropServices;
using System.Text.Json;
using SoldaLin.Services;

// The tests share the program's folder (licence, application.json, logs) and the stand-in's
// folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldaLin.Tests;

internal static class ReaderStub
{
    // The stand-in reads USBSDK_STUB_DIR from the native environment, which
    // Environment.SetEnvironmentVariable does not change here.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    /// <summary>A new stand-in folder with these readers, one "name;serial;user;password" each.</summary>
    public static string CreateFolder(params string[] readers)
    {
        var folder = Directory.CreateTempSubdirectory("soldalin-stub").FullName;
        File.WriteAllLines(Path.Combine(folder, "devices"), readers);
        SetEnv("USBSDK_STUB_DIR", folder, 1);
        return folder;
    }
}

/// <summary>TrayHost and LocalApiServer joined as Program joins them.</summary>
internal sealed class ApiHost : IDisposable
{
    public const int Port = 51150;
    public readonly TrayHost Tray = new();
    public readonly HttpClient Http = new() { BaseAddress = new Uri($"http://localhost:{Port}/") };
    private readonly LocalApiServer server;

    public ApiHost()
    {
        server = new LocalApiServer(Tray, Port);
        server.Start();
    }

    public async Task<JsonElement> Json(string path, string? postBody = null)
    {
        using var response = postBody is null ? await Http.GetAsync(path) : await Http.PostAsync(path, new StringContent(postBody));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    public void Dispose()
    {
        Http.Dispose();
        server.Dispose();
        Tray.Dispose();
    }
}

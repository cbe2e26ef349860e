/*
 * Checks that, with no service manager available, status reports the SoldaLin service as not
 * installed, starting it answers 409 Conflict with the same message, and installing through the
 * tray backend fails with 403 and an elevation message.
 */
using System.Net;

namespace SoldaLin.Tests;

public class WindowsServiceTests
{
    [Fact]
    public async Task Without_a_service_manager_nothing_is_installed()
    {
        ReaderStub.CreateFolder("Leitor A;SN-A;admin;123");
        using var api = new ApiHost();

        var status = await api.Json("service/status");
        Assert.False(status.GetProperty("installed").GetBoolean());
        Assert.False(status.GetProperty("running").GetBoolean());
        Assert.Equal("SoldaLin", status.GetProperty("name").GetString());
        Assert.Equal("Serviço não instalado.", status.GetProperty("message").GetString());

        // Start is refused as a conflict rather than attempted, and its body carries the same
        // message the status route reports.
        var start = await api.Http.PostAsync("service/start", null);
        Assert.Equal(HttpStatusCode.Conflict, start.StatusCode);
        var conflict = System.Text.Json.JsonDocument.Parse(await start.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("Serviço não instalado.", conflict.GetProperty("message").GetString());

        var install = api.Tray.GetBackend()!.InstallService(string.Empty, string.Empty);
        Assert.False(install.Success);
        Assert.Equal(HttpStatusCode.Forbidden, install.StatusCode);
        Assert.Equal("Execute o aplicativo como Administrador (elevação/UAC).", install.Message);
    }
}

/*
 * Drives LocalApiServer over HTTP through ApiHost, with one registered reader, and checks its
 * answers. Stopping the tray makes /devices answer 503 while /status falls back to a placeholder,
 * and starting it again restores both. Other checks cover the logs tail count, unknown paths,
 * wrong methods, preflight, foreign origins, and the opening bytes of the event stream. Each test
 * builds its own reader folder and host and disposes them.
 */
using System.Net;

namespace SoldaLin.Tests;

public class ApiTests
{
    [Fact]
    public async Task Tray_stop_and_start_switch_the_backend()
    {
        // One reader, named Leitor A, with serial SN-A, user admin and password 123.
        ReaderStub.CreateFolder("Leitor A;SN-A;admin;123");
        using var api = new ApiHost();

        Assert.True((await api.Json("tray/status")).GetProperty("running").GetBoolean());
        var status = await api.Json("status");
        Assert.Equal(ApiHost.Port, status.GetProperty("port").GetInt32());
        Assert.Equal("SoldaLin", status.GetProperty("serviceName").GetString());
        // "missing" holds because LicenseTests deletes licenciador.lic after each of its tests.
        Assert.Equal("missing", status.GetProperty("licenseStatus").GetString());

        // A non-null body, even an empty one, makes Json send a POST.
        await api.Json("tray/stop", "");
        var devices = await api.Http.GetAsync("devices");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, devices.StatusCode);
        Assert.Contains("Tray parado.", await devices.Content.ReadAsStringAsync());
        // While stopped, /status still answers, with deviceName "SoldaLin" and a null serviceName.
        var placeholder = await api.Json("status");
        Assert.Equal("SoldaLin", placeholder.GetProperty("deviceName").GetString());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, placeholder.GetProperty("serviceName").ValueKind);

        await api.Json("tray/start", "");
        Assert.Equal(HttpStatusCode.OK, (await api.Http.GetAsync("devices")).StatusCode);
        // tray/start takes only POST, so a GET gets 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await api.Http.GetAsync("tray/start")).StatusCode);
    }

    [Fact]
    public async Task Logs_routing_and_origins()
    {
        ReaderStub.CreateFolder("Leitor A;SN-A;admin;123");
        using var api = new ApiHost();

        // The test expects tail=0 to give one line and a tail that is not a number to give 200.
        Assert.Equal(1, (await api.Json("logs?tail=0")).GetProperty("lines").GetInt32());
        Assert.Equal(200, (await api.Json("logs?tail=abc")).GetProperty("lines").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync("nada")).StatusCode);
        // stop, like tray/start, refuses GET with 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await api.Http.GetAsync("stop")).StatusCode);
        var preflight = await api.Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "status"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        var foreign = new HttpRequestMessage(HttpMethod.Get, "status");
        // A request with another host's Origin gets 403, while the requests above, which send no
        // Origin, pass.
        foreign.Headers.Add("Origin", "http://outro.exemplo");
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Http.SendAsync(foreign)).StatusCode);
    }

    [Fact]
    public async Task Events_stream_opens_with_ok()
    {
        ReaderStub.CreateFolder("Leitor A;SN-A;admin;123");
        using var api = new ApiHost();

        // ResponseHeadersRead lets the call return once the headers arrive, without waiting for
        // the open stream to end.
        using var response = await api.Http.GetAsync("events", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        var stream = await response.Content.ReadAsStreamAsync();
        var buffer = new byte[3];
        // Waits for exactly three bytes, which must be the opening comment ":ok".
        await stream.ReadExactlyAsync(buffer);
        Assert.Equal(":ok", System.Text.Encoding.UTF8.GetString(buffer));
    }
}

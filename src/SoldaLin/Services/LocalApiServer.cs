/*
 * Runs a small HTTP API on localhost that lets a browser front end query and control the
 * card-reading backend owned by a TrayHost, and pushes each card read to connected clients as
 * Server-Sent Events. Start binds the first free port from the base port upward and starts a
 * background accept loop, which hands each request to HandleRequest on the thread pool.
 * HandleRequest checks the Origin header against origins taken from two environment variables,
 * adds CORS headers and routes by path to the current backend. The CardRead subscription made in
 * the constructor feeds BroadcastCard, which shares the list of open /events responses with
 * HandleRequest under one lock.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaLin.Services;

public sealed class LocalApiServer : IDisposable
{
    /// <summary>
    /// Source of the backend used by most routes and of the CardRead event; it is also started and
    /// stopped through /tray/start and /tray/stop.
    /// </summary>
    private readonly TrayHost trayHost;
    /// <summary>
    /// Cancelled by Stop so the accept loop can tell a shutdown apart from an ordinary accept
    /// failure.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Set only after a candidate listener has started successfully, so ListenAsync never sees one
    /// that failed to bind.
    /// </summary>
    private HttpListener? listener;
    private readonly int basePort;
    /// <summary>
    /// Stays null until Start binds; /status reports it and falls back to basePort before then.
    /// </summary>
    private int? boundPort;
    /// <summary>
    /// Non-null once the accept loop is running, which makes a second Start call a no-op.
    /// </summary>
    private Task? loopTask;

    /// <summary>
    /// Subscribing here means card reads are broadcast even before Start, but they reach nobody
    /// until a client connects to /events.
    /// </summary>
    public LocalApiServer(TrayHost trayHost, int port = 51050)
    {
        this.trayHost = trayHost;
        this.basePort = port;
        this.trayHost.CardRead += BroadcastCard;
    }

    public void Start()
    {
        // Guards against binding a second listener and starting a second accept loop.
        if (loopTask != null) return;

        // Tenta porta base e as próximas
        for (var delta = 0; delta < 10; delta++)
        {
            // With the default base of 51050 the candidates are 51050 through 51059; the first
            // that starts wins.
            var port = basePort + delta;
            var candidate = new HttpListener();
            candidate.Prefixes.Add($"http://localhost:{port}/");

            try
            {
                // HttpListener.Start throws HttpListenerException when the prefix cannot be
                // registered, for example when another process holds the port.
                candidate.Start();
                listener = candidate;
                boundPort = port;
                loopTask = Task.Run(() => ListenAsync(cts.Token));
                return;
            }
            catch (HttpListenerException)
            {
                // Releases the failed candidate before the next port is tried.
                candidate.Close();
            }
        }

        // Reached only when all ten ports failed, so the caller sees that no API is running.
        throw new InvalidOperationException(
            $"Nenhuma porta livre encontrada no intervalo {basePort}-{basePort + 9} para a API local.");
    }

    public void Stop()
    {
        try
        {
            // Cancelling before stopping the listener matters: the pending GetContextAsync then
            // faults while the token is already cancelled, so ListenAsync breaks out instead of
            // looping on errors.
            cts.Cancel();
            listener?.Stop();
        }
        catch
        {
        }
    }

    /// <summary>
    /// CamelCase matters for the typed objects returned by the backend and TrayHost; the anonymous
    /// objects below already use camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Lista de CLIENTES SSE conectados em /events (cada um mantém a conexão aberta).
    private readonly object sseLock = new();
    /// <summary>
    /// Holds responses that HandleRequest leaves open after /events; entries leave only when a
    /// write fails in BroadcastCard or when Dispose closes them.
    /// </summary>
    private readonly System.Collections.Generic.List<HttpListenerResponse> sseClients = new();

    // Origens permitidas, derivadas de VITE_API_URL e HIK_API_URL.
    private static readonly string[] AllowedOrigins = BuildAllowedOrigins();

    /// <summary>
    /// Accepts contexts one at a time and does not await their handling, so a long-running request
    /// such as a service restart does not block new connections.
    /// </summary>
    private async Task ListenAsync(CancellationToken token)
    {
        if (listener == null) return;
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch when (token.IsCancellationRequested) { break; }
            catch { continue; }

            // The discard is deliberate; each request finishes or fails on its own inside
            // HandleRequest.
            _ = Task.Run(() => HandleRequest(ctx), token);
        }
    }

    /// <summary>
    /// Every branch must end by closing the response, usually through WriteJson, except /events,
    /// which keeps the response open for later frames.
    /// </summary>
    private async Task HandleRequest(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;

        // Echoes the request's own Origin value only when it matches an allowed origin ignoring
        // case; requests without Origin, such as non-browser tools, leave this null and are still
        // served.
        string? allowOrigin = null;
        var origin = req.Headers["Origin"];
        if (!string.IsNullOrWhiteSpace(origin))
        {
            foreach (var allowed in AllowedOrigins)
            {
                if (string.Equals(allowed, origin, StringComparison.OrdinalIgnoreCase))
                {
                    allowOrigin = origin;
                    break;
                }
            }
        }

        // Tells caches that the CORS headers differ per Origin, since Access-Control-Allow-Origin
        // is set only for matching origins.
        res.Headers["Vary"] = "Origin";

        // Requisições de navegador vindas de origens fora de VITE_API_URL/HIK_API_URL são recusadas.
        if (!string.IsNullOrWhiteSpace(origin) && allowOrigin == null)
        {
            res.StatusCode = 403;
            res.Close();
            return;
        }

        // Reached for allowed origins and for requests with no Origin header; only the former get
        // an Allow-Origin header.
        if (allowOrigin != null)
        {
            res.Headers["Access-Control-Allow-Origin"] = allowOrigin;
        }
        res.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        res.Headers["Access-Control-Allow-Methods"] = "GET,POST,OPTIONS";

        // Preflight requests are answered for any path before routing; a preflight from a refused
        // origin already got 403 above.
        if (req.HttpMethod == "OPTIONS")
        {
            res.StatusCode = 204;
            res.Close();
            return;
        }

        try
        {
            // Routing uses the path only. The method is checked for /config/card-technology, for
            // /tray/start and /tray/stop, and here for the routes that start or stop reading or the
            // service, so a cross-site GET without an Origin header changes nothing; other paths
            // answer any method.
            if (req.Url?.AbsolutePath is "/start" or "/stop" or "/service/start" or "/service/stop" or "/service/restart"
                && !string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                res.StatusCode = 405;
                res.Close();
                return;
            }

            // A null Url or an unknown path falls through to the default 404.
            switch (req.Url?.AbsolutePath)
            {
                case "/status":
                    // When the tray has no backend, the reply uses fixed defaults so the front end
                    // still gets the same fields with reading and service marked off and the
                    // license marked missing.
                    var current = trayHost.GetBackend();
                    if (current == null)
                    {
                        await WriteJson(res, new
                        {
                            lastCard = (string?)null,
                            serviceName = (string?)null,
                            isReading = false,
                            logFilePath = (string?)null,
                            deviceName = "SoldaLin",
                            serviceRunning = false,
                            serviceInstalled = false,
                            port = boundPort ?? basePort,
                            cardTechnology = "M",
                            cardTechnologyConfigPath = Path.Combine(AppContext.BaseDirectory, "device-serviceConfig", "application.json"),
                            licenseStatus = "missing",
                            licenseMessage = "Arquivo Licenciador não encontrado",
                            stateTimestamp = DateTime.Now
                        });
                        break;
                    }

                    // Copies backend status fields one by one so the JSON shape stays fixed and
                    // the bound port is added.
                    var status = current.GetStatusResponse();
                    await WriteJson(res, new
                    {
                        deviceName = status.DeviceName,
                        lastCard = status.LastCard,
                        isReading = status.IsReading,
                        logFilePath = status.LogFilePath,
                        serviceName = status.ServiceName,
                        deviceId = status.DeviceId,
                        serviceRunning = status.ServiceRunning,
                        serviceInstalled = status.ServiceInstalled,
                        cardTechnology = status.CardTechnology,
                        cardTechnologyConfigPath = status.CardTechnologyConfigPath,
                        port = boundPort ?? basePort,
                        licenseStatus = status.LicenseStatus,
                        licenseMessage = status.LicenseMessage,
                        stateTimestamp = status.StateTimestamp,
                        timestamp = status.Timestamp
                    });
                    break;

                case "/license/status":
                    // Checks only whether the license file exists, so this route works even while
                    // the tray is stopped.
                    var licenseExists = Crypto.LicenseFileExists();
                    await WriteJson(res, new
                    {
                        status = licenseExists ? "present" : "missing",
                        message = licenseExists ? "Arquivo de licença encontrado" : "Arquivo Licenciador não encontrado",
                        timestamp = DateTime.UtcNow
                    });
                    break;

                case "/logs":
                    if (!trayHost.TryGetBackend(out var logsBackend))
                    {
                        await WriteJson(res, new { error = "Tray parado." }, HttpStatusCode.ServiceUnavailable);
                        break;
                    }

                    // Examples: tail=50 gives 50 lines, tail=5000 is clamped to 2000, tail=0 to 1,
                    // and a missing or non-numeric tail keeps 200.
                    var lines = 200;
                    if (int.TryParse(req.QueryString["tail"], out var parsed))
                    {
                        lines = Math.Clamp(parsed, 1, 2000);
                    }

                    var tail = logsBackend.TailLogs(lines);
                    await WriteJson(res, new { lines, entries = tail });
                    break;

                case "/config/card-technology":
                    if (!trayHost.TryGetBackend(out var configBackend))
                    {
                        await WriteJson(res, new { error = "Tray parado." }, HttpStatusCode.ServiceUnavailable);
                        break;
                    }

                    // Branches on the method inside the route: GET reads the settings, POST goes
                    // through the update call, and any other method gets 405.
                    if (string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
                    {
                        var settings = configBackend.GetCardTechnologySettings();
                        await WriteJson(res, new
                        {
                            tecnologyCard = settings.TecnologyCard,
                            readInterval = settings.ReadInterval,
                            configPath = configBackend.CardTechnologyConfigPath,
                            allowedTecnologyCards = new[] { "M", "W" }
                        });
                        break;
                    }

                    if (string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        // An empty body yields null, so an empty string is passed to the update
                        // call.
                        var body = await Deserialize<CardTechnologyBody>(req);
                        // The reply always carries the message saying updating is disabled and the
                        // backend only reads application.json, whatever settings the call returns.
                        var settings = configBackend.UpdateCardTechnology(body?.TecnologyCard ?? string.Empty);
                        await WriteJson(res, new
                        {
                            tecnologyCard = settings.TecnologyCard,
                            readInterval = settings.ReadInterval,
                            configPath = configBackend.CardTechnologyConfigPath,
                            allowedTecnologyCards = new[] { "M", "W" },
                            message = "Atualização desabilitada. O backend apenas lê application.json."
                        });
                        break;
                    }

                    res.StatusCode = 405;
                    res.Close();
                    break;

                case "/start":
                    if (!trayHost.TryGetBackend(out var startBackend))
                    {
                        await WriteJson(res, new { success = false, error = "Tray parado." }, HttpStatusCode.ServiceUnavailable);
                        break;
                    }

                    // Malformed JSON throws here and is answered by the catch below with a 500 and
                    // the parser's message.
                    var login = await Deserialize<StartBody>(req);
                    // A missing body or field falls back to the user name "admin", an empty
                    // password and a null device id.
                    var started = startBackend.StartReading(login?.Username ?? "admin", login?.Password ?? string.Empty, login?.DeviceId);
                    await WriteJson(res, new
                    {
                        success = started,
                        licenseStatus = startBackend.LicenseStatus,
                        licenseMessage = startBackend.LicenseMessage,
                        deviceName = startBackend.DeviceName,
                        stateTimestamp = startBackend.StateTimestamp
                    });
                    break;

                case "/service/status":
                    if (!trayHost.TryGetBackend(out var serviceStatusBackend))
                    {
                        await WriteJson(res, new { error = "Tray parado." }, HttpStatusCode.ServiceUnavailable);
                        break;
                    }

                    await WriteJson(res, serviceStatusBackend.GetServiceStatusResponse(true, null));
                    break;

                case "/service/start":
                    if (!trayHost.TryGetBackend(out var serviceStartBackend))
                    {
                        await WriteJson(res, new { error = "Tray parado." }, HttpStatusCode.ServiceUnavailable);
                        break;
                    }

                    // The service routes share one order of checks: no backend gives 503, a
                    // service that is not installed gives 409 with its status, a process without
                    // administrator rights gives 403, and only then is the action run.
                    var startServiceStatus = serviceStartBackend.GetServiceStatusResponse(true, null);
                    if (!startServiceStatus.Installed)
                    {
                        await WriteJson(res, startServiceStatus, HttpStatusCode.Conflict);
                        break;
                    }

                    if (!WindowsServiceInstaller.IsAdministrator())
                    {
                        await WriteJson(res, serviceStartBackend.GetServiceStatusResponse(true, "Execute o aplicativo como Administrador."), HttpStatusCode.Forbidden);
                        break;
                    }

                    // The backend's own result object is serialized as the reply; success or
                    // failure is reported inside it with status 200.
                    await WriteJson(res, serviceStartBackend.StartService());
                    break;

                case "/service/stop":
                    if (!trayHost.TryGetBackend(out var serviceStopBackend))
                    {
                        await WriteJson(res, new { error = "Tray parado." }, HttpStatusCode.ServiceUnavailable);
                        break;
                    }

                    var stopServiceStatus = serviceStopBackend.GetServiceStatusResponse(true, null);
                    if (!stopServiceStatus.Installed)
                    {
                        await WriteJson(res, stopServiceStatus, HttpStatusCode.Conflict);
                        break;
                    }

                    if (!WindowsServiceInstaller.IsAdministrator())
                    {
                        await WriteJson(res, serviceStopBackend.GetServiceStatusResponse(true, "Execute o aplicativo como Administrador."), HttpStatusCode.Forbidden);
                        break;
                    }

                    await WriteJson(res, serviceStopBackend.StopService());
                    break;

                case "/service/restart":
                    if (!trayHost.TryGetBackend(out var serviceRestartBackend))
                    {
                        await WriteJson(res, new { error = "Tray parado." }, HttpStatusCode.ServiceUnavailable);
                        break;
                    }

                    var restartServiceStatus = serviceRestartBackend.GetServiceStatusResponse(true, null);
                    if (!restartServiceStatus.Installed)
                    {
                        await WriteJson(res, restartServiceStatus, HttpStatusCode.Conflict);
                        break;
                    }

                    if (!WindowsServiceInstaller.IsAdministrator())
                    {
                        await WriteJson(res, serviceRestartBackend.GetServiceStatusResponse(true, "Execute o aplicativo como Administrador."), HttpStatusCode.Forbidden);
                        break;
                    }

                    await WriteJson(res, serviceRestartBackend.RestartService());
                    break;

                case "/devices":
                    if (!trayHost.TryGetBackend(out var devicesBackend))
                    {
                        await WriteJson(res, new { error = "Tray parado." }, HttpStatusCode.ServiceUnavailable);
                        break;
                    }

                    await WriteJson(res, devicesBackend.GetDevices());
                    break;

                case "/stop":
                    if (!trayHost.TryGetBackend(out var stopBackend))
                    {
                        await WriteJson(res, new { success = false, error = "Tray parado." }, HttpStatusCode.ServiceUnavailable);
                        break;
                    }

                    // The reply reports success as true without a result from StopReading; only an
                    // exception changes that, through the catch below.
                    stopBackend.StopReading();
                    await WriteJson(res, new
                    {
                        success = true,
                        licenseStatus = stopBackend.LicenseStatus,
                        licenseMessage = stopBackend.LicenseMessage,
                        stateTimestamp = stopBackend.StateTimestamp
                    });
                    break;

                case "/events":
                    // Server-Sent Events: o cliente conecta UMA VEZ; o tray empurra "data: <CARTAO>"
                    // a cada leitura.
                    res.StatusCode = 200;
                    // Chunked mode is needed because the stream has no known length and stays open
                    // for frames written later by BroadcastCard.
                    res.ContentType = "text/event-stream";
                    res.SendChunked = true;
                    res.Headers["Cache-Control"] = "no-cache";
                    res.Headers["Connection"] = "keep-alive";

                    // Comentário ":ok" só para abrir o stream imediatamente. Mantemos a resposta
                    // aberta até o cliente sumir.
                    var hello = Encoding.UTF8.GetBytes(":ok\n\n");

                    // Added and greeted under the lock because BroadcastCard walks this list and
                    // writes to each client from the thread that raises CardRead.
                    lock (sseLock)
                    {
                        // Once added, this response is owned by the broadcast list and must not be
                        // closed by this method.
                        sseClients.Add(res);
                        res.OutputStream.Write(hello, 0, hello.Length);
                        res.OutputStream.Flush();
                    }
                    // Leaving without Close keeps the connection open after HandleRequest returns.
                    break;

                case "/tray/status":
                    // Answers from TrayHost directly, so it works whether or not a backend is
                    // running.
                    await WriteJson(res, trayHost.GetStatus());
                    break;

                case "/tray/start":
                    if (!string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        res.StatusCode = 405;
                        res.Close();
                        break;
                    }
                    // Returns the message from TrayHost.Start; the route accepts only POST so a
                    // plain link cannot start the tray.
                    await WriteJson(res, new { message = trayHost.Start() });
                    break;

                case "/tray/stop":
                    if (!string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        res.StatusCode = 405;
                        res.Close();
                        break;
                    }
                    await WriteJson(res, new { message = trayHost.Stop() });
                    break;

                default:
                    // Unknown paths are refused without a body.
                    res.StatusCode = 404;
                    res.Close();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Reports the exception message as JSON with status 500, so callers see the same error
            // shape as the 503 replies.
            await WriteJson(res, new { error = ex.Message }, HttpStatusCode.InternalServerError);
        }
    }

    // Empurra uma leitura de cartão para todos os clientes conectados em /events.
    // Chamado pelo TrayHost a cada evento CardRead.
    private void BroadcastCard(string card)
    {
        // Empty or whitespace reads are not sent, so clients never get an empty data frame.
        if (string.IsNullOrWhiteSpace(card)) return;

        // SSE frame format: a card value of 1234 becomes "data: 1234" followed by a blank line,
        // which ends the event in the browser's EventSource.
        var frame = Encoding.UTF8.GetBytes("data: " + card + "\n\n");

        lock (sseLock)
        {
            // Walking backwards lets RemoveAt drop a client without skipping the next one.
            for (var i = sseClients.Count - 1; i >= 0; i--)
            {
                var client = sseClients[i];
                try
                {
                    // Escrita síncrona + Flush explícito.
                    client.OutputStream.Write(frame, 0, frame.Length);
                    client.OutputStream.Flush();
                }
                catch
                {
                    // A failed write means the client is gone; the response is closed, ignoring
                    // errors, and removed so later reads skip it.
                    try { client.Close(); } catch { }
                    sseClients.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Reads the whole body as text using the request's declared encoding, then parses it with
    /// case-insensitive property names.
    /// </summary>
    private static async Task<T?> Deserialize<T>(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
        var body = await reader.ReadToEndAsync();
        // An absent or blank body returns null instead of a parse error, which is why callers use
        // null-conditional access.
        if (string.IsNullOrWhiteSpace(body)) return default;
        return JsonSerializer.Deserialize<T>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>
    /// Body of POST /start; any field may be missing, and the handler supplies defaults.
    /// </summary>
    private class StartBody
    {
        public string? Username { get; set; }
        public string? Password { get; set; }
        public int? DeviceId { get; set; }
    }

    /// <summary>
    /// Body of POST /config/card-technology; the property name is matched ignoring case.
    /// </summary>
    private class CardTechnologyBody
    {
        public string? TecnologyCard { get; set; }
    }

    /// <summary>
    /// Writes one complete JSON reply and closes the response, so it must be the last call for that
    /// response.
    /// </summary>
    private static async Task WriteJson(HttpListenerResponse res, object payload, HttpStatusCode code = HttpStatusCode.OK)
    {
        res.StatusCode = (int)code;
        res.ContentType = "application/json";
        var json = JsonSerializer.Serialize(payload, JsonOpts);
        var buffer = Encoding.UTF8.GetBytes(json);
        // Setting the length up front sends a plain fixed-length body instead of a chunked one.
        res.ContentLength64 = buffer.Length;
        await res.OutputStream.WriteAsync(buffer, 0, buffer.Length);
        res.Close();
    }

    /// <summary>
    /// Unsubscribes first so BroadcastCard cannot write to clients while they are being closed,
    /// then shuts down the listener.
    /// </summary>
    public void Dispose()
    {
        trayHost.CardRead -= BroadcastCard;
        lock (sseLock)
        {
            for (var i = sseClients.Count - 1; i >= 0; i--)
            {
                try { sseClients[i].Close(); } catch { }
            }
            sseClients.Clear();
        }
        // Stop cancels the token and stops the listener, so the accept loop ends before the token
        // source is disposed.
        Stop();
        cts.Dispose();
        listener?.Close();
    }

    /// <summary>
    /// Runs once, when the static field is set, so later changes to the variables are not seen; if
    /// neither is set the list is empty and every request with an Origin header is refused.
    /// </summary>
    private static string[] BuildAllowedOrigins()
    {
        var apiUrl = Environment.GetEnvironmentVariable("VITE_API_URL");
        var webClientUrl = Environment.GetEnvironmentVariable("HIK_API_URL");

        var origins = new System.Collections.Generic.List<string>();
        AddOriginFromUrl(origins, apiUrl);
        AddOriginFromUrl(origins, webClientUrl);
        return origins.ToArray();
    }

    /// <summary>
    /// Unset, blank or non-absolute URLs are ignored, so a bad variable just adds no origin.
    /// </summary>
    private static void AddOriginFromUrl(System.Collections.Generic.List<string> origins, string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var origin = uri.GetLeftPart(UriPartial.Authority);
            // Both variables may name the same site; the duplicate is skipped with a comparison
            // that ignores case.
            if (!origins.Exists(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase)))
                origins.Add(origin);
        }
    }
}

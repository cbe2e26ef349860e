/*
 * Checks through the HTTP API that card settings come from application.json. A missing file is
 * created with "M" and 1, and a later hand edit, in any letter case, counts from the next request.
 * A POST asking for a change leaves the file as it was and logs that it was ignored. Constructor
 * and Dispose delete the file, so each test starts and ends without it.
 */
namespace SoldaLin.Tests;

public class CardTechnologyTests : IDisposable
{
    /// <summary>
    /// The path CardTechnologyConfigStore uses when given a null path; the test expects configPath
    /// to equal it.
    /// </summary>
    private static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "device-serviceConfig", "application.json");

    public CardTechnologyTests() => DeleteConfig();

    public void Dispose() => DeleteConfig();

    private static void DeleteConfig()
    {
        if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
    }

    [Fact]
    public async Task Settings_are_read_from_application_json_and_never_written()
    {
        ReaderStub.CreateFolder("Leitor A;SN-A;admin;123");
        using var api = new ApiHost();

        var created = await api.Json("config/card-technology");
        Assert.Equal("M", created.GetProperty("tecnologyCard").GetString());
        Assert.Equal(1, created.GetProperty("readInterval").GetInt32());
        Assert.Equal(ConfigFile, created.GetProperty("configPath").GetString());
        Assert.Equal(["M", "W"], created.GetProperty("allowedTecnologyCards").EnumerateArray().Select(t => t.GetString()));
        Assert.Contains("\"M\"", File.ReadAllText(ConfigFile));

        // Names in other letter cases exercise the case-insensitive match in GetSettings.
        const string edited = """{"TecnologyCard": "W", "READINTERVAL": 3}""";
        File.WriteAllText(ConfigFile, edited);
        var read = await api.Json("config/card-technology");
        Assert.Equal("W", read.GetProperty("tecnologyCard").GetString());
        Assert.Equal(3, read.GetProperty("readInterval").GetInt32());
        Assert.Equal("W", (await api.Json("status")).GetProperty("cardTechnology").GetString());

        // The body asks for "M", yet the answer keeps "W" and 3, and the file text stays the same.
        var posted = await api.Json("config/card-technology", """{"tecnologyCard":"M"}""");
        Assert.Equal("W", posted.GetProperty("tecnologyCard").GetString());
        Assert.Equal(3, posted.GetProperty("readInterval").GetInt32());
        Assert.True(posted.TryGetProperty("message", out _));
        Assert.Equal(edited, File.ReadAllText(ConfigFile));
        var logs = (await api.Json("logs")).GetProperty("entries").EnumerateArray().Select(l => l.GetString());
        Assert.Contains(logs, l => l!.Contains("Atualização de tecnologia ignorada."));
    }
}

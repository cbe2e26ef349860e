/*
 * Checks licences in two ways. Crypto.ObterStatusLicenca is called directly with a missing file,
 * text that is not JSON, and a well-formed file whose signature does not verify. The start route
 * is expected to report the licence state and not begin reading when the licence fails.
 * Constructor and Dispose delete licenciador.lic, so each test starts without it.
 */
using SoldaLin.Services;

namespace SoldaLin.Tests;

public class LicenseTests : IDisposable
{
    private static readonly string LicenseFile = Path.Combine(AppContext.BaseDirectory, "licenciador.lic");

    /// <summary>Well-formed, but signed by no key that Crypto trusts.</summary>
    private static readonly string Forged =
        $$"""{"serial":"SN-A","validade":"2099-12-31","assinatura":"{{Convert.ToBase64String(new byte[256])}}"}""";

    /// <summary>
    /// File.Delete raises no error when the file is absent, so this also works on a clean folder.
    /// </summary>
    public LicenseTests() => File.Delete(LicenseFile);

    public void Dispose() => File.Delete(LicenseFile);

    [Fact]
    public void Missing_unreadable_and_unsigned_files_do_not_pass()
    {
        Assert.Equal(LicenseValidationStatus.Missing, Crypto.ObterStatusLicenca("SN-A").Status);

        File.WriteAllText(LicenseFile, "não é json");
        // The parse failure lands in Crypto's catch, giving Invalid with the generic message; the
        // records compare by value.
        Assert.Equal(new LicenseValidationResult(LicenseValidationStatus.Invalid, "Licença inválida."), Crypto.ObterStatusLicenca("SN-A"));

        File.WriteAllText(LicenseFile, Forged);
        // The signature check comes first, so the file is Invalid even though its serial matches
        // and its date lies ahead.
        Assert.Equal(new LicenseValidationResult(LicenseValidationStatus.Invalid, "Licença inválida."), Crypto.ObterStatusLicenca("SN-A"));
    }

    [Fact]
    public async Task Start_stops_at_the_licence()
    {
        ReaderStub.CreateFolder("Leitor A;SN-A;admin;123");
        using var api = new ApiHost();
        const string wrongPassword = """{"username":"admin","password":"errada"}""";

        // Without the file no login is tried, so a wrong password is not noticed.
        var missing = await api.Json("start", wrongPassword);
        Assert.False(missing.GetProperty("success").GetBoolean());
        Assert.Equal("missing", missing.GetProperty("licenseStatus").GetString());
        Assert.Equal("missing", (await api.Json("license/status")).GetProperty("status").GetString());

        File.WriteAllText(LicenseFile, Forged);
        // license/status only tells whether the file exists; it does not check it.
        Assert.Equal("present", (await api.Json("license/status")).GetProperty("status").GetString());
        var badLogin = await api.Json("start", wrongPassword);
        // With a file present, a wrong password gives the login failure message rather than a
        // licence one.
        Assert.Equal("Falha ao logar no dispositivo.", badLogin.GetProperty("licenseMessage").GetString());

        var forged = await api.Json("start", """{"username":"admin","password":"123"}""");
        Assert.False(forged.GetProperty("success").GetBoolean());
        Assert.Equal("invalid", forged.GetProperty("licenseStatus").GetString());
        Assert.False((await api.Json("status")).GetProperty("isReading").GetBoolean());
        // "Conectado" rather than "Em uso" means no login session was left open after the licence
        // failed.
        Assert.Equal("Conectado", (await api.Json("devices"))[0].GetProperty("status").GetString());

        // stop succeeds even though reading never began.
        Assert.True((await api.Json("stop", "")).GetProperty("success").GetBoolean());
    }
}

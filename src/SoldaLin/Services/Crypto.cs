using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SoldaLin.Services;

/// <summary>
/// ReaderBackend shows Valid as "valid", Missing as "missing" and any other as "invalid".
/// </summary>
public enum LicenseValidationStatus { Valid, Missing, Invalid, Expired }

/// <summary>
/// Checks licenciador.lic, in the program's folder, against the reader's serial. The file is JSON
/// with "serial", "validade" (yyyy-MM-dd) and "assinatura", the base64 RSA signature (SHA-256,
/// PKCS#1 v1.5) of the UTF-8 text serial + "|" + validade. Only the public key is held here.
/// </summary>
public static class Crypto
{
    private const string PublicKey =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAs0Qm1scf4LbMneVaP02DjYW8vsYJVHRUsU/fuySAOfU/hYWEe0VStDCZFx7QZuyKdQvTJJr4IvfasFswO3fe4YvJkc7J8RNF6AAUu/M7MzZ6LZ3QW7GY8t5O5rHFVveYaY5+qBBOq/beoGZIwJgHH97f5Sy2DLlxOEIvql54ZSBjxXFExMe8uJNgV6uCAf9nh5d34/yZOXYNaYCrOQytGUHPvlQrGF6tEJ2BEtkoFzwGU0srId6iIp1aMEZCq0kB+BbetWfVKXahqlg8oQHgEEzrMZg2MMiGFMD3czV0PsMbEoh44j0XQv9NAG/+c/DY/QdEHVN2N6NRmcnrp5KadwIDAQAB";

    private static string LicenseFilePath => Path.Combine(AppContext.BaseDirectory, "licenciador.lic");

    public static bool LicenseFileExists() => File.Exists(LicenseFilePath);

    /// <summary>
    /// The signature is checked before the serial and the date, so a file that does not verify is
    /// Invalid whatever it says.
    /// </summary>
    public static LicenseValidationResult ObterStatusLicenca(string serial)
    {
        if (!LicenseFileExists())
            return new LicenseValidationResult(LicenseValidationStatus.Missing, "Arquivo Licenciador não encontrado");

        LicenseFile? license;
        DateTime validade;
        try
        {
            license = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(LicenseFilePath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            var signed = Encoding.UTF8.GetBytes(license!.Serial + "|" + license.Validade);
            if (!rsa.VerifyData(signed, Convert.FromBase64String(license.Assinatura!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return new LicenseValidationResult(LicenseValidationStatus.Invalid, "Licença inválida.");
            validade = DateTime.ParseExact(license.Validade!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return new LicenseValidationResult(LicenseValidationStatus.Invalid, "Licença inválida.");
        }

        if (!string.Equals(license.Serial, serial, StringComparison.Ordinal))
            return new LicenseValidationResult(LicenseValidationStatus.Invalid, "Licença não pertence a este dispositivo.");

        var data = validade.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        if (validade < DateTime.Today)
            return new LicenseValidationResult(LicenseValidationStatus.Expired, $"Licença expirada em {data}.");

        return new LicenseValidationResult(LicenseValidationStatus.Valid, $"Licença válida até {data}.");
    }

    private sealed record LicenseFile(string? Serial, string? Validade, string? Assinatura);
}

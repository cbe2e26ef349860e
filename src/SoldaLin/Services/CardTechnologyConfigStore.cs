using System.Text.Json;

namespace SoldaLin.Services;

/// <summary>
/// Reads the card technology and the read interval from application.json. The file is read again
/// on every call, so an edit counts from the next read; nothing here writes it after creating it.
/// </summary>
public sealed class CardTechnologyConfigStore
{
    private const string DefaultTechnology = "M";
    private const int DefaultReadInterval = 1;
    private readonly Action<string> log;

    public string ConfigFilePath { get; }

    /// <summary>
    /// A null path means device-serviceConfig/application.json in the program's folder.
    /// </summary>
    public CardTechnologyConfigStore(string? configFilePath, Action<string> log)
    {
        ConfigFilePath = configFilePath ?? Path.Combine(AppContext.BaseDirectory, "device-serviceConfig", "application.json");
        this.log = log;
    }

    public CardTechnologySettings EnsureInitialized()
    {
        if (!File.Exists(ConfigFilePath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(new { tecnologyCard = DefaultTechnology, readInterval = DefaultReadInterval }));
            log($"Arquivo de configuração criado: {ConfigFilePath}");
        }

        return GetSettings();
    }

    /// <summary>
    /// Names are matched without regard to case. A missing or unreadable file or value falls back
    /// to "M" and 1.
    /// </summary>
    public CardTechnologySettings GetSettings()
    {
        var technology = DefaultTechnology;
        var readInterval = DefaultReadInterval;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(ConfigFilePath));
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Name.Equals("tecnologyCard", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
                    technology = property.Value.GetString()!;
                else if (property.Name.Equals("readInterval", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var seconds))
                    readInterval = seconds;
            }
        }
        catch (Exception)
        {
            // Arquivo ausente ou ilegível: valem os padrões.
        }

        return new CardTechnologySettings(technology, readInterval);
    }

    public string GetTechnology() => GetSettings().TecnologyCard;
}

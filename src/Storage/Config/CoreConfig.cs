/*
 * Reads and writes the local settings as indented camelCase JSON. Load reads the file on every
 * call and keeps nothing cached. A missing file, or one holding JSON null, gives a fresh record
 * with the defaults, and properties absent from the file keep their initializers. Save creates the
 * folder and overwrites the whole file.
 */
using System.Text.Json;

namespace Core.Storage.Config;

/// <summary>
/// The local settings, kept as config.json in <see cref="RootDir"/>. A missing file gives the defaults.
/// </summary>
public sealed record CoreConfig
{
    public const int SchemaVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public int Version { get; init; } = SchemaVersion;
    public ApiSettings Api { get; init; } = new();
    public CredentialSettings Credentials { get; init; } = new();
    /// <summary>
    /// Empty by default, and then no local folder is tied to the cloud.
    /// </summary>
    public string[] SyncFolders { get; init; } = [];

    /// <summary>On Linux $XDG_CONFIG_HOME/Core, else ~/.config/Core; %APPDATA%\Core on Windows.</summary>
    public static string RootDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Core");

    private static string FilePath => Path.Combine(RootDir, "config.json");

    public static CoreConfig Load() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<CoreConfig>(File.ReadAllText(FilePath), JsonOptions) ?? new CoreConfig()
            : new CoreConfig();

    public static void Save(CoreConfig config)
    {
        Directory.CreateDirectory(RootDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(config, JsonOptions));
    }
}

public sealed record ApiSettings
{
    public string Host { get; init; } = "https://core-api.example";
    public string Tenant { get; init; } = "default";
}

public sealed record CredentialSettings
{
    public string Email { get; init; } = "";
}

/*
 * Keeps connection identifiers and share-scan limits in one JSON file under the user's local
 * application data folder. Load never throws: a missing, unreadable or unparsable file yields a
 * fresh instance with default values. Save creates the folder when needed and overwrites the whole
 * file with indented JSON.
 */
using System.IO;
using System.Text.Json;

namespace ConnectAudit.Desktop;

/// <summary>
/// Non-secret connection identifiers and the first-run completion flag.
/// </summary>
internal sealed class AppSettings
{
    public string TenantId { get; set; } = "";

    public string ClientId { get; set; } = "";

    public string CertificateThumbprint { get; set; } = "";

    /// <summary>
    /// Maximum folder depth to inspect under each share.
    /// </summary>
    public int AdShareScanMaxDepth { get; set; } = 3;

    /// <summary>
    /// Maximum subfolders processed per share in one scan.
    /// </summary>
    public int AdShareScanMaxSubfoldersPerShare { get; set; } = 300;

    public bool SetupCompleted { get; set; }

    /// <summary>
    /// Load and Save both read this property, so they always use the same per-user file,
    /// ConnectAudit\settings.json under LocalApplicationData.
    /// </summary>
    private static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ConnectAudit",
            "settings.json");

    internal static AppSettings Load()
    {
        try
        {
            var path = SettingsPath;
            if (!File.Exists(path))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(path);
            // A JSON literal null deserializes to null, so it is replaced with defaults too;
            // properties missing from the file keep their initializer values.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    internal void Save()
    {
        var path = SettingsPath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        // Save catches nothing, so callers see write failures.
        File.WriteAllText(path, json);
    }
}

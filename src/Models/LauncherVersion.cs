/*
 * Stores the launcher's version string in a JSON file. LoadAsync creates that file with the
 * default "1" when it is missing by calling SaveAsync, which first creates the parent directory.
 */
using System.IO;
using System.Text.Json;

namespace WellaVan.Models;

public sealed class LauncherVersion
{
    public string Version { get; set; } = "1";

    public static async Task<LauncherVersion> LoadAsync(string path)
    {
        if (!File.Exists(path))
        {
            var fresh = new LauncherVersion();
            await fresh.SaveAsync(path);
            return fresh;
        }

        var json = await File.ReadAllTextAsync(path);
        // A literal JSON null falls back to the default instead of throwing.
        return JsonSerializer.Deserialize<LauncherVersion>(json, JsonOptions.Default) ?? new LauncherVersion();
    }

    public async Task SaveAsync(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(this, JsonOptions.Default));
    }
}

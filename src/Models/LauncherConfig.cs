/*
 * Holds the launcher's settings as mutable properties with built-in defaults, and loads overrides
 * from a JSON file named launcher.config.json. Load searches upward from the application's base
 * directory, checking that directory and at most five ancestors, and takes the first file it
 * finds. If no file is found, or the JSON deserializes to null, a default-constructed instance is
 * returned. Properties absent from the file keep their initializer values, because the serializer
 * starts from a fresh instance.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WellaVan.Models;

public sealed partial class LauncherConfig
{
    public string ServerName { get; set; } = "Elnenex";
    public string ExecutableName { get; set; } = "Ragexe.exe";
    public string PatchVersionFile { get; set; } = "patch_version.json";
    public string TargetVersion { get; set; } = "2026.05.28.125611";
    public string NewsUrl { get; set; } = "https://game-server.example/noticias/";
    public string NewsNetworkPath { get; set; } = @"C:\WellaVan\news\elnenex.txt";
    public string NewsFallbackText { get; set; } = "Conexión a la red de REO Elnenex Edition";
    public string ServerIp { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 6900;
    public string PlayerCountUrl { get; set; } = "http://203.0.113.10:8888/api/players/count";
    public string LocalExecutable { get; set; } = "Ragexe.exe";
    public string SelectorPath { get; set; } = @"Selector.exe";
    public string ConfigExePath { get; set; } = @"Selector.exe";
    public int ConfigWaitSeconds { get; set; } = 180;
    public string CheckerPath { get; set; } = @"Tools\RendavioChecker.exe";
    public bool EnableChecker { get; set; } = false;
    public string NetworkLogFile { get; set; } = @"RagConfig\network.log";
    public string RepairLogFile { get; set; } = @"RagConfig\repair.log";
    public string LogoUrl { get; set; } = "";
    public string DiscordUrl { get; set; } = "https://discord.com";
    public string WebsiteUrl { get; set; } = "https://game-server.example/";
    public string ForumUrl { get; set; } = "https://forum.game-server.example/";
    public string PrimaryColor { get; set; } = "#8A2BE2";

    public static LauncherConfig Load()
    {
        var baseDir = AppContext.BaseDirectory;
        string? path = null;
        var dir = new DirectoryInfo(baseDir);
        // The loop stops after six directories or at the filesystem root, where Parent is null.
        // For example, a base of C:\a\b checks C:\a\b, then C:\a, then C:\ and ends.
        for (var i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "launcher.config.json");
            if (File.Exists(candidate)) { path = candidate; break; }
        }

        // A missing config is not an error; the caller simply gets every default.
        if (path is null || !File.Exists(path)) return new LauncherConfig();

        var json = File.ReadAllText(path);
        // Matching ignores property-name case and skips JSON comments. Malformed JSON or a type
        // mismatch throws from here instead of falling back to defaults.
        return JsonSerializer.Deserialize<LauncherConfig>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        }) ?? new LauncherConfig();
    }
}

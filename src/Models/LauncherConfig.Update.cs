/*
 * Holds the launcher's settings, each with a default, and loads them from a JSON file through
 * LoadAsync. Deserialization starts from a new instance, so any property the JSON leaves out keeps
 * the default shown here. The settings cover the game executable to run, patch and mirror
 * addresses, hash checks, automatic repair, download retry and transport options, wrapped
 * executable packages, core archive extraction, cleanup after updates and a cap on game processes.
 */
using System.IO;
using System.Text.Json;

namespace WellaVan.Models;

public sealed partial class LauncherConfig
{
    /// <summary>
    /// Stops with FileNotFoundException when the file is absent instead of creating one. A file
    /// whose JSON is the literal null becomes InvalidOperationException, while malformed JSON
    /// surfaces as the serializer's own JsonException.
    /// </summary>
    public static async Task<LauncherConfig> LoadAsync(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Missing launcher-config.json", path);

        var json = await File.ReadAllTextAsync(path);
        return JsonSerializer.Deserialize<LauncherConfig>(json, JsonOptions.Default)
               ?? throw new InvalidOperationException("Invalid launcher-config.json");
    }

    public string RunnerExecutablePath { get; set; } = "Atlantica.exe";

    public string RunnerArguments { get; set; } =
        "RUNNER_ARGUMENTS_PLACEHOLDER";

    public string RunnerWorkingDirectory { get; set; } = ".";
    public bool CloseLauncherAfterStart { get; set; } = true;

    public string PatchBaseUrl { get; set; } = "http://launcher.game-server.example/";
    public string ManifestFile { get; set; } = "manifest.json";
    public string HashesFile { get; set; } = "hashes.json";
    public string RepairBaseFolder { get; set; } = "repair";

    public string PublicServerUrl { get; set; } = "https://game-server.example/";
    public string LauncherUpdateFile { get; set; } = "launcher_update.zip";

    public bool RequirePatchSha256 { get; set; } = true;
    public bool RequireLauncherUpdateSha256 { get; set; } = true;
    public bool BlockStartWhenVerifyHasProblems { get; set; } = true;
    public bool WarnWhenPatchServerUsesHttp { get; set; } = true;
    /// <summary>
    /// Starts empty, so mirrors exist only when the JSON supplies them.
    /// </summary>
    public List<string> PatchMirrors { get; set; } = new();

    public bool PromptAutoRepairAfterVerifyFailure { get; set; } = true;
    public int AutoRepairSmallProblemLimit { get; set; } = 10;
    /// <summary>
    /// These two are the only bool settings here that default to false, so automatic verify and
    /// small-problem repair stay off unless the JSON turns them on.
    /// </summary>
    public bool AutoVerifyAfterUpdate { get; set; }
    public bool AutoRepairSmallProblems { get; set; }

    public bool SafeExecutableReplacement { get; set; } = true;
    public List<string> BlockedProcessNames { get; set; } = new() { "Atlantica", "AtlanticaRun" };
    public List<string> ExecutableExtensions { get; set; } = new() { ".exe", ".dll" };
    public string PatchLogFile { get; set; } = "patch-apply.log";

    public int DownloadMaxRetries { get; set; } = 8;
    public int DownloadRetryDelaySeconds { get; set; } = 3;
    public int DownloadBufferSizeKb { get; set; } = 256;
    public int DownloadTimeoutMinutes { get; set; } = 30;
    public bool UseResumeDownloads { get; set; } = true;
    public bool DisableSystemProxyForDownloads { get; set; } = true;
    public bool ForceHttp11Downloads { get; set; } = true;
    public bool UseConnectionCloseForDownloads { get; set; } = true;
    public string DownloadLogFile { get; set; } = "download-error.log";

    public string WrappedExecutableExtension { get; set; } = ".rpack";
    public string ExecutablePackageMagic { get; set; } = "RAGPACK1";
    public string ExecutablePackageKey { get; set; } = "EXECUTABLE_PACKAGE_KEY_PLACEHOLDER";
    public string ExecutablePackagesFolder { get; set; } = "exepack";
    public int ExecutablePackagePartSizeMb { get; set; } = 4;
    public bool ExecutablePackagePartsAreBase64Text { get; set; } = true;

    public bool ExtractCoreArchivesAtEnd { get; set; } = true;
    public List<string> CoreArchiveExtensions { get; set; } = new() { ".rar", ".zip", ".7z" };
    public bool DeleteCoreArchiveAfterInstall { get; set; } = true;

    public bool DeleteConfiguredFilesAfterUpdate { get; set; } = true;
    public string DeleteAfterUpdateFile { get; set; } = @"RagConfig/delete-after-update.txt";

    /// <summary>
    /// Paired by name with GameProcessLimitNames below, which defaults to the single name
    /// Atlantica.
    /// </summary>
    public int MaxAtlanticaProcesses { get; set; } = 5;
    public List<string> GameProcessLimitNames { get; set; } = new() { "Atlantica" };
}

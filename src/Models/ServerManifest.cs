/*
 * Data shapes for a server manifest: version strings, a maintenance switch with its message, news
 * and patch notes, an optional launcher update, and lists of patch and executable package entries,
 * plus PatchStage naming the steps of applying a patch.
 */
namespace WellaVan.Models;

public sealed class ServerManifest
{
    public string LatestVersion { get; set; } = "162726";
    public string Version { get; set; } = "";
    public string LauncherVersion { get; set; } = "1";

    public bool MaintenanceMode { get; set; }
    public string MaintenanceMessage { get; set; } = "";

    public string NewsTitle { get; set; } = "Rendavio World News";
    public string News { get; set; } = "";
    public List<string> PatchNotes { get; set; } = new();

    /// <summary>
    /// Nullable with no default, so it stays null when the manifest has no launcher update, unlike
    /// the lists below, which start empty.
    /// </summary>
    public PatchEntry? LauncherUpdate { get; set; }
    public List<PatchEntry> Patches { get; set; } = new();
    public List<ExecutablePackageEntry> ExecutablePackages { get; set; } = new();
}

public sealed class PatchEntry
{
    public string FromVersion { get; set; } = "";
    public string Version { get; set; } = "";
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
}

public sealed class ExecutablePackageEntry
{
    public string FromVersion { get; set; } = "";
    public string Version { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// Per-package flag that defaults to true, the same as the config's
    /// ExecutablePackagePartsAreBase64Text default.
    /// </summary>
    public bool PartsAreBase64Text { get; set; } = true;
    public List<string> Parts { get; set; } = new();
}

public enum PatchStage
{
    Preparing,
    Downloading,
    Verifying,
    Extracting,
    Installing,
    Completed
}

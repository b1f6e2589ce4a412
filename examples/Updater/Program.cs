// Runs the launcher's update flow once: patches and executable packages, the launcher's own update, repairs.
using WellaVan.Models;
using WellaVan.Services;

if (args.Length == 0)
{
    Console.WriteLine("Usage: Updater <game folder> [relative paths of files to repair]");
    return 1;
}

var game = Path.GetFullPath(args[0]);
var config = LauncherConfig.Load();
var patchService = new HttpPatchService(config);
Action<PatchProgressInfo> print = p => Console.WriteLine($"{p.Stage} {p.Percent:0}% {p.Message}");

var localVersionPath = Path.Combine(game, "RagConfig", config.PatchVersionFile);
var localVersion = await LocalVersion.LoadAsync(localVersionPath);
var launcherVersion = await LauncherVersion.LoadAsync(Path.Combine(game, "RagConfig", "launcher-version.json"));

var manifest = await patchService.DownloadManifestAsync();
Console.WriteLine($"Latest version: {manifest.LatestVersion} (local {localVersion.Version})");

foreach (var patch in manifest.Patches)
{
    if (patch.FromVersion != localVersion.Version)
        continue;

    await patchService.DownloadAndApplyPatchAsync(patch, game, print);
    foreach (var package in manifest.ExecutablePackages.Where(p => p.Version == patch.Version))
        await patchService.DownloadAndApplyExecutablePackageAsync(package, game, print);

    localVersion.Version = patch.Version;
    await localVersion.SaveAsync(localVersionPath);
}

if (manifest.LauncherUpdate is not null && manifest.LauncherVersion != launcherVersion.Version)
{
    var updaterScript = await new LauncherSelfUpdateService(config)
        .DownloadLauncherUpdateAsync(game, manifest.LauncherUpdate, manifest.LauncherVersion, print);
    Console.WriteLine("Launcher updater script: " + updaterScript);

    if (OperatingSystem.IsWindows())
        LauncherSelfUpdateService.StartUpdaterAndExit(updaterScript);
}

if (args.Length > 1)
{
    var result = await new RepairService(config).RepairAsync(game, args.Skip(1),
        p => Console.WriteLine($"Repair {p.CompletedFiles * 100 / Math.Max(p.TotalFiles, 1)}% {p.CurrentFile}"));
    Console.WriteLine("Repaired: " + string.Join(", ", result.RepairedFiles));
    Console.WriteLine("Failed: " + string.Join(", ", result.FailedFiles));
}

return 0;

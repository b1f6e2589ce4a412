using WellaVan.Models;
using System.IO;
using System.IO.Compression;

namespace WellaVan.Services;

public sealed class SafePatchInstaller
{
    private readonly LauncherConfig _config;
    private readonly string _rootPath;
    private readonly string _logPath;

    public SafePatchInstaller(LauncherConfig config, string rootPath)
    {
        _config = config;
        _rootPath = rootPath;
        _logPath = Path.Combine(rootPath, "RagConfig", _config.PatchLogFile);
    }

    public async Task InstallZipAsync(string zipPath, string version, Action<PatchProgressInfo>? progress)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
        await LogAsync("Installing patch " + version);

        using var archive = ZipFile.OpenRead(zipPath);
        var entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
        var executableInstaller = new ExecutablePackageInstaller(_config, _rootPath);

        for (var i = 0; i < entries.Count; i++)
        {
            var relative = entries[i].FullName.Replace('\\', '/');
            var destinationPath = SafePath(_rootPath, relative);
            await LogAsync("Installing file: " + relative);

            if (_config.SafeExecutableReplacement &&
                _config.ExecutableExtensions.Contains(Path.GetExtension(relative), StringComparer.OrdinalIgnoreCase))
            {
                var extracted = Path.GetTempFileName();
                try
                {
                    entries[i].ExtractToFile(extracted, overwrite: true);
                    await executableInstaller.InstallDecodedAsync(extracted, relative);
                }
                finally
                {
                    File.Delete(extracted);
                }
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                entries[i].ExtractToFile(destinationPath, overwrite: true);
            }

            progress?.Invoke(new PatchProgressInfo
            {
                Stage = PatchStage.Installing,
                Percent = (i + 1) * 100.0 / entries.Count,
                Message = "Installing " + relative
            });
        }

        await LogAsync("Patch installed: " + version);
    }

    private static string SafePath(string root, string relative)
    {
        var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var fullRoot = Path.GetFullPath(root);
        if (!fullRoot.EndsWith(Path.DirectorySeparatorChar))
            fullRoot += Path.DirectorySeparatorChar;
        if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unsafe patch path: " + relative);
        return combined;
    }

    private async Task LogAsync(string line)
    {
        var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}";
        await File.AppendAllTextAsync(_logPath, text);
    }
}

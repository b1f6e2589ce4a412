/*
 * Replaces one file under a root folder with an already decoded package file. It refuses while any
 * configured process is running and refuses target paths that resolve outside the root. Any
 * existing file is moved to a .bak copy, the new file is copied in, and the copy is deleted on
 * success. On failure the new file is removed, the copy is moved back, and a wrapped exception is
 * thrown. Each step is appended with a timestamp to a log file in the RagConfig folder under the
 * root.
 */
using WellaVan.Models;
using System.Diagnostics;
using System.IO;

namespace WellaVan.Services;

public sealed class ExecutablePackageInstaller
{
    private readonly LauncherConfig _config;
    private readonly string _rootPath;
    private readonly string _logPath;

    public ExecutablePackageInstaller(LauncherConfig config, string rootPath)
    {
        _config = config;
        _rootPath = rootPath;
        // The log location is fixed at construction; LogAsync appends to it, and
        // InstallDecodedAsync creates its folder before the first write.
        _logPath = Path.Combine(rootPath, "RagConfig", _config.PatchLogFile);
    }

    public async Task InstallDecodedAsync(string decodedPath, string targetRelativePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
        // The process check runs before the target is touched, so a running blocked process aborts
        // with no backup made and no log line written.
        EnsureBlockedProcessesAreClosed();

        var destinationPath = SafePath(_rootPath, targetRelativePath);
        var backupPath = destinationPath + ".bak";

        await LogAsync("Installing executable package target: " + targetRelativePath);

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        try
        {
            // Any existing .bak is removed first so the move below has a free slot and an
            // unrelated copy cannot be restored on rollback.
            if (File.Exists(backupPath))
                File.Delete(backupPath);

            if (File.Exists(destinationPath))
            {
                await LogAsync("Creating backup: " + targetRelativePath + ".bak");
                File.Move(destinationPath, backupPath, overwrite: true);
            }

            File.Copy(decodedPath, destinationPath, overwrite: true);

            if (!File.Exists(destinationPath))
                throw new IOException("Target file was not created: " + targetRelativePath);

            // The backup is dropped only after the new file is confirmed to exist.
            if (File.Exists(backupPath))
                File.Delete(backupPath);

            await LogAsync("Executable package installed: " + targetRelativePath);
        }
        catch (Exception ex)
        {
            await LogAsync("Executable package install failed: " + targetRelativePath);
            await LogAsync(ex.GetType().Name + ": " + ex.Message);

            try
            {
                // Rollback deletes whatever partial file is present, then restores the backup if
                // one was made. A rollback error is only logged; the original exception is still
                // wrapped and rethrown.
                if (File.Exists(destinationPath))
                    File.Delete(destinationPath);

                if (File.Exists(backupPath))
                    File.Move(backupPath, destinationPath, overwrite: true);
            }
            catch (Exception rollbackEx)
            {
                await LogAsync("Rollback failed: " + rollbackEx.Message);
            }

            throw new InvalidOperationException(
                "Failed to install executable package: " + targetRelativePath +
                ". Close the game and try again. Run launcher as administrator if needed.",
                ex);
        }
    }

    private void EnsureBlockedProcessesAreClosed()
    {
        if (_config.BlockedProcessNames is null || _config.BlockedProcessNames.Count == 0)
            return;

        var runningBlockedProcesses = new List<string>();

        foreach (var processName in _config.BlockedProcessNames)
        {
            // Names are reduced to a file name without extension, so "game.exe" and "game" both
            // query "game"; blank results are skipped.
            var normalized = Path.GetFileNameWithoutExtension(processName);
            if (string.IsNullOrWhiteSpace(normalized))
                continue;

            var processes = Process.GetProcessesByName(normalized);
            if (processes.Length > 0)
                runningBlockedProcesses.Add(normalized);
        }

        if (runningBlockedProcesses.Count > 0)
        {
            // Each running name is listed once, with case ignored.
            throw new InvalidOperationException(
                "Cannot install executable package while these processes are running: " +
                string.Join(", ", runningBlockedProcesses.Distinct(StringComparer.OrdinalIgnoreCase)) +
                ". Please close the game and try again.");
        }
    }

    private string SafePath(string root, string relative)
    {
        // Forward slashes become the platform separator and the path is fully resolved, so ".."
        // segments collapse before the check. For example, root C:\G with "../x" resolves to C:\x,
        // which fails the prefix test.
        var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var fullRoot = Path.GetFullPath(root);
        // The trailing separator stops a sibling such as C:\Game2 from matching the root C:\Game.
        if (!fullRoot.EndsWith(Path.DirectorySeparatorChar))
            fullRoot += Path.DirectorySeparatorChar;

        if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unsafe executable package path: " + relative);

        return combined;
    }

    private async Task LogAsync(string line)
    {
        var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}";
        await File.AppendAllTextAsync(_logPath, text);
    }
}

/*
 * Prepares a launcher update. It downloads a ZIP from the launcher folder under the patch base
 * URL, checks the hash when one is given, extracts the ZIP to a fixed temp folder, and writes a
 * batch script that swaps the files in after this process ends. DownloadLauncherUpdateAsync
 * returns the script path. StartUpdaterAndExit must then run the script and end this process,
 * because the script waits for this process ID to disappear before copying.
 */
using WellaVan.Models;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;

namespace WellaVan.Services;

public sealed class LauncherSelfUpdateService
{
    private readonly LauncherConfig _config;
    private readonly HttpClient _httpClient;

    public LauncherSelfUpdateService(LauncherConfig config)
    {
        _config = config;
        var handler = new HttpClientHandler
        {
            UseProxy = false,
            Proxy = null,
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = true
        };

        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    public async Task<string> DownloadLauncherUpdateAsync(
        string rootPath,
        PatchEntry launcherPatch,
        string targetLauncherVersion,
        Action<PatchProgressInfo>? progress)
    {
        var fileName = launcherPatch.File.TrimStart('/').Replace('\\', '/');
        var url = _config.PatchBaseUrl.TrimEnd('/') + "/launcher/" + fileName;
        // The ZIP and extraction paths are fixed temp names, so each update reuses them; the
        // extraction folder is wiped before every extraction.
        var tempZip = Path.Combine(Path.GetTempPath(), "wellavan-update.zip");

        progress?.Invoke(new PatchProgressInfo
        {
            Stage = PatchStage.Downloading,
            Percent = 0,
            Message = "Downloading launcher update..."
        });

        var downloader = new ResumableDownloadService(_config);
        await downloader.DownloadAsync(
            url,
            tempZip,
            launcherPatch.SizeBytes,
            launcherPatch.File,
            progress);

        // A hash counts only if it is non-blank and does not contain PUT_SHA256.
        // RequireLauncherUpdateSha256 makes a hash mandatory; otherwise an absent hash skips
        // verification.
        if (_config.RequireLauncherUpdateSha256)
        {
            if (string.IsNullOrWhiteSpace(launcherPatch.Sha256) ||
                launcherPatch.Sha256.Contains("PUT_SHA256", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Launcher update is missing a valid SHA256 hash in manifest.json.");
            }
        }

        if (!string.IsNullOrWhiteSpace(launcherPatch.Sha256) &&
            !launcherPatch.Sha256.Contains("PUT_SHA256", StringComparison.OrdinalIgnoreCase))
        {
            progress?.Invoke(new PatchProgressInfo
            {
                Stage = PatchStage.Verifying,
                Percent = 100,
                Message = "Verifying launcher update..."
            });

            var actual = await HashHelper.Sha256FileAsync(tempZip);
            if (!actual.Equals(launcherPatch.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Launcher update hash mismatch.");
        }

        var extractDir = Path.Combine(Path.GetTempPath(), "wellavan-update-extract");

        if (Directory.Exists(extractDir))
            Directory.Delete(extractDir, recursive: true);

        Directory.CreateDirectory(extractDir);
        ZipFile.ExtractToDirectory(tempZip, extractDir, overwriteFiles: true);

        // The executable may sit in any subfolder of the archive. Only its presence is checked,
        // and the script copies the whole extracted tree.
        var extractedExe = Directory
            .EnumerateFiles(extractDir, "WellaVan.exe", SearchOption.AllDirectories)
            .FirstOrDefault();

        if (string.IsNullOrWhiteSpace(extractedExe))
            throw new InvalidOperationException("Launcher update package does not contain WellaVan.exe.");

        var updaterScript = Path.Combine(Path.GetTempPath(), "wellavan-self-update.bat");

        // ProcessPath can be null, in which case the launcher executable in the root folder is
        // assumed.
        var currentExe = Environment.ProcessPath
                         ?? Path.Combine(rootPath, "WellaVan.exe");

        var currentPid = Environment.ProcessId;
        // The trailing backslash is removed because the script appends its own separators to ROOT.
        var cleanRoot = rootPath.TrimEnd('\\');

        // Example: target version 1.2 gives {"Version":"1.2"}, which the script writes to
        // RagConfig\launcher-version.json.
        var versionJson = "{\"Version\":\"" + EscapeJson(targetLauncherVersion) + "\"}";
        var updaterLogPath = Path.Combine(Path.GetTempPath(), "wellavan-self-update.log");

        // The script polls tasklist every second until the PID is gone, backs up the executable to
        // .bak, and copies with xcopy. On a nonzero errorlevel it restores the backup, pauses and
        // exits with 1 before the version file is written; on success it starts the launcher and
        // deletes itself.
        var script = new List<string>
        {
            "@echo off",
            "chcp 65001 >nul",
            "setlocal enableextensions",
            "set \"ROOT=" + EscapeBatch(cleanRoot) + "\"",
            "set \"SRC=" + EscapeBatch(extractDir) + "\"",
            "set \"EXE=" + EscapeBatch(currentExe) + "\"",
            "set \"LOG=" + EscapeBatch(updaterLogPath) + "\"",
            "echo ============================================================>>\"%LOG%\"",
            "echo Launcher self-update started %date% %time%>>\"%LOG%\"",
            "echo Waiting for launcher process " + currentPid + " to exit...>>\"%LOG%\"",
            ":wait_launcher",
            "tasklist /FI \"PID eq " + currentPid + "\" 2>nul | find \"" + currentPid + "\" >nul",
            "if not errorlevel 1 (",
            "  timeout /t 1 /nobreak >nul",
            "  goto wait_launcher",
            ")",
            "echo Copying files from %SRC% to %ROOT%>>\"%LOG%\"",
            "if exist \"%ROOT%\\WellaVan.exe\" copy /Y \"%ROOT%\\WellaVan.exe\" \"%ROOT%\\WellaVan.exe.bak\" >>\"%LOG%\" 2>&1",
            "xcopy \"%SRC%\\*\" \"%ROOT%\\\" /E /Y /I /R >>\"%LOG%\" 2>&1",
            "if errorlevel 1 (",
            "  echo Launcher self-update copy failed.>>\"%LOG%\"",
            "  if exist \"%ROOT%\\WellaVan.exe.bak\" copy /Y \"%ROOT%\\WellaVan.exe.bak\" \"%ROOT%\\WellaVan.exe\" >>\"%LOG%\" 2>&1",
            "  pause",
            "  exit /b 1",
            ")",
            "if not exist \"%ROOT%\\RagConfig\" mkdir \"%ROOT%\\RagConfig\"",
            "echo " + versionJson + ">\"%ROOT%\\RagConfig\\launcher-version.json\"",
            "echo Legacy Ember/ATLauncher fallback retained for staged migration.>>\"%LOG%\"",
            "echo Launcher self-update completed. Starting launcher...>>\"%LOG%\"",
            "start \"\" \"%EXE%\"",
            "timeout /t 2 /nobreak >nul",
            "del \"%~f0\""
        };


        // The script is written as UTF-8 without a byte order mark, which matches the chcp 65001
        // code page it switches to first.
        await File.WriteAllLinesAsync(updaterScript, script, new UTF8Encoding(false));

        progress?.Invoke(new PatchProgressInfo
        {
            Stage = PatchStage.Completed,
            Percent = 100,
            Message = "Launcher update is ready to install."
        });

        return updaterScript;
    }

    public static void StartUpdaterAndExit(string updaterScript)
    {
        // The script runs through the shell in a hidden window, then Environment.Exit(0) ends this
        // process so the script's wait loop can continue.
        Process.Start(new ProcessStartInfo
        {
            FileName = updaterScript,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });

        Environment.Exit(0);
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled
    /// again.
    /// </summary>
    private static string EscapeJson(string value)
        => value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Percent signs are doubled so cmd keeps them literal. Double quotes are removed because each
    /// set value is already wrapped in quotes.
    /// </summary>
    private static string EscapeBatch(string value)
        => value.Replace("%", "%%").Replace("\"", "");
}

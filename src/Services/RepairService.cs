/*
 * Re-downloads a list of game files over HTTP into a local root folder and reports which ones
 * succeeded or failed. RepairAsync normalizes the requested paths, drops those that
 * ShouldSkipRepairPath excludes and any case-insensitive duplicates, then calls
 * DownloadRepairFileAsync for each remaining file in turn. A failure on one file is logged and
 * recorded without stopping the rest. Each download builds its URL from the configured patch base
 * and repair folder, writes to a destination that SafePath confines to the root, and streams the
 * body over the target while reporting progress. One HttpClient, created in the constructor with
 * proxy and decompression off, is shared by all downloads.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using WellaVan.Models;

namespace WellaVan.Services;

public sealed class RepairService
{
    private readonly LauncherConfig _config;
    private readonly HttpClient _httpClient;

    public RepairService(LauncherConfig config)
    {
        _config = config;
        _httpClient = new HttpClient(new HttpClientHandler
        {
            UseProxy = false,
            Proxy = null,
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = true
        })
        {
            Timeout = TimeSpan.FromMinutes(60)
        };
    }

    public async Task<RepairResult> RepairAsync(string root, IEnumerable<string> files, Action<RepairProgressInfo>? progress)
    {
        // Normalization happens before skipping and de-duplication, so differently written forms
        // of one path collapse together. For example, ["a\\b.grf", "/A/B.grf", "x.log"] yields the
        // single repairable path "a/b.grf" and a skipped count of 2, since the skipped count
        // includes duplicates.
        var requested = files.Select(NormalizeWebPath).ToList();
        var repairable = requested
            .Where(path => !ShouldSkipRepairPath(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        await NetworkLogService.WriteAsync(_config, "Repair", $"Repair requested. Requested={requested.Count}, repairable={repairable.Count}, skipped={requested.Count - repairable.Count}.");

        // RequestedFiles counts only the paths actually attempted, not the original list.
        var result = new RepairResult
        {
            RequestedFiles = repairable.Count
        };

        for (var i = 0; i < repairable.Count; i++)
        {
            try
            {
                // Files download one after another; the index passed in becomes CompletedFiles in
                // the progress reports.
                await DownloadRepairFileAsync(root, repairable[i], i, repairable.Count, progress);
                result.RepairedFiles.Add(repairable[i]);
            }
            catch (Exception ex)
            {
                // Any exception lands here, including an unsafe path from SafePath or a
                // non-success HTTP status, and the loop moves on to the next file.
                result.FailedFiles.Add(repairable[i]);
                await NetworkLogService.WriteAsync(_config, "Repair", $"Failed: {repairable[i]} - {ex.Message}");
            }
        }

        return result;
    }


    private static bool ShouldSkipRepairPath(string path)
    {
        // Normalizing again lets the rules below always compare forward-slash paths that have no
        // leading slash.
        var normalized = NormalizeWebPath(path);

        if (normalized.StartsWith("RagConfig/", StringComparison.OrdinalIgnoreCase)) return true;
        if (normalized.StartsWith("Logs/", StringComparison.OrdinalIgnoreCase)) return true;
        if (normalized.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return true;
        if (normalized.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
        if (normalized.EndsWith(".download", StringComparison.OrdinalIgnoreCase)) return true;

        // The launcher checks below use the file name alone, so they match in any subfolder. The
        // two log names are compared against the whole path, so they match only at the root.
        var fileName = Path.GetFileName(normalized);

        // Nunca reparar/sobrescribir el launcher.
        if (fileName.Equals("WellaVan.exe", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.Equals("WellaVan.pdb", StringComparison.OrdinalIgnoreCase)) return true;

        // Logs generados durante parches o descargas.
        if (normalized.Equals("patch-apply.log", StringComparison.OrdinalIgnoreCase)) return true;
        if (normalized.Equals("download-error.log", StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }

    private async Task DownloadRepairFileAsync(string root, string relative, int index, int total, Action<RepairProgressInfo>? progress)
    {
        // The whole relative path is escaped, then "%2F" is turned back into "/". This keeps the
        // folder separators while encoding each segment; for example, "data/my file.grf" becomes
        // "data/my%20file.grf".
        var url = _config.PatchBaseUrl.TrimEnd('/') + "/" + _config.RepairBaseFolder.Trim('/') + "/" + Uri.EscapeDataString(relative).Replace("%2F", "/");
        await NetworkLogService.WriteAsync(_config, "Repair", $"Downloading repair file {index + 1}/{total}: {relative} from {url}");
        // The destination is resolved before the request, so a path that escapes the root fails
        // without any network traffic.
        var destination = SafePath(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        await NetworkLogService.WriteAsync(_config, "Repair", $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} for {relative}. ContentLength={response.Content.Headers.ContentLength?.ToString() ?? "unknown"}");
        response.EnsureSuccessStatusCode();
        // A missing Content-Length becomes 0. The final report then substitutes the downloaded
        // byte count, so the total is not shown as zero.
        var totalBytes = response.Content.Headers.ContentLength ?? 0L;

        await using var input = await response.Content.ReadAsStreamAsync();
        // File.Create truncates any existing file, so the old copy is replaced rather than
        // appended to.
        await using var output = File.Create(destination);

        var buffer = new byte[128 * 1024];
        long downloaded = 0;
        var sw = Stopwatch.StartNew();

        while (true)
        {
            var read = await input.ReadAsync(buffer);
            if (read <= 0) break;
            await output.WriteAsync(buffer.AsMemory(0, read));
            downloaded += read;

            // A report is sent on every buffer read. CompletedFiles stays at index until the file
            // finishes, then becomes index + 1 below.
            progress?.Invoke(new RepairProgressInfo
            {
                CompletedFiles = index,
                TotalFiles = total,
                CurrentFile = relative,
                BytesDownloaded = downloaded,
                TotalBytes = totalBytes,
                SpeedBytesPerSecond = downloaded / Math.Max(sw.Elapsed.TotalSeconds, 0.001)
            });
        }

        progress?.Invoke(new RepairProgressInfo
        {
            CompletedFiles = index + 1,
            TotalFiles = total,
            CurrentFile = relative,
            BytesDownloaded = downloaded,
            TotalBytes = totalBytes > 0 ? totalBytes : downloaded,
            SpeedBytesPerSecond = downloaded / Math.Max(sw.Elapsed.TotalSeconds, 0.001)
        });
    }

    /// <summary>
    /// For example, "\data\x.grf" becomes "data/x.grf"; only leading slashes are trimmed.
    /// </summary>
    private static string NormalizeWebPath(string path) => path.Replace('\\', '/').TrimStart('/');

    private static string SafePath(string root, string relative)
    {
        // GetFullPath collapses ".." segments before the prefix check, so "../x" under root
        // C:\game resolves to C:\x and is rejected. The separator appended to the root keeps a
        // sibling such as C:\game2 from passing as inside C:\game.
        var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var fullRoot = Path.GetFullPath(root);
        if (!fullRoot.EndsWith(Path.DirectorySeparatorChar))
            fullRoot += Path.DirectorySeparatorChar;
        if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unsafe repair path: " + relative);
        return combined;
    }
}

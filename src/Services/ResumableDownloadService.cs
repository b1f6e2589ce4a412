/*
 * Downloads one file to a ".download" path beside the destination, retrying and optionally
 * resuming with HTTP Range requests, and moves it into place only after its size checks out.
 * DownloadAsync owns the retry loop: each attempt decides whether to resume or start over, then
 * calls DownloadAttemptAsync for a single HTTP request that appends to the partial file. On
 * failure it logs, reports, waits and tries again up to the configured count before throwing.
 * Detailed lines go to a log file under the nearest RagConfig folder, whose path is kept in
 * _logPath and set at the start of each DownloadAsync call. Summary lines go through
 * NetworkLogService.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using WellaVan.Models;

namespace WellaVan.Services;

public sealed class ResumableDownloadService
{
    private readonly LauncherConfig _config;
    /// <summary>
    /// Set by DownloadAsync before any logging; LogAsync writes nothing while this is null or
    /// blank.
    /// </summary>
    private string? _logPath;

    public ResumableDownloadService(LauncherConfig config)
    {
        _config = config;
    }

    public async Task DownloadAsync(
        string url,
        string destinationPath,
        long expectedBytes,
        string displayName,
        Action<PatchProgressInfo>? progress)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        var errorRoot = TryFindRagConfigFolder(destinationPath);
        _logPath = Path.Combine(errorRoot, _config.DownloadLogFile);
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);

        await LogAsync("============================================================");
        await LogAsync("Download started");
        await LogAsync("URL: " + url);
        await LogAsync("Destination: " + destinationPath);
        await LogAsync("Expected bytes: " + expectedBytes.ToString());

        // The partial file survives failed attempts and is left on disk when the call throws, so a
        // later call can resume from those bytes.
        var partialPath = destinationPath + ".download";

        // Any existing destination is removed up front, so an old copy is gone even if every
        // attempt then fails.
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);

        // Config values are clamped to at least one attempt, a one-second delay and a 64 KB
        // buffer. For example, DownloadBufferSizeKb = 0 gives 65,536 bytes.
        var maxRetries = Math.Max(_config.DownloadMaxRetries, 1);
        var retryDelay = TimeSpan.FromSeconds(Math.Max(_config.DownloadRetryDelaySeconds, 1));
        var bufferSize = Math.Max(_config.DownloadBufferSizeKb, 64) * 1024;

        Exception? lastException = null;

        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                var resume = _config.UseResumeDownloads;

                if (File.Exists(partialPath))
                {
                    var partialLength = new FileInfo(partialPath).Length;

                    // Resuming is abandoned when an empty partial file is still present from the
                    // fourth attempt on. It is also abandoned when the partial file is already at
                    // least the expected size, so a full or oversized file restarts from zero
                    // instead of asking for a range past its end.
                    if ((attempt >= 4 && partialLength == 0) || (expectedBytes > 0 && partialLength >= expectedBytes))
                    {
                        resume = false;
                    }
                }

                if (!resume && File.Exists(partialPath))
                    File.Delete(partialPath);

                // existingBytes is 0 when resuming is off or no partial file exists, which makes
                // DownloadAttemptAsync send no Range header.
                var existingBytes = resume && File.Exists(partialPath)
                    ? new FileInfo(partialPath).Length
                    : 0;

                await LogAsync($"Attempt {attempt}/{maxRetries}. Existing bytes: {existingBytes}. Resume: {resume}");

                // The first report of each attempt shows the carried-over progress. For example,
                // 40,000,000 bytes on disk of an expected 100,000,000 shows 40%.
                progress?.Invoke(new PatchProgressInfo
                {
                    Stage = PatchStage.Downloading,
                    Percent = expectedBytes > 0 ? existingBytes * 100.0 / expectedBytes : 0,
                    BytesDownloaded = existingBytes,
                    TotalBytes = expectedBytes,
                    SpeedBytesPerSecond = 0,
                    Message = attempt == 1 ? "Downloading " + displayName : $"Download interrupted. Retrying {attempt}/{maxRetries}..."
                });

                await DownloadAttemptAsync(
                    url,
                    partialPath,
                    existingBytes,
                    expectedBytes,
                    bufferSize,
                    displayName,
                    progress);

                // The size is read from disk rather than counted, so bytes from earlier attempts
                // are included.
                var finalSize = new FileInfo(partialPath).Length;
                await LogAsync("Downloaded final size: " + finalSize.ToString());

                // This is checked only when the caller passes a positive expected size. A mismatch
                // is caught below and counts as a failed attempt. On the next attempt a short file
                // resumes, while an oversized one is discarded by the rule above.
                if (expectedBytes > 0 && finalSize != expectedBytes)
                    throw new IOException($"Downloaded size mismatch for {displayName}. Expected {expectedBytes} bytes, got {finalSize} bytes.");

                if (File.Exists(destinationPath))
                    File.Delete(destinationPath);

                // The move runs only after the size check, so a wrong-sized file never ends up at
                // the destination.
                File.Move(partialPath, destinationPath, overwrite: true);
                await LogAsync("Download completed successfully.");
                return;
            }
            catch (Exception ex)
            {
                lastException = ex;
                await LogAsync($"Attempt {attempt} failed.");
                await LogAsync(ex.GetType().FullName ?? ex.GetType().Name);
                await LogAsync(ex.Message);
                await LogAsync(ex.StackTrace ?? "");

                // This failure report reads the partial file's current length, which is 0 if the
                // file was deleted.
                progress?.Invoke(new PatchProgressInfo
                {
                    Stage = PatchStage.Downloading,
                    Percent = File.Exists(partialPath) && expectedBytes > 0
                        ? new FileInfo(partialPath).Length * 100.0 / expectedBytes
                        : 0,
                    BytesDownloaded = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0,
                    TotalBytes = expectedBytes,
                    SpeedBytesPerSecond = 0,
                    Message = $"Download interrupted: {ex.Message}. Retry {attempt}/{maxRetries}..."
                });

                // There is no delay after the last attempt; control goes straight to the throw
                // below, which keeps the last exception as its inner exception.
                if (attempt >= maxRetries)
                    break;

                await Task.Delay(retryDelay);
            }
        }

        throw new IOException($"Download failed after {maxRetries} attempt(s): {displayName}. Check RagConfig\\{_config.DownloadLogFile}. Last error: {lastException?.Message}", lastException);
    }


    private async Task DownloadAttemptAsync(
    string url,
    string partialPath,
    long existingBytes,
    long expectedBytes,
    int bufferSize,
    string displayName,
    Action<PatchProgressInfo>? progress)
    {
        // A new handler and client are created per attempt, so each attempt gets its own
        // connection pool and a retry never reuses a connection from an earlier one.
        using var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = true,
            UseProxy = false,
            Proxy = null
        };

        using var httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(Math.Max(_config.DownloadTimeoutMinutes, 5))
        };

        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        request.Headers.UserAgent.ParseAdd("WellaVan/5.2");
        request.Headers.Accept.ParseAdd("*/*");

        // The header has the form "bytes=N-", asking for everything from offset N onward.
        if (_config.UseResumeDownloads && existingBytes > 0)
            request.Headers.Range = new RangeHeaderValue(existingBytes, null);

        await LogAsync("Sending HTTP request.");
        await LogAsync("Range: " + (request.Headers.Range?.ToString() ?? "none"));
        await LogAsync("Proxy disabled: true");
        await LogAsync("Handler: HttpClientHandler");
        await LogAsync("Forced HTTP version: " + (_config.ForceHttp11Downloads ? "HTTP/1.1" : "disabled"));
        await LogAsync("Forced Connection close: " + (_config.UseConnectionCloseForDownloads ? "enabled" : "disabled"));

        if (_config.ForceHttp11Downloads)
            request.Version = HttpVersion.Version11;

        if (_config.UseConnectionCloseForDownloads)
            request.Headers.ConnectionClose = true;
        await NetworkLogService.WriteAsync(
            _config,
            "Download",
            $"HTTP request: {displayName} URL={url} Range={request.Headers.Range?.ToString() ?? "none"}");

        using var response = await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead);
        await NetworkLogService.WriteAsync(
            _config,
            "Download",
            $"HTTP response: {displayName} Status={(int)response.StatusCode} {response.ReasonPhrase} ContentLength={response.Content.Headers.ContentLength?.ToString() ?? "unknown"}");

        await LogAsync($"HTTP response: {(int)response.StatusCode} {response.ReasonPhrase}");
        await LogAsync("Accept-Ranges: " + string.Join(",", response.Headers.AcceptRanges));
        await LogAsync("Content-Length: " + (response.Content.Headers.ContentLength?.ToString() ?? "unknown"));

        // A 200 reply to a ranged request carries the whole body, so the partial file is deleted
        // and writing restarts at offset zero. Any other status except 206 is treated as a refused
        // resume and fails the attempt.
        if (existingBytes > 0 && response.StatusCode == HttpStatusCode.OK)
        {
            await LogAsync("Server ignored Range. Restarting from zero.");
            existingBytes = 0;

            if (File.Exists(partialPath))
                File.Delete(partialPath);
        }
        else if (existingBytes > 0 && response.StatusCode != HttpStatusCode.PartialContent)
        {
            throw new IOException($"Server refused resume request. HTTP status: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        // When there is no partial file, a non-success status throws here instead.
        response.EnsureSuccessStatusCode();

        var responseLength = response.Content.Headers.ContentLength ?? 0;

        // This is the total used for percent. For example, with expectedBytes 0, 40,000,000
        // existing bytes and a 206 with Content-Length 60,000,000, the total is 100,000,000.
        var totalBytes = expectedBytes > 0
            ? expectedBytes
            : existingBytes + responseLength;

        await using var input = await response.Content.ReadAsStreamAsync();
        // Append mode continues after the existing bytes when resuming, and creates a fresh file
        // after the deletion on a 200 restart.
        await using var output = new FileStream(
            partialPath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read,
            bufferSize,
            useAsync: true);

        var buffer = new byte[bufferSize];

        long downloadedThisAttempt = 0;
        var sw = Stopwatch.StartNew();
        var lastProgress = DateTime.UtcNow;

        while (true)
        {
            var read = await input.ReadAsync(buffer);
            if (read <= 0) break;

            await output.WriteAsync(buffer.AsMemory(0, read));

            downloadedThisAttempt += read;

            var downloaded = existingBytes + downloadedThisAttempt;
            // Speed counts only this attempt's bytes over this attempt's time, so resumed bytes do
            // not inflate it.
            var speed = downloadedThisAttempt / Math.Max(sw.Elapsed.TotalSeconds, 0.001);

            // Reports are throttled to one every 150 ms. The report after the loop always runs, so
            // the final count is still shown.
            if ((DateTime.UtcNow - lastProgress).TotalMilliseconds >= 150)
            {
                lastProgress = DateTime.UtcNow;

                progress?.Invoke(new PatchProgressInfo
                {
                    Stage = PatchStage.Downloading,
                    Percent = totalBytes > 0 ? downloaded * 100.0 / totalBytes : 0,
                    BytesDownloaded = downloaded,
                    TotalBytes = totalBytes,
                    SpeedBytesPerSecond = speed,
                    Message = "Downloading " + displayName
                });
            }
        }

        progress?.Invoke(new PatchProgressInfo
        {
            Stage = PatchStage.Downloading,
            Percent = totalBytes > 0 ? (existingBytes + downloadedThisAttempt) * 100.0 / totalBytes : 0,
            BytesDownloaded = existingBytes + downloadedThisAttempt,
            TotalBytes = totalBytes,
            SpeedBytesPerSecond = downloadedThisAttempt / Math.Max(sw.Elapsed.TotalSeconds, 0.001),
            Message = "Downloaded " + displayName
        });
    }

    /// <summary>
    /// Walks up from the destination's folder, checking it and up to seven ancestors for a
    /// RagConfig directory. If none exists, it creates one under the application base directory and
    /// returns that.
    /// </summary>
    private static string TryFindRagConfigFolder(string destinationPath)
    {
        var current = Path.GetDirectoryName(destinationPath) ?? AppContext.BaseDirectory;
        for (var i = 0; i < 8; i++)
        {
            var candidate = Path.Combine(current, "RagConfig");
            if (Directory.Exists(candidate)) return candidate;
            var parent = Directory.GetParent(current);
            if (parent is null) break;
            current = parent.FullName;
        }

        var fallback = Path.Combine(AppContext.BaseDirectory, "RagConfig");
        Directory.CreateDirectory(fallback);
        return fallback;
    }

    private async Task LogAsync(string line)
    {
        if (string.IsNullOrWhiteSpace(_logPath)) return;
        // Entries are stamped with local time, one line per call, appended to the file.
        var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}";
        await File.AppendAllTextAsync(_logPath, entry);
    }
}

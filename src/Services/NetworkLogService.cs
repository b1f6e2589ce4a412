/*
 * Appends timestamped, phase-tagged lines to network.log in a RagConfig folder beside the
 * application binaries. Asynchronous and blocking variants share the same path and line format.
 */
using WellaVan.Models;
using System.IO;

namespace WellaVan.Services;

public static class NetworkLogService
{
    private const string NetworkLogFileName = "network.log";

    public static async Task WriteAsync(LauncherConfig config, string phase, string message)
    {
        try
        {
            // The path comes from AppContext.BaseDirectory rather than from the root passed to
            // installers, so every call writes to the same file.
            var configDir = Path.Combine(AppContext.BaseDirectory, "RagConfig");
            Directory.CreateDirectory(configDir);
            var logPath = Path.Combine(configDir, NetworkLogFileName);
            // Each line holds the local time to the second, the phase in brackets and the message.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{phase}] {message}{Environment.NewLine}";
            await File.AppendAllTextAsync(logPath, line);
        }
        catch
        {
            // Logging must never break update/repair flow.
        }
    }

    public static void Write(LauncherConfig config, string phase, string message)
    {
        try
        {
            var configDir = Path.Combine(AppContext.BaseDirectory, "RagConfig");
            Directory.CreateDirectory(configDir);
            var logPath = Path.Combine(configDir, NetworkLogFileName);
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{phase}] {message}{Environment.NewLine}";
            File.AppendAllText(logPath, line);
        }
        catch
        {
            // Logging must never break update/repair flow.
        }
    }
}

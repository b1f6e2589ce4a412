using System.Security.Cryptography;
using System.Text;
using WellaVan.Models;
using WellaVan.Services;

namespace WellaVan.Tests;

public class RepairAndLauncherUpdateTests
{
    [Fact]
    public async Task RepairAsync_WritesServedFilesUnderRoot()
    {
        using var server = new FileServer();
        server.Add("repair/data/sub/a.txt", Encoding.UTF8.GetBytes("fresh a"));
        var root = FileServer.NewFolder();

        var result = await new RepairService(server.Config()).RepairAsync(root, new[] { @"data\sub\a.txt" }, null);

        Assert.Equal(new[] { "data/sub/a.txt" }, result.RepairedFiles);
        Assert.Equal("fresh a", await File.ReadAllTextAsync(Path.Combine(root, "data", "sub", "a.txt")));
    }

    [Fact]
    public async Task RepairAsync_SkipsProtectedFilesAndReportsFailuresWhileRepairingOthers()
    {
        using var server = new FileServer();
        server.Add("repair/b.txt", Encoding.UTF8.GetBytes("fresh b"));
        server.Add("outside.txt", Encoding.UTF8.GetBytes("outside"));
        var root = Path.Combine(FileServer.NewFolder(), "game");

        var result = await new RepairService(server.Config()).RepairAsync(root,
            new[] { "RagConfig/patch_version.json", "old.log", "WellaVan.exe", "missing.txt", "../outside.txt", "/b.txt" }, null);

        Assert.Equal(3, result.RequestedFiles);
        Assert.Equal(new[] { "b.txt" }, result.RepairedFiles);
        Assert.Equal(new[] { "missing.txt", "../outside.txt" }, result.FailedFiles);
        Assert.False(File.Exists(Path.Combine(root, "..", "outside.txt")));
    }

    [Fact]
    public async Task DownloadLauncherUpdate_WritesUpdaterScriptThatRecordsTargetVersion()
    {
        var root = Path.Combine(FileServer.NewFolder(), "Spieler ö");

        var script = await File.ReadAllTextAsync(await DownloadLauncherUpdateAsync(root, FileServer.Zip("WellaVan.exe"), sha256: null));

        Assert.Contains("set \"ROOT=" + root + "\"", script);
        Assert.Contains("echo {\"Version\":\"7\"}>\"%ROOT%\\RagConfig\\launcher-version.json\"", script);
    }

    [Theory]
    [InlineData("Other.exe", null)]
    [InlineData("WellaVan.exe", "0000")]
    public async Task DownloadLauncherUpdate_RefusesPackageWithoutLauncherOrWithWrongHash(string entry, string? sha256)
    {
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => DownloadLauncherUpdateAsync(FileServer.NewFolder(), FileServer.Zip(entry), sha256));
    }

    private static async Task<string> DownloadLauncherUpdateAsync(string root, byte[] zip, string? sha256)
    {
        using var server = new FileServer();
        server.Add("launcher/WellaVan-7.zip", zip);
        var update = new PatchEntry
        {
            Version = "7",
            File = "WellaVan-7.zip",
            Sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(zip)),
            SizeBytes = zip.Length
        };

        return await new LauncherSelfUpdateService(server.Config()).DownloadLauncherUpdateAsync(root, update, "7", null);
    }
}

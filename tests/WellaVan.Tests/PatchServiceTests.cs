using System.Security.Cryptography;
using System.Text;
using WellaVan.Models;
using WellaVan.Services;

namespace WellaVan.Tests;

public class PatchServiceTests
{
    [Fact]
    public async Task DownloadManifest_PrefersVersionNormalizesPathsAndLogs()
    {
        using var server = new FileServer();
        server.Add("manifest.json", Encoding.UTF8.GetBytes("""
            { "LatestVersion": "1", "Version": "2",
              "Patches": [ { "FromVersion": "1", "Version": "2", "File": "sub\\p2.zip" } ] }
            """));

        var manifest = await new HttpPatchService(server.Config()).DownloadManifestAsync();

        Assert.Equal("2", manifest.LatestVersion);
        Assert.Equal("sub/p2.zip", manifest.Patches[0].File);
        var log = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "RagConfig", "network.log"));
        Assert.Contains("Downloading manifest: " + server.BaseUrl + "manifest.json", log);
    }

    [Theory]
    [InlineData("""{ "LatestVersion": "" }""")]
    [InlineData("""{ "Version": "2", "Patches": [ { "FromVersion": "1", "Version": "2" } ] }""")]
    public async Task DownloadManifest_InvalidManifestThrows(string json)
    {
        using var server = new FileServer();
        server.Add("manifest.json", Encoding.UTF8.GetBytes(json));

        await Assert.ThrowsAsync<InvalidOperationException>(() => new HttpPatchService(server.Config()).DownloadManifestAsync());
    }

    [Fact]
    public async Task DownloadAndApplyPatch_InstallsZipUnderRoot()
    {
        var root = await ApplyPatchAsync("test-apply", FileServer.Zip("data/sub/file.txt"), sha256: null);

        Assert.Equal("content of data/sub/file.txt", await File.ReadAllTextAsync(Path.Combine(root, "data", "sub", "file.txt")));
        Assert.Contains("Installing patch test-apply", await File.ReadAllTextAsync(Path.Combine(root, "RagConfig", "patch-apply.log")));
    }

    [Theory]
    [InlineData("test-wrong-hash", "data/file.txt", "0000")]
    [InlineData("test-no-hash", "data/file.txt", "")]
    [InlineData("test-unsafe-entry", "../x", null)]
    public async Task DownloadAndApplyPatch_RefusesBadPatchAndInstallsNothing(string version, string entry, string? sha256)
    {
        var root = Path.Combine(FileServer.NewFolder(), "game");

        await Assert.ThrowsAsync<InvalidOperationException>(() => ApplyPatchAsync(version, FileServer.Zip(entry), sha256, root));

        Assert.False(File.Exists(Path.Combine(root, "data", "file.txt")));
        Assert.False(File.Exists(Path.Combine(root, "..", "x")));
    }

    private static async Task<string> ApplyPatchAsync(string version, byte[] zip, string? sha256, string? root = null)
    {
        using var server = new FileServer();
        server.Add("patches/" + version + ".zip", zip);
        root ??= FileServer.NewFolder();
        var patch = new PatchEntry
        {
            FromVersion = "0",
            Version = version,
            File = version + ".zip",
            Sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(zip)),
            SizeBytes = zip.Length
        };

        await new HttpPatchService(server.Config()).DownloadAndApplyPatchAsync(patch, root, null);
        return root;
    }
}

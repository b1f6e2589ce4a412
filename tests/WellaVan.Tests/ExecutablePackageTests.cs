using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using WellaVan.Models;
using WellaVan.Services;

namespace WellaVan.Tests;

public class ExecutablePackageTests
{
    private static readonly byte[] Original = Encoding.UTF8.GetBytes("MZ new game executable");

    [Fact]
    public async Task DownloadAndApply_JoinsDecodesAndReplacesTarget()
    {
        var (root, stages) = await ApplyAsync(fault: null);

        Assert.Equal(Original, await File.ReadAllBytesAsync(Path.Combine(root, "bin", "Game.exe")));
        Assert.False(File.Exists(Path.Combine(root, "bin", "Game.exe.bak")));
        Assert.Equal(new[] { PatchStage.Preparing, PatchStage.Downloading, PatchStage.Verifying, PatchStage.Installing, PatchStage.Completed },
            stages.Distinct());
    }

    [Theory]
    [InlineData("wrong-sha256")]
    [InlineData("no-magic")]
    [InlineData("blocked-process")]
    [InlineData("outside-root")]
    public async Task DownloadAndApply_RefusedPackageLeavesOldFile(string fault)
    {
        var root = FileServer.NewFolder();

        await Assert.ThrowsAsync<InvalidOperationException>(() => ApplyAsync(fault, root));

        Assert.Equal("old", await File.ReadAllTextAsync(Path.Combine(root, "bin", "Game.exe")));
        Assert.False(Directory.Exists(root + "-outside"));
    }

    private static async Task<(string Root, List<PatchStage> Stages)> ApplyAsync(string? fault, string? root = null)
    {
        root ??= FileServer.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        await File.WriteAllTextAsync(Path.Combine(root, "bin", "Game.exe"), "old");

        using var server = new FileServer();
        var config = server.Config();
        config.ExecutablePackageKey = "test-key";
        if (fault == "blocked-process")
            config.BlockedProcessNames = new() { Process.GetCurrentProcess().ProcessName };

        var key = Encoding.UTF8.GetBytes(config.ExecutablePackageKey);
        var packed = Encoding.UTF8.GetBytes(fault == "no-magic" ? "NOTMAGIC" : config.ExecutablePackageMagic)
            .Concat(Original.Select((b, i) => (byte)(b ^ key[i % key.Length]))).ToArray();
        server.Add("exepack/game/a.b64", Encoding.ASCII.GetBytes(Convert.ToBase64String(packed[..10]) + "\n"));
        server.Add("exepack/game/b.b64", Encoding.ASCII.GetBytes(Convert.ToBase64String(packed[10..])));

        var package = new ExecutablePackageEntry
        {
            Version = "2",
            TargetPath = fault == "outside-root" ? "../" + Path.GetFileName(root) + "-outside/Game.exe" : "bin/Game.exe",
            Folder = "game",
            Sha256 = fault == "wrong-sha256" ? new string('0', 64) : Convert.ToHexString(SHA256.HashData(Original)),
            Parts = new() { "a.b64", "b.b64" }
        };

        var stages = new List<PatchStage>();
        await new HttpPatchService(config).DownloadAndApplyExecutablePackageAsync(package, root, p => stages.Add(p.Stage));
        return (root, stages);
    }
}

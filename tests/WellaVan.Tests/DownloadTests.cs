using System.Text;
using WellaVan.Services;

namespace WellaVan.Tests;

public class DownloadTests
{
    private static readonly byte[] Served = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 300).Select(i => i + ",")));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DownloadAsync_ResumesPartialFileOrRestartsWhenRangeIsIgnored(bool honourRange)
    {
        using var server = new FileServer { HonourRange = honourRange };
        server.Add("patches/big.bin", Served);
        var destination = Path.Combine(FileServer.NewFolder(), "big.bin");
        await File.WriteAllBytesAsync(destination + ".download", Served[..400]);

        await new ResumableDownloadService(server.Config()).DownloadAsync(server.BaseUrl + "patches/big.bin", destination, Served.Length, "big.bin", null);

        Assert.Equal("bytes=400-", server.LastRange);
        Assert.Equal(Served, await File.ReadAllBytesAsync(destination));
        Assert.False(File.Exists(destination + ".download"));
    }

    [Fact]
    public async Task DownloadAsync_DiscardsPartialFileNoShorterThanExpected()
    {
        using var server = new FileServer { HonourRange = true };
        server.Add("patches/big.bin", Served);
        var destination = Path.Combine(FileServer.NewFolder(), "big.bin");
        await File.WriteAllBytesAsync(destination + ".download", [.. Served, .. Served]);

        await new ResumableDownloadService(server.Config()).DownloadAsync(server.BaseUrl + "patches/big.bin", destination, Served.Length, "big.bin", null);

        Assert.Null(server.LastRange);
        Assert.Equal(Served, await File.ReadAllBytesAsync(destination));
    }

    [Fact]
    public async Task DownloadAsync_SizeMismatchFailsAfterMaxRetries()
    {
        using var server = new FileServer { HonourRange = true };
        server.Add("patches/big.bin", Served);
        var config = server.Config();
        config.DownloadMaxRetries = 2;
        config.DownloadRetryDelaySeconds = 1;

        var error = await Assert.ThrowsAsync<IOException>(() => new ResumableDownloadService(config).DownloadAsync(
            server.BaseUrl + "patches/big.bin", Path.Combine(FileServer.NewFolder(), "big.bin"), Served.Length + 1, "big.bin", null));

        Assert.StartsWith("Download failed after 2 attempt(s): big.bin", error.Message);
        Assert.Equal($"bytes={Served.Length}-", server.LastRange);
    }

    [Fact]
    public void GetPatchSources_PutsBaseUrlFirstAndDropsBlanksAndRepeats()
    {
        var config = new Models.LauncherConfig
        {
            PatchBaseUrl = "http://127.0.0.1:1/patcher//",
            PatchMirrors = new() { " ", "http://127.0.0.1:2/mirror", "HTTP://127.0.0.1:1/PATCHER/", "http://127.0.0.1:2/mirror/" }
        };

        Assert.Equal(new[] { "http://127.0.0.1:1/patcher/", "http://127.0.0.1:2/mirror/" }, MirrorService.GetPatchSources(config));
    }
}

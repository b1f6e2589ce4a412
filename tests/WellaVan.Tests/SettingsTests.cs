using WellaVan.Models;

namespace WellaVan.Tests;

public class SettingsTests
{
    [Fact]
    public async Task LoadAsync_ReadsPropertiesOfBothPartsAndKeepsDefaults()
    {
        var path = Path.Combine(FileServer.NewFolder(), "launcher.config.json");
        await File.WriteAllTextAsync(path, """
            {
              // a comment, as the launcher's own file may have
              "serverName": "Test server",
              "PatchBaseUrl": "http://127.0.0.1:9/",
              "DownloadMaxRetries": 2
            }
            """);

        var config = await LauncherConfig.LoadAsync(path);

        Assert.Equal("Test server", config.ServerName);
        Assert.Equal("http://127.0.0.1:9/", config.PatchBaseUrl);
        Assert.Equal(2, config.DownloadMaxRetries);
        Assert.Equal("download-error.log", config.DownloadLogFile);
    }

    [Fact]
    public async Task LoadAsync_MissingFileThrows()
    {
        await Assert.ThrowsAsync<FileNotFoundException>(
            () => LauncherConfig.LoadAsync(Path.Combine(FileServer.NewFolder(), "launcher.config.json")));
    }

    [Fact]
    public void Load_FindsConfigInProgramFolder()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher.config.json");
        File.WriteAllText(path, """{ "ManifestFile": "found.json" }""");
        try
        {
            Assert.Equal("found.json", LauncherConfig.Load().ManifestFile);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task LocalVersion_MissingFileIsCreatedWithDefaultAndSavedVersionLoadsBack()
    {
        var path = Path.Combine(FileServer.NewFolder(), "RagConfig", "patch_version.json");

        var fresh = await LocalVersion.LoadAsync(path);
        Assert.Equal(new LocalVersion().Version, fresh.Version);
        Assert.True(File.Exists(path));

        await new LocalVersion { Version = "200" }.SaveAsync(path);
        Assert.Equal("200", (await LocalVersion.LoadAsync(path)).Version);
    }
}

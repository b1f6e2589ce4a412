/*
 * Downloads the manifest, patch ZIPs and executable packages from the configured patch base URL
 * and hands them to installers. DownloadManifestAsync fetches manifest.json, normalizes its fields
 * and checks the basics before callers choose entries from it. DownloadAndApplyPatchAsync
 * downloads one ZIP to the temp folder, verifies its hash and passes it to SafePatchInstaller.
 * DownloadAndApplyExecutablePackageAsync joins a package's parts, decodes them with
 * ExecutablePackageCodec, checks the hash and installs the result through
 * ExecutablePackageInstaller. Progress moves through Preparing, Verifying, Installing (packages
 * only) and Completed, and each phase goes to the network log.
 */
using WellaVan.Models;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace WellaVan.Services;

public sealed class HttpPatchService
{
    private readonly LauncherConfig _config;
    private readonly HttpClient _httpClient;

    public HttpPatchService(LauncherConfig config)
    {
        _config = config;
        // In the code here this client serves only the manifest request; file downloads go through
        // ResumableDownloadService.
        var handler = new HttpClientHandler
        {
            UseProxy = false,
            Proxy = null,
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = true
        };

        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(60)
        };
    }

    public async Task DownloadAndApplyExecutablePackageAsync(
        ExecutablePackageEntry package,
        string root,
        Action<PatchProgressInfo>? progress)
    {
        // A new, uniquely named temp folder holds the parts, the joined package and the decoded
        // file. The finally block deletes it whether the install succeeds or fails.
        var tempFolder = Directory.CreateTempSubdirectory("rendavio-exepack-").FullName;
        // Example: ExecutablePackagesFolder "exe/" and package Folder "/v2/" give "exe/v2". With
        // no package folder, the configured folder is used as is.
        var folder = string.IsNullOrWhiteSpace(package.Folder)
            ? _config.ExecutablePackagesFolder
            : _config.ExecutablePackagesFolder.TrimEnd('/') + "/" + package.Folder.Trim('/');

        await NetworkLogService.WriteAsync(_config, "ExecutablePackage", $"Executable package download/apply starting. Version={package.Version}, TargetPath={package.TargetPath}, Folder={folder}, Parts={package.Parts.Count}");
        progress?.Invoke(new PatchProgressInfo { Stage = PatchStage.Preparing, Message = "Preparing " + package.TargetPath });

        try
        {
            var packedPath = Path.Combine(tempFolder, "package" + _config.WrappedExecutableExtension);
            // Parts are appended in manifest order into one packed file, and that file is closed
            // before decoding reads it.
            await using (var packed = File.Create(packedPath))
            {
                for (var i = 0; i < package.Parts.Count; i++)
                {
                    var partPath = Path.Combine(tempFolder, "part" + i);
                    // Each part is downloaded with an expected size of 0, and its part name is
                    // used as the progress label.
                    await DownloadFileAsync(BuildUrl(folder + "/" + package.Parts[i]), partPath, 0, progress, package.Parts[i]);

                    // Base64 parts are read as text and converted to bytes before appending; other
                    // parts are appended as raw bytes.
                    var piece = package.PartsAreBase64Text
                        ? Convert.FromBase64String(await File.ReadAllTextAsync(partPath))
                        : await File.ReadAllBytesAsync(partPath);
                    await packed.WriteAsync(piece);
                }
            }

            progress?.Invoke(new PatchProgressInfo
            {
                Stage = PatchStage.Verifying,
                Percent = 100,
                Message = "Verifying " + package.TargetPath
            });

            var decodedPath = Path.Combine(tempFolder, "decoded");
            await ExecutablePackageCodec.DecodeFileAsync(packedPath, decodedPath, _config);

            // A hash counts as present only if it is non-blank and does not contain the text
            // PUT_SHA256. With RequirePatchSha256 set, an absent hash aborts; otherwise
            // verification is skipped.
            var hasSha256 = !string.IsNullOrWhiteSpace(package.Sha256) && !package.Sha256.Contains("PUT_SHA256", StringComparison.OrdinalIgnoreCase);
            if (_config.RequirePatchSha256 && !hasSha256)
                throw new InvalidOperationException($"Executable package {package.TargetPath} is missing a valid SHA256 hash in manifest.json.");

            // The hash is taken over the decoded file, not the downloaded parts, and compared
            // without regard to case.
            if (hasSha256 && !(await HashHelper.Sha256FileAsync(decodedPath)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Executable package hash mismatch: {package.TargetPath}");

            progress?.Invoke(new PatchProgressInfo
            {
                Stage = PatchStage.Installing,
                Percent = 100,
                Message = "Installing " + package.TargetPath
            });
            await new ExecutablePackageInstaller(_config, root).InstallDecodedAsync(decodedPath, package.TargetPath);
        }
        finally
        {
            // Cleanup also runs when decoding, verification or installation throws, and the
            // exception then propagates.
            Directory.Delete(tempFolder, recursive: true);
        }

        progress?.Invoke(new PatchProgressInfo
        {
            Stage = PatchStage.Completed,
            Percent = 100,
            Message = "Executable package " + package.TargetPath + " installed."
        });
        await NetworkLogService.WriteAsync(_config, "ExecutablePackage", "Executable package installed successfully: " + package.TargetPath);
    }

    public async Task<ServerManifest> DownloadManifestAsync()
    {
        var url = BuildUrl(_config.ManifestFile);
        await NetworkLogService.WriteAsync(_config, "Manifest", "Downloading manifest: " + url);

        var json = await _httpClient.GetStringAsync(url);
        await NetworkLogService.WriteAsync(_config, "Manifest", $"Manifest downloaded. Bytes={json.Length}");

        // A JSON literal null deserializes to null and is rejected here; malformed JSON throws
        // from the serializer.
        var manifest = JsonSerializer.Deserialize<ServerManifest>(json, JsonOptions.Default)
                       ?? throw new InvalidOperationException("Invalid manifest.json.");

        // Normalization runs before validation, so null fields have already become trimmed or
        // empty values when they are checked.
        NormalizeManifest(manifest);
        ValidateManifestBasics(manifest);

        await NetworkLogService.WriteAsync(_config, "Manifest",
            $"Manifest parsed. LatestVersion={manifest.LatestVersion}, Patches={manifest.Patches.Count}, LauncherVersion={manifest.LauncherVersion}");

        return manifest;
    }

    private static void NormalizeManifest(ServerManifest manifest)
    {
        // A non-blank Version overrides LatestVersion, and both then hold the same trimmed value.
        // For example, Version " 1.4 " with LatestVersion "1.3" makes both "1.4".
        if (!string.IsNullOrWhiteSpace(manifest.Version))
            manifest.LatestVersion = manifest.Version.Trim();

        manifest.LatestVersion = (manifest.LatestVersion ?? string.Empty).Trim();
        manifest.Version = manifest.LatestVersion;
        manifest.LauncherVersion = (manifest.LauncherVersion ?? string.Empty).Trim();

        // Null lists become empty so later code can iterate and count them without null checks.
        manifest.Patches ??= new List<PatchEntry>();
        manifest.ExecutablePackages ??= new List<ExecutablePackageEntry>();
        manifest.PatchNotes ??= new List<string>();

        foreach (var patch in manifest.Patches)
        {
            patch.FromVersion = (patch.FromVersion ?? string.Empty).Trim();
            patch.Version = (patch.Version ?? string.Empty).Trim();
            // Backslashes become forward slashes so file and target paths join consistently into
            // URLs and relative paths.
            patch.File = (patch.File ?? string.Empty).Trim().Replace('\\', '/');
            patch.Sha256 = (patch.Sha256 ?? string.Empty).Trim();
        }


        foreach (var package in manifest.ExecutablePackages)
        {
            package.FromVersion = (package.FromVersion ?? string.Empty).Trim();
            package.Version = (package.Version ?? string.Empty).Trim();
            package.TargetPath = (package.TargetPath ?? string.Empty).Trim().Replace('\\', '/');
            package.Folder = (package.Folder ?? string.Empty).Trim().Replace('\\', '/');
            package.Sha256 = (package.Sha256 ?? string.Empty).Trim();
            package.Parts ??= new List<string>();
        }

        if (manifest.LauncherUpdate is not null)
        {
            manifest.LauncherUpdate.FromVersion = (manifest.LauncherUpdate.FromVersion ?? string.Empty).Trim();
            manifest.LauncherUpdate.Version = (manifest.LauncherUpdate.Version ?? string.Empty).Trim();
            manifest.LauncherUpdate.File = (manifest.LauncherUpdate.File ?? string.Empty).Trim().Replace('\\', '/');
            manifest.LauncherUpdate.Sha256 = (manifest.LauncherUpdate.Sha256 ?? string.Empty).Trim();
        }
    }

    private static void ValidateManifestBasics(ServerManifest manifest)
    {
        // An empty LatestVersion fails, and so does a patch that names a Version but has no File.
        // Entries blank in both fields pass.
        if (string.IsNullOrWhiteSpace(manifest.LatestVersion))
        {
            throw new InvalidOperationException(
                "manifest.json is missing LatestVersion. Use the generated manifest_updated.json from the Patch Builder.");
        }

        if (manifest.Patches.Any(p => string.IsNullOrWhiteSpace(p.File) && !string.IsNullOrWhiteSpace(p.Version)))
        {
            throw new InvalidOperationException(
                "manifest.json has a patch entry with Version but no File.");
        }
    }

    public async Task DownloadAndApplyPatchAsync(PatchEntry patch, string root, Action<PatchProgressInfo>? progress)
    {
        // The temp file name depends only on the patch version, so the same version always
        // downloads to the same path.
        var tempPatch = Path.Combine(Path.GetTempPath(), "rendavio-patch-" + patch.Version + ".zip");
        // Patch files are fetched from the patches folder under the base URL.
        var url = BuildUrl("patches/" + patch.File);

        await NetworkLogService.WriteAsync(_config, "Patch", $"Patch download/apply starting. Version={patch.Version}, FromVersion={patch.FromVersion}, File={patch.File}, Url={url}, ExpectedBytes={patch.SizeBytes}");
        progress?.Invoke(new PatchProgressInfo { Stage = PatchStage.Preparing, Message = "Preparing " + patch.File });

        await DownloadFileAsync(url, tempPatch, patch.SizeBytes, progress, patch.File);

        progress?.Invoke(new PatchProgressInfo
        {
            Stage = PatchStage.Verifying,
            Percent = 100,
            Message = "Verifying " + patch.File
        });

        // This is the same hash rule used for executable packages, but it is checked over the
        // downloaded ZIP, and a verified hash is also logged.
        if (_config.RequirePatchSha256)
        {
            if (string.IsNullOrWhiteSpace(patch.Sha256) || patch.Sha256.Contains("PUT_SHA256", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Patch {patch.File} is missing a valid SHA256 hash in manifest.json.");
        }

        if (!string.IsNullOrWhiteSpace(patch.Sha256) && !patch.Sha256.Contains("PUT_SHA256", StringComparison.OrdinalIgnoreCase))
        {
            var actual = await HashHelper.Sha256FileAsync(tempPatch);
            if (!actual.Equals(patch.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Patch hash mismatch: {patch.File}");
            await NetworkLogService.WriteAsync(_config, "Patch", "Patch hash verified: " + patch.File);
        }

        var installer = new SafePatchInstaller(_config, root);
        await NetworkLogService.WriteAsync(_config, "Patch", "Installing patch ZIP: " + tempPatch);
        await installer.InstallZipAsync(tempPatch, patch.Version, progress);

        progress?.Invoke(new PatchProgressInfo
        {
            Stage = PatchStage.Completed,
            Percent = 100,
            Message = "Patch " + patch.Version + " installed."
        });
        await NetworkLogService.WriteAsync(_config, "Patch", "Patch installed successfully: " + patch.Version);
    }

    private string BuildUrl(string path)
        => _config.PatchBaseUrl.TrimEnd('/') + "/" + path.TrimStart('/');

    private async Task DownloadFileAsync(string url, string dest, long expectedBytes, Action<PatchProgressInfo>? progress, string name)
    {
        // A new ResumableDownloadService is created for every file and receives the expected size
        // and display name.
        var downloader = new ResumableDownloadService(_config);
        await downloader.DownloadAsync(url, dest, expectedBytes, name, progress);
    }
}

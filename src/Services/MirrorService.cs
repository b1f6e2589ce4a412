/*
 * Builds the ordered list of download base URLs: the main patch URL first, then each configured
 * mirror, each ending in one slash.
 */
using WellaVan.Models;

namespace WellaVan.Services;

public static class MirrorService
{
    public static IReadOnlyList<string> GetPatchSources(LauncherConfig config)
    {
        var list = new List<string>();

        if (!string.IsNullOrWhiteSpace(config.PatchBaseUrl))
            list.Add(config.PatchBaseUrl.TrimEnd('/') + "/");

        if (config.PatchMirrors is not null)
        {
            foreach (var mirror in config.PatchMirrors)
            {
                if (!string.IsNullOrWhiteSpace(mirror))
                {
                    var normalized = mirror.TrimEnd('/') + "/";
                    if (!list.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                        list.Add(normalized);
                }
            }
        }

        return list;
    }
}

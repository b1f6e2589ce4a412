/*
 * Computes the SHA-256 of a file by streaming it and returns the digest as 64 lowercase hex
 * characters.
 */
using System.IO;
using System.Security.Cryptography;

namespace WellaVan.Services;

public static class HashHelper
{
    public static async Task<string> Sha256FileAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

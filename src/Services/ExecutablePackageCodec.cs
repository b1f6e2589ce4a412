/*
 * Reads a packed file, checks that it starts with the configured magic bytes, strips them, XORs
 * the remaining bytes with the configured key and writes the result to the output path, creating
 * its folder first.
 */
using WellaVan.Models;
using System.IO;
using System.Text;

namespace WellaVan.Services;

public static class ExecutablePackageCodec
{
    public static async Task DecodeFileAsync(string packedPath, string outputPath, LauncherConfig config)
    {
        var packed = await File.ReadAllBytesAsync(packedPath);
        var magic = Encoding.UTF8.GetBytes(config.ExecutablePackageMagic);

        // The file must be longer than the magic, so a package needs at least one content byte; a
        // file of exactly the magic's length fails here.
        if (packed.Length <= magic.Length)
            throw new InvalidOperationException("Invalid executable package: file is too small.");

        for (var i = 0; i < magic.Length; i++)
        {
            if (packed[i] != magic[i])
                throw new InvalidOperationException("Invalid executable package magic header.");
        }

        var content = packed.Skip(magic.Length).ToArray();
        Xor(content, Encoding.UTF8.GetBytes(config.ExecutablePackageKey));

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        await File.WriteAllBytesAsync(outputPath, content);
    }

    private static void Xor(byte[] data, byte[] key)
    {
        if (key.Length == 0)
            throw new InvalidOperationException("ExecutablePackageKey cannot be empty.");

        // The key repeats over the data: with a 3-byte key, data index 4 uses key[4 % 3] = key[1].
        // XOR is its own inverse, so the same pass encodes and decodes.
        for (var i = 0; i < data.Length; i++)
            data[i] ^= key[i % key.Length];
    }
}

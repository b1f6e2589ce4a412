using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using WellaVan.Models;

// The services append to logs beside the program and download to fixed temporary names.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WellaVan.Tests;

/// <summary>Serves a temporary folder over HTTP on 127.0.0.1, as the patch server does.</summary>
public sealed class FileServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Root { get; } = NewFolder();
    public string BaseUrl { get; }
    public bool HonourRange { get; set; }
    public string? LastRange { get; private set; }

    public FileServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public LauncherConfig Config() => new() { PatchBaseUrl = BaseUrl, DownloadMaxRetries = 1 };

    public void Add(string relative, byte[] content)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("wellavan-test-").FullName;

    public static byte[] Zip(params string[] entryNames)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var name in entryNames)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write("content of " + name);
            }
        }
        return memory.ToArray();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            var content = await File.ReadAllBytesAsync(path);
            LastRange = context.Request.Headers["Range"];
            if (HonourRange && LastRange is not null)
            {
                var from = int.Parse(LastRange["bytes=".Length..].TrimEnd('-'));
                if (from >= content.Length)
                {
                    context.Response.StatusCode = 416;
                    context.Response.Close();
                    continue;
                }
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", $"bytes {from}-{content.Length - 1}/{content.Length}");
                content = content[from..];
            }

            context.Response.ContentLength64 = content.Length;
            await context.Response.OutputStream.WriteAsync(content);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(Root, recursive: true);
    }
}

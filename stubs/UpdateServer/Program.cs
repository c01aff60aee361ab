// Stand-in for the update server, which can't be had here. Usage: UpdateServer.exe FOLDER PORT VERSION.
// At start it builds the manifest from FOLDER's files as they are then, as a publisher's release
// step would, and serves it on http://127.0.0.1:PORT/downloads/client/manifest.json; each file is
// served from disk as it is when asked, at /downloads/client/files/<escaped path>. One line per
// request goes to stdout.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Quaravio.Updater.Stubs;

internal static class Program
{
    private const string Base = "/downloads/client/";
    private const string FilesBase = Base + "files/";

    private static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]);
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(root.Length + 1).Replace('\\', '/'))
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => new { path = p, size = new FileInfo(Path.Combine(root, p)).Length, sha256 = Sha256(Path.Combine(root, p)) })
            .ToList();
        byte[] manifest = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { version = args[2], files }));
        var published = new HashSet<string>(files.Select(f => f.path));

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[1]}/");
        listener.Start();
        Console.WriteLine($"Serving {root} as {args[2]} ({files.Count} files) at http://127.0.0.1:{args[1]}{Base}");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            Task.Run(() => Serve(context, root, manifest, published));
        }
    }

    private static void Serve(HttpListenerContext context, string root, byte[] manifest, HashSet<string> published)
    {
        HttpListenerResponse response = context.Response;
        string path = context.Request.Url!.AbsolutePath;
        string file = path.StartsWith(FilesBase) ? Uri.UnescapeDataString(path.Substring(FilesBase.Length)) : "";
        string full = Path.Combine(root, file);
        try
        {
            if (path == Base + "manifest.json")
            {
                response.ContentType = "application/json";
                response.ContentLength64 = manifest.Length;
                response.OutputStream.Write(manifest, 0, manifest.Length);
            }
            else if (published.Contains(file) && File.Exists(full))
            {
                using var input = File.OpenRead(full);
                response.ContentLength64 = input.Length;
                input.CopyTo(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
            }
            Console.WriteLine($"{context.Request.HttpMethod} {path} {response.StatusCode}");
            response.Close();
        }
        catch (Exception e)
        {
            // A client that cancels a download drops the connection mid-body.
            Console.WriteLine($"{context.Request.HttpMethod} {path} aborted: {e.Message}");
            response.Abort();
        }
    }

    private static string Sha256(string file)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(file);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
}

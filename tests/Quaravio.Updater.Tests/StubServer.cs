using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Quaravio.Updater.Tests;

/// <summary>
/// The update server's stand-in (stubs/UpdateServer) as its own process on a free loopback port,
/// with PELRENO_URL pointing the updater at it.
/// </summary>
internal sealed class StubServer : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _requests = new();

    public StubServer(string folder, string version)
    {
        int port = FreePort();
        string exe = Path.Combine(Ui.BuildDir, "UpdateServer.exe");
        _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{folder}\" {port} {version}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Its first line says that it listens.
        Assert.StartsWith("Serving", _process.StandardOutput.ReadLine());
        Task.Run(() =>
        {
            string? line;
            while ((line = _process.StandardOutput.ReadLine()) is not null)
                lock (_requests) _requests.Add(line);
        });
        Environment.SetEnvironmentVariable("PELRENO_URL", $"http://127.0.0.1:{port}");
    }

    /// <summary>The files served so far, by their escaped paths.</summary>
    public string[] Downloads
    {
        get
        {
            lock (_requests)
                return _requests.Where(r => r.Contains("/files/")).Select(r => r.Split(' ')[1]).OrderBy(p => p).ToArray();
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PELRENO_URL", null);
        _process.Kill();
        _process.Dispose();
    }
}

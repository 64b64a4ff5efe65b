// Stand-in: a CRL distribution point on loopback, for tests. It serves the files of one folder over
// HTTP GET on 127.0.0.1, as a PKI's web server publishes its CRLs.
using System.Net;
using System.Net.Sockets;

namespace Garrarix.Pdf.Stubs;

/// <summary>Serves the files of a folder on 127.0.0.1; a missing file is a 404.</summary>
public sealed class LoopbackFileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly Task _serving;

    public LoopbackFileServer(string folder)
    {
        _folder = folder;
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    /// <summary>The port the server listens on.</summary>
    public int Port { get; }

    /// <summary>The address of a file of the folder.</summary>
    public Uri UrlOf(string file) => new($"http://127.0.0.1:{Port}/{file}");

    public void Dispose()
    {
        _listener.Close();
        try { _serving.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    /// <summary>A free port on loopback.</summary>
    public static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }

            string path = Path.Combine(_folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
            if (File.Exists(path))
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }
}

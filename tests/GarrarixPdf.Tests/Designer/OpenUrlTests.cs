using System.Net;
using System.Net.Sockets;
using System.Text;
using Garrarix.Pdf.Designer.Services;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Opening a template from a web address: the loader the designer's start hands the main view model,
/// against a server on this machine.</summary>
public sealed class OpenUrlTests : IDisposable
{
    private const string Template = "<?xml version=\"1.0\"?>\n<document xmlns=\"urn:garrarix:pdf:template:1\"><flow><text>Hello</text></flow></document>\n";

    private readonly HttpListener listener = new();
    private readonly string root;
    private readonly CancellationTokenSource stop = new();

    public OpenUrlTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        root = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(root);
        listener.Start();
        _ = ServeAsync();
    }

    /// <summary>Answers each request by its path: a template, a missing file, or a body past the cap sent without a length.</summary>
    private async Task ServeAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                return;
            }
            var response = context.Response;
            try
            {
                switch (context.Request.Url!.AbsolutePath)
                {
                    case "/templates/My%20Letter.axt":
                    case "/templates/My Letter.axt":
                        var bytes = Encoding.UTF8.GetBytes(Template);
                        response.ContentLength64 = bytes.Length;
                        await response.OutputStream.WriteAsync(bytes);
                        break;
                    case "/huge.axt":
                        response.SendChunked = true;
                        var block = new byte[1024 * 1024];
                        for (long sent = 0; sent <= HttpTemplateLoader.MaxBytes; sent += block.Length)
                        {
                            await response.OutputStream.WriteAsync(block);
                        }
                        break;
                    default:
                        response.StatusCode = 404;
                        break;
                }
                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
            {
                // The client stopped reading (the oversized body); nothing more to send.
            }
        }
    }

    [Fact]
    public async Task A_template_at_an_address_opens_with_its_name_and_folder()
    {
        var file = await new HttpTemplateLoader().LoadAsync(new Uri(root + "templates/My%20Letter.axt"));

        Assert.Equal("My Letter.axt", file.Name);
        Assert.Equal(Template, Encoding.UTF8.GetString(file.Content));
        Assert.Equal(root + "templates", file.Folder);
        Assert.Null(file.Bookmark);
    }

    [Fact]
    public async Task A_missing_file_is_reported_with_the_servers_answer()
    {
        var error = await Assert.ThrowsAsync<IOException>(() => new HttpTemplateLoader().LoadAsync(new Uri(root + "gone.axt")));

        Assert.Contains("404 (not found)", error.Message);
    }

    [Fact]
    public async Task Only_web_addresses_are_read()
    {
        await Assert.ThrowsAsync<IOException>(() => new HttpTemplateLoader().LoadAsync(new Uri("file:///etc/hostname")));
        await Assert.ThrowsAsync<IOException>(() => new HttpTemplateLoader().LoadAsync(new Uri("/relative.axt", UriKind.Relative)));
    }

    [Fact]
    public async Task A_body_past_the_cap_is_refused_even_without_a_declared_length()
    {
        await Assert.ThrowsAsync<FileTooLargeException>(() => new HttpTemplateLoader().LoadAsync(new Uri(root + "huge.axt")));
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Close();
    }
}

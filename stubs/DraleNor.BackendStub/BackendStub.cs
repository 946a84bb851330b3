// STAND-IN: this is not the DraleNor backend. It is a small local replacement that the tests start
// in-process and that also runs alone (dotnet run --project stubs/DraleNor.BackendStub -- --port
// 5080 --releases DIR). Every licensed request (licence activation, validation, deactivation,
// tickets, engine metadata, learning upload) is refused with 403 invalid_license. Given a folder of
// installers named with their versions (DraleNor-Setup-1.2.0.exe), it serves the newest one's
// release metadata (size and SHA-256 computed here, notes from a .txt file of the same name) and
// the file itself.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraleNor.BackendStub;

public sealed class BackendStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _releases;

    private BackendStub(int port, string? releases)
    {
        _releases = releases;
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    /// <summary>
    /// Listens on 127.0.0.1 at the given port, or at a free one when the port is 0.
    /// </summary>
    public static BackendStub Start(int port = 0, string? releasesFolder = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        return new BackendStub(port, releasesFolder);
    }

    public static void Main(string[] args)
    {
        string? Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
        using var stub = Start(int.TryParse(Option("--port"), out var port) ? port : 0, Option("--releases"));
        Console.WriteLine($"DraleNor backend stand-in listening on {stub.BaseAddress} (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            try
            {
                await RespondAsync(context);
            }
            catch (Exception exception) when (exception is HttpListenerException or IOException)
            {
            }
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.Trim('/');
        var response = context.Response;
        if (path == "api/v1/dralenor/application-update")
        {
            if (NewestRelease() is not { } release)
            {
                await WriteJsonAsync(response, 404, new { success = false, error = "No release is published." });
                return;
            }

            var bytes = await File.ReadAllBytesAsync(release.Path);
            var notes = Path.ChangeExtension(release.Path, ".txt");
            await WriteJsonAsync(response, 200, new Dictionary<string, object?>
            {
                ["success"] = true,
                ["latest_version"] = release.Version.ToString(),
                ["download_url"] = new Uri(BaseAddress, "downloads/" + Uri.EscapeDataString(Path.GetFileName(release.Path))).ToString(),
                ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                ["installer_size"] = bytes.LongLength,
                ["release_notes"] = File.Exists(notes) ? await File.ReadAllTextAsync(notes) : "",
                ["published_at"] = File.GetLastWriteTimeUtc(release.Path),
            });
            return;
        }

        if (path.StartsWith("downloads/", StringComparison.Ordinal) && _releases is not null)
        {
            var file = Path.Combine(_releases, Path.GetFileName(Uri.UnescapeDataString(path["downloads/".Length..])));
            if (File.Exists(file))
            {
                var bytes = await File.ReadAllBytesAsync(file);
                response.ContentLength64 = bytes.LongLength;
                await response.OutputStream.WriteAsync(bytes);
                response.Close();
                return;
            }
        }

        if (path.StartsWith("api/v1/dralenor/", StringComparison.Ordinal))
        {
            await WriteJsonAsync(response, 403, new { success = false, valid = false, code = "invalid_license", error = "invalid_license", message = "" });
            return;
        }

        await WriteJsonAsync(response, 404, new { success = false, error = "Not found." });
    }

    private (string Path, Version Version)? NewestRelease()
    {
        if (_releases is null || !Directory.Exists(_releases)) return null;
        return Directory.GetFiles(_releases, "*.exe")
            .Select(file => (Path: file, Match: Regex.Match(Path.GetFileNameWithoutExtension(file), @"(\d+(?:\.\d+){1,3})$")))
            .Where(item => item.Match.Success)
            .Select(item => (item.Path, Version: Version.Parse(item.Match.Value)))
            .OrderByDescending(item => item.Version)
            .Select(item => ((string, Version)?)item)
            .FirstOrDefault();
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }
}

// Stand-in for the publisher's site, which Weltero reaches for bug reports and updates. It runs on
// 127.0.0.1 for the tests (WELTERO_BUGREPORT_URL and WELTERO_UPDATE_URL point Weltero at it):
//  - POST /api/bug checks a report as the site does (message too short: 400 message_trop_court;
//    contact that is not an e-mail: 400 email_invalide; past a few reports an hour from one
//    address: 429) and keeps the reports it accepts;
//  - GET /updates/NAME serves the file NAME of a folder (the update feed and its installer).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Weltero.Stubs;

public sealed class Site : IDisposable
{
    public const int ReportsPerHour = 5;

    private readonly HttpListener listener = new();
    private readonly string folder;
    private readonly Dictionary<string, List<DateTime>> recent = [];

    /// <summary>Les signalements acceptés, tels qu'ils sont arrivés.</summary>
    public List<JsonElement> Reports { get; } = [];

    /// <summary>http://127.0.0.1:port/</summary>
    public string Url { get; }

    public Site(string updatesFolder)
    {
        folder = updatesFolder;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            try { await HandleAsync(context); }
            catch { context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "POST" && path == "/api/bug")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var (status, answer) = Report(request.RemoteEndPoint.Address.ToString(), await reader.ReadToEndAsync());
            await AnswerAsync(context.Response, status, Encoding.UTF8.GetBytes(answer), "application/json");
            return;
        }
        var file = Path.Combine(folder, Path.GetFileName(path));
        if (request.HttpMethod == "GET" && path.StartsWith("/updates/") && File.Exists(file))
            await AnswerAsync(context.Response, 200, await File.ReadAllBytesAsync(file), "application/octet-stream");
        else
            context.Response.StatusCode = 404;
    }

    private (int Status, string Answer) Report(string address, string body)
    {
        lock (Reports)
        {
            var times = recent.TryGetValue(address, out var list) ? list : recent[address] = [];
            times.RemoveAll(t => t < DateTime.UtcNow.AddHours(-1));
            times.Add(DateTime.UtcNow);
            if (times.Count > ReportsPerHour) return (429, "{\"erreur\":\"trop_de_signalements\"}");

            var report = JsonDocument.Parse(body).RootElement.Clone();
            var message = report.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            if (message.Trim().Length < 10) return (400, "{\"erreur\":\"message_trop_court\"}");
            if (report.TryGetProperty("contact", out var c) && c.ValueKind == JsonValueKind.String
                && !Regex.IsMatch(c.GetString()!, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return (400, "{\"erreur\":\"email_invalide\"}");
            Reports.Add(report);
            return (201, "{\"ok\":true}");
        }
    }

    private static async Task AnswerAsync(HttpListenerResponse response, int status, byte[] body, string type)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    public void Dispose() => listener.Close();
}

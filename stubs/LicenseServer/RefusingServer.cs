// Stand-in for the licence server: on 127.0.0.1 only, it refuses every request and grants nothing.
using System.Net;
using System.Text;
using System.Text.Json;
using PrilaRel.Shared.Licensing;

namespace LicenseServer;

public sealed class RefusingServer : IDisposable
{
    private readonly HttpListener _listener = new();

    private RefusingServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Serve();
    }

    public static RefusingServer Start(int port) => new(port);

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // closed
            var (status, error, message) = Refuse(context.Request.Url!.AbsolutePath.Trim('/'), Fields(context.Request));
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { success = false, error, message }));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private static (int Status, string Error, string Message) Refuse(string path, JsonElement? fields)
    {
        bool activate = path == LicenseApi.ActivatePath;
        if (!activate && path != LicenseApi.TrialPath) return (404, LicenseErrors.BadRequest, "Неизвестный адрес: " + path);
        string[] needed = activate ? ["product", "key", "machine"] : ["product", "machine"];
        foreach (var name in needed)
            if (fields is not { ValueKind: JsonValueKind.Object } request || !request.TryGetProperty(name, out var value)
                || value.ValueKind != JsonValueKind.String || value.GetString()!.Trim().Length == 0)
                return (400, LicenseErrors.BadRequest, "В запросе нет поля " + name + ".");
        return activate ? (404, LicenseErrors.KeyNotFound, "Ключ не найден.") : (403, LicenseErrors.TrialUsed, "Пробный период уже использован.");
    }

    private static JsonElement? Fields(HttpListenerRequest request)
    {
        try { return JsonDocument.Parse(request.InputStream).RootElement; }
        catch (JsonException) { return null; }
    }
}

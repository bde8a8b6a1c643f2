/*
 * Talks to a transcription HTTP API, managing the session cookie by hand instead of through the
 * handler's cookie store. Each call builds its request with Request, which adds the action and
 * Origin headers and the session cookie, then goes through Send, which turns any non-success
 * status into an IOException carrying the server's detail text when present and drops the session
 * on 401. Login obtains the session that the meeting calls depend on. TranscriptionActions
 * separately picks the next user action for a recording from its status, file, remote id and
 * sign-in state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BuddyCallScribe.Core;

public sealed class ScribeClient : IDisposable
{
    public static readonly Uri Origin = new("https://transcripts.example");
    private readonly HttpClient client;
    public string? Session { get; private set; }

    public ScribeClient(string? session = null, HttpMessageHandler? handler = null)
    {
        Session = session;
        // With redirects off, a 3xx reply is not a success and Send throws; with cookies off,
        // Login reads Set-Cookie itself. The timeout covers each request up to its response
        // headers.
        client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = Origin,
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Scribe-Action", "1");
        request.Headers.Add("Origin", Origin.AbsoluteUri.TrimEnd('/'));
        request.Headers.UserAgent.ParseAdd("BuddyScribe-Windows/0.1.0");
        // The cookie header is added directly, including when a caller supplies its own handler.
        if (Session != null) request.Headers.Add("Cookie", "__Host-scribe=" + Session);
        return request;
    }

    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken cancellation = default)
    {
        // ResponseHeadersRead returns once headers arrive, so each caller reads or streams the
        // body itself and disposes the response.
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // Clearing the session on 401 makes a later CheckSession return false without a request.
        if (response.StatusCode == HttpStatusCode.Unauthorized) Session = null;
        if (!response.IsSuccessStatusCode)
        {
            var message = "Сервер временно недоступен. Запись остаётся на компьютере.";
            try
            {
                // A missing, unreadable or non-JSON body is swallowed by the empty catch, keeping
                // the generic message.
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
                if (json.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                    message = detail.GetString()!;
            }
            catch { }
            response.Dispose();
            throw new IOException(message);
        }
        return response;
    }

    public async Task Login(string key)
    {
        using var request = Request(HttpMethod.Post, "/api/login");
        request.Content = JsonContent.Create(new { password = key });
        using var response = await Send(request);
        // A throwaway CookieContainer parses the Set-Cookie headers with standard cookie rules;
        // only the __Host-scribe value is kept.
        var cookies = new CookieContainer();
        if (response.Headers.TryGetValues("Set-Cookie", out var values))
            foreach (var value in values) cookies.SetCookies(Origin, value);
        var token = cookies.GetCookies(Origin)["__Host-scribe"]?.Value;
        if (token == null) throw new IOException("Сервер не выдал сессию.");
        Session = token;
    }

    public async Task<bool> CheckSession()
    {
        if (Session == null) return false;
        using var request = Request(HttpMethod.Get, "/api/session");
        using var response = await Send(request);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // A successful reply with authenticated false also clears the session; a missing field
        // throws instead.
        if (json.RootElement.GetProperty("authenticated").GetBoolean()) return true;
        Session = null;
        return false;
    }

    public async Task Logout()
    {
        try
        {
            using var request = Request(HttpMethod.Post, "/api/logout");
            using var response = await Send(request);
        }
        finally { Session = null; }
    }

    public async Task<string> Upload(Recording recording)
    {
        var file = new FileInfo(recording.File ?? throw new IOException("Файл не найден."));
        // Accepts files from 33 bytes through 90 MiB (94371840 bytes).
        if (file.Length <= 32 || file.Length > 90 * 1024 * 1024)
            throw new IOException("Размер записи должен быть от 33 байт до 90 МБ.");
        using var stream = file.OpenRead();
        using var body = new MultipartFormDataContent();
        // The title is cut to 160 characters; the file part is named "recording" plus the
        // lower-cased original extension.
        body.Add(new StringContent(recording.Title[..Math.Min(160, recording.Title.Length)]), "title");
        body.Add(new StringContent(recording.Language), "language");
        body.Add(new StringContent(recording.Speakers.ToString()), "speakers");
        body.Add(new StringContent(recording.Id.ToString()), "client_id");
        body.Add(new StreamContent(stream), "file", "recording" + file.Extension.ToLowerInvariant());
        using var request = Request(HttpMethod.Post, "/api/meetings");
        request.Content = body;
        using var response = await Send(request);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var id = json.RootElement.GetProperty("id").GetString()!;
        // The returned id gets the same check as ids later placed into URL paths.
        Validate(id);
        return id;
    }

    public async Task<JsonElement> Detail(string id)
    {
        Validate(id);
        using var request = Request(HttpMethod.Get, "/api/meetings/" + id);
        using var response = await Send(request);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return json.RootElement.Clone();
    }

    public async Task<JsonElement> List()
    {
        using var request = Request(HttpMethod.Get, "/api/meetings");
        using var response = await Send(request);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return json.RootElement.Clone();
    }

    public async Task Retry(string id)
    {
        Validate(id);
        using var request = Request(HttpMethod.Post, "/api/meetings/" + id + "/retry");
        using var response = await Send(request);
    }

    public async Task<byte[]> Export(string id, string format)
    {
        Validate(id);
        // Only these four formats are ever placed into the URL.
        if (!new[] { "md", "txt", "srt", "json" }.Contains(format)) throw new IOException("Неизвестный формат.");
        using var request = Request(HttpMethod.Get, $"/api/meetings/{id}/export/{format}");
        using var response = await Send(request);
        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task DownloadAudio(string id, string destination)
    {
        Validate(id);
        using var request = Request(HttpMethod.Get, $"/api/meetings/{id}/audio");
        using var response = await Send(request);
        await using var output = File.Create(destination);
        // The body is streamed into the file rather than held in memory.
        await response.Content.CopyToAsync(output);
    }

    private static void Validate(string id)
    {
        // Ids must be exactly 32 hex digits, the shape of a Guid in "N" format, so they cannot add
        // path segments or query text to URLs.
        if (id.Length != 32 || !id.All(Uri.IsHexDigit)) throw new IOException("Неверный идентификатор записи.");
    }

    public void Dispose() => client.Dispose();
}

public enum TranscriptionAction { None, Connect, Upload, Refresh, Open, Retry }

public static class TranscriptionActions
{
    /// <summary>
    /// Checks run in order: busy statuses yield None, a finished result opens without sign-in, and
    /// anything else needing the server asks to connect first. With a remote id, status "error"
    /// means Retry and any other status Refresh; only a local file without a remote id is uploaded.
    /// Example: status "local", File set, RemoteId null and signed in gives Upload.
    /// </summary>
    public static TranscriptionAction Next(Recording recording, bool authenticated)
    {
        if (recording.Status is "recording" or "finalizing" or "importing" or "uploading" or "recoverable")
            return TranscriptionAction.None;
        if (recording.Status == "done" && recording.Result != null) return TranscriptionAction.Open;
        if (recording.File == null && recording.RemoteId == null) return TranscriptionAction.None;
        if (!authenticated) return TranscriptionAction.Connect;
        if (recording.RemoteId != null) return recording.Status == "error" ? TranscriptionAction.Retry : TranscriptionAction.Refresh;
        return recording.File == null ? TranscriptionAction.None : TranscriptionAction.Upload;
    }
}

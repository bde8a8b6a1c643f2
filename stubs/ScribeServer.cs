// Stand-in for the transcription server at ScribeClient.Origin, which cannot be had here. It keeps
// its state in memory and answers only the requests that ScribeClient makes. No speech recognizer
// can be had either: its transcription finds the stretches of sound in a 16-bit PCM WAV and tells
// their length.
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BuddyCallScribe.Stubs;

public sealed class ScribeServer(string key) : HttpMessageHandler
{
    private sealed record Segment(double Start, double End, string? Speaker, string Text);

    private sealed class Meeting(string id, string title, byte[] audio)
    {
        public readonly string Id = id, Title = title;
        public readonly byte[] Audio = audio;
        public string Status = "processing";
        public string? Error;
        public List<Segment> Segments = [];
    }

    private readonly HashSet<string> sessions = [];
    private readonly Dictionary<string, Meeting> meetings = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)[1..];
        var post = request.Method == HttpMethod.Post;
        var token = request.Headers.TryGetValues("Cookie", out var cookies)
            ? cookies.Single().Split("__Host-scribe=").Last() : null;
        var signedIn = token != null && sessions.Contains(token);
        switch (path)
        {
            case ["login"] when post:
                var body = await request.Content!.ReadFromJsonAsync<JsonElement>(cancellationToken);
                if (body.GetProperty("password").GetString() != key)
                    return Fail(HttpStatusCode.Unauthorized, "Неверный ключ доступа.");
                var created = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                sessions.Add(created);
                var answer = new HttpResponseMessage(HttpStatusCode.OK);
                answer.Headers.Add("Set-Cookie", $"__Host-scribe={created}; Path=/; Secure; HttpOnly");
                return answer;
            case ["session"]: return Json(new { authenticated = signedIn });
            case ["logout"] when post:
                if (token != null) sessions.Remove(token);
                return new HttpResponseMessage(HttpStatusCode.OK);
            case ["meetings", ..] when !signedIn: return Fail(HttpStatusCode.Unauthorized, "Войдите заново.");
            case ["meetings"] when post:
                var fields = new Dictionary<string, HttpContent>();
                foreach (var part in (MultipartFormDataContent)request.Content!) fields[part.Headers.ContentDisposition!.Name!.Trim('"')] = part;
                var meeting = new Meeting(Guid.NewGuid().ToString("N"), await fields["title"].ReadAsStringAsync(cancellationToken),
                    await fields["file"].ReadAsByteArrayAsync(cancellationToken));
                meetings[meeting.Id] = meeting;
                Transcribe(meeting);
                return Json(new { id = meeting.Id });
            case ["meetings"]: return Json(meetings.Values.Select(item => new { id = item.Id, title = item.Title, status = item.Status }));
            case ["meetings", var id, ..] when !meetings.ContainsKey(id): return Fail(HttpStatusCode.NotFound, "Запись не найдена.");
            case ["meetings", var id]:
                var found = meetings[id];
                return Json(new { id, title = found.Title, status = found.Status, error = found.Error, segments = found.Segments });
            case ["meetings", var id, "retry"] when post:
                Transcribe(meetings[id]);
                return Json(new { id });
            case ["meetings", var id, "export", var format]:
                return Text(Export(meetings[id], format));
            case ["meetings", var id, "audio"]:
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(meetings[id].Audio) };
        }
        return Fail(HttpStatusCode.NotFound, "Неизвестный запрос.");
    }

    private static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(value) };

    private static HttpResponseMessage Fail(HttpStatusCode status, string detail) => Json(new { detail }, status);

    private static HttpResponseMessage Text(string text) => new(HttpStatusCode.OK) { Content = new StringContent(text) };

    private static void Transcribe(Meeting meeting)
    {
        meeting.Segments = [];
        var audio = meeting.Audio;
        // The format chunk must say PCM, 16-bit, and a data chunk must follow it.
        var format = IndexOf(audio, "fmt ");
        var data = IndexOf(audio, "data");
        if (IndexOf(audio, "WAVE") != 8 || format < 0 || data < format
            || BitConverter.ToInt16(audio, format + 8) != 1 || BitConverter.ToInt16(audio, format + 22) != 16)
        {
            meeting.Status = "error";
            meeting.Error = "Файл не распознан: нужен WAV с 16-битным PCM.";
            return;
        }
        var channels = BitConverter.ToInt16(audio, format + 10);
        var rate = BitConverter.ToInt32(audio, format + 12);
        var end = Math.Min(audio.Length, data + 8 + BitConverter.ToInt32(audio, data + 4));
        // 20 ms windows whose peak passes 2% of full scale are sound; following ones join.
        var window = rate / 50 * channels * 2;
        double? start = null;
        for (int offset = data + 8, index = 0; offset < end + window; offset += window, index++)
        {
            var loud = false;
            for (var at = offset; at + 1 < Math.Min(end, offset + window); at += 2)
                loud |= Math.Abs((int)BitConverter.ToInt16(audio, at)) > 655;
            var time = index / 50.0;
            if (loud) start ??= time;
            else if (start is double from)
            {
                meeting.Segments.Add(new Segment(from, time, null, $"Звук, {time - from:0.00} с"));
                start = null;
            }
        }
        meeting.Status = "done";
        meeting.Error = null;
    }

    private static int IndexOf(byte[] bytes, string tag) => bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes(tag));

    private static string Export(Meeting meeting, string format)
    {
        static string Clock(double seconds, string pattern) => TimeSpan.FromSeconds(seconds).ToString(pattern);
        var text = new StringBuilder();
        if (format == "json") return JsonSerializer.Serialize(meeting.Segments, JsonSerializerOptions.Web);
        if (format == "md") text.Append($"# {meeting.Title}\n\n");
        foreach (var (segment, number) in meeting.Segments.Select((segment, index) => (segment, index + 1)))
            text.Append(format switch
            {
                "srt" => $"{number}\n{Clock(segment.Start, @"hh\:mm\:ss\,fff")} --> {Clock(segment.End, @"hh\:mm\:ss\,fff")}\n{segment.Text}\n\n",
                "md" => $"- **{Clock(segment.Start, @"hh\:mm\:ss")}** {segment.Text}\n",
                _ => $"[{Clock(segment.Start, @"hh\:mm\:ss")}] {segment.Text}\n"
            });
        return text.ToString();
    }
}

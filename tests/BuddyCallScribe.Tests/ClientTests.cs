/*
 * Runs ScribeClient against the in-memory ScribeServer handler, so every request goes through the
 * client's own request code but stays in the process. The three facts cover the session cycle, a
 * mixed recording taken through upload, transcription, export and audio download, and inputs the
 * client turns down itself. Those last cases are shown to be the client's doing because the stub
 * would have answered them without error.
 */
using System.Text;
using BuddyCallScribe.Core;
using BuddyCallScribe.Stubs;
using Xunit;

namespace BuddyCallScribe.Tests;

public class ClientTests
{
    /// <summary>
    /// xUnit builds a new ClientTests for every fact, so each test starts with empty sessions and
    /// meetings; "key" is the only password this server accepts.
    /// </summary>
    private readonly ScribeServer server = new("key");

    private async Task<ScribeClient> SignedIn()
    {
        var client = new ScribeClient(null, server);
        await client.Login("key");
        return client;
    }

    [Fact]
    public async Task SessionFollowsLoginCheckAndLogout()
    {
        using var client = new ScribeClient(null, server);
        var wrong = await Assert.ThrowsAsync<IOException>(() => client.Login("other"));
        Assert.Equal("Неверный ключ доступа.", wrong.Message);
        Assert.Null(client.Session);
        Assert.False(await client.CheckSession());

        await client.Login("key");
        var session = client.Session;
        Assert.NotNull(session);
        Assert.True(await client.CheckSession());
        await client.Logout();
        Assert.Null(client.Session);

        // Logout removed this token from the server's sessions, so the meetings request is refused
        // with 401, and the client is expected to clear its stored Session as well as throw.
        using var stale = new ScribeClient(session, server);
        await Assert.ThrowsAsync<IOException>(stale.List);
        Assert.Null(stale.Session);
    }

    [Fact]
    public async Task RecordedCallIsTranscribedAndExported()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // 8000 samples of a sine at half scale last 0.5 s at the 16000 frames a second
        // AudioTimeline uses, as CoreTests shows with time 0.5 landing on frame 8000.
        var tone = Enumerable.Range(0, 8000).Select(index => .5f * MathF.Sin(index * .17f)).ToArray();
        string Track(string name, double start)
        {
            using var timeline = new AudioTimeline(Path.Combine(folder, name));
            timeline.Write(tone, tone.Length, start);
            return timeline.Path;
        }
        var wave = Path.Combine(folder, "recording.wav");
        // Sound spans 0.5 to 1.0 s and 2.0 to 2.5 s of the 3 s mix; in the server's 20 ms windows
        // that is windows 25 to 49 and 100 to 124, and the first quiet windows, 50 and 125, give
        // the segment ends 1.0 and 2.5 asserted below.
        AudioTimeline.MixToWave(Track("system.f32", .5), Track("microphone.f32", 2), wave, 3);
        using var client = await SignedIn();

        var id = await client.Upload(new Recording { File = wave, Title = "Звонок" });
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, (await client.List())[0].GetProperty("id").GetString());
        var detail = await client.Detail(id);
        Assert.Equal("done", detail.GetProperty("status").GetString());
        Assert.Equal([(.5, 1.0), (2.0, 2.5)], detail.GetProperty("segments").EnumerateArray()
            .Select(segment => (segment.GetProperty("start").GetDouble(), segment.GetProperty("end").GetDouble())));
        var srt = Encoding.UTF8.GetString(await client.Export(id, "srt"));
        Assert.Contains("1\n00:00:00,500 --> 00:00:01,000\n", srt);
        Assert.Contains("2\n00:00:02,000 --> 00:00:02,500\n", srt);
        // The stub would answer an unknown format with plain text and status 200, so this
        // exception has to come from the client's own format check.
        await Assert.ThrowsAsync<IOException>(() => client.Export(id, "doc"));
        var copy = Path.Combine(folder, "copy.wav");
        await client.DownloadAudio(id, copy);
        Assert.Equal(File.ReadAllBytes(wave), File.ReadAllBytes(copy));

        var text = Path.Combine(folder, "notes.txt");
        File.WriteAllText(text, new string('x', 100));
        // A text file has no WAVE tag at offset 8, so transcription sets status error; Retry runs
        // it again on the same bytes and the status stays error.
        var broken = await client.Upload(new Recording { File = text });
        Assert.Equal("error", (await client.Detail(broken)).GetProperty("status").GetString());
        await client.Retry(broken);
        Assert.Equal("error", (await client.Detail(broken)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task ClientRefusesBadInputBeforeSending()
    {
        using var client = await SignedIn();
        var tiny = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tiny.wav");
        // Signed in, the stub would accept these 32 zero bytes and only mark the meeting error, so
        // the throw here comes from the client.
        File.WriteAllBytes(tiny, new byte[32]);
        await Assert.ThrowsAsync<IOException>(() => client.Upload(new Recording { File = tiny }));
        using var signedOut = new ScribeClient(null, server);
        // A signed-out request to meetings gets a different message from the server, so this text
        // shows the client rejected the id itself.
        var error = await Assert.ThrowsAsync<IOException>(() => signedOut.Detail("../../api/logout0000000000000000"));
        Assert.Equal("Неверный идентификатор записи.", error.Message);
    }
}

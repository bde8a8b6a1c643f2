/*
 * Tests the recording core without a server: AudioTimeline turning timestamped float chunks into a
 * raw track, MixToWave summing two tracks into a WAV, CallLifecycle phases driven by activity and
 * time, Library saving and reloading recordings, and the action TranscriptionActions.Next picks.
 * Each fact works in its own temporary folder, so none depends on another's files.
 */
using System.Text.Json;
using BuddyCallScribe.Core;
using Xunit;

namespace BuddyCallScribe.Tests;

public class CoreTests
{
    private static string Temp() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Tracks are raw 32-bit floats with no header, copied in the machine's byte order; a trailing
    /// partial float would be dropped by the division by 4.
    /// </summary>
    private static float[] ReadTrack(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
        return samples;
    }

    [Fact]
    public void TimelinePlacesChunksByTimestamp()
    {
        var path = Path.Combine(Temp(), "track.f32");
        using (var timeline = new AudioTimeline(path))
        {
            timeline.Write([1, 1], 2, 0.5);      // first chunk at its own time: frame 8000
            timeline.Write([2, 2], 2, 0.52);     // 318 frames (< 25 ms) past the end: appends at 8002
            timeline.Write([3], 1, 0.1);         // overlap: appends at 8004
            timeline.Write([4], 1, 1.0);         // more than 25 ms past the end: frame 16000
            // ReceivedFrames ends at 2+2+1+1 = 6 and nothing lands after frame 16000, so neither a
            // zero count nor a NaN timestamp writes or counts anything.
            timeline.Write([9], 0, 2.0);
            timeline.Write([9], 1, double.NaN);
            Assert.Equal(6, timeline.ReceivedFrames);
        }
        var track = ReadTrack(path);
        // Frames before 8000 and from 8005 on are zero up to the frame written at 16000, which
        // sets the length of 16001.
        Assert.Equal(16001, track.Length);
        Assert.Equal([0, 1, 1, 2, 2, 3, 0], track[7999..8006]);
        Assert.Equal(4, track[16000]);
    }

    [Fact]
    public void MixSumsClampsAndPadsTracks()
    {
        var folder = Temp();
        string Track(string name, params float[] samples)
        {
            var bytes = new byte[samples.Length * 4];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            return Path.Combine(folder, name);
        }
        var wave = Path.Combine(folder, "mix.wav");
        // Track a has three samples including a NaN, b has two; 0.001 s at 16000 Hz asks for 16
        // frames, so the output is padded with zeros. Sums go .5+.25 = .75 and .7+.7 = 1.4, which
        // is clamped to .98, and the NaN frame comes out as zero.
        var duration = AudioTimeline.MixToWave(Track("a", .5f, .7f, float.NaN), Track("b", .25f, .7f), wave, 0.001);
        Assert.Equal(0.001, duration);
        using var reader = new BinaryReader(File.OpenRead(wave));
        Assert.Equal("RIFF", new string(reader.ReadChars(4)));
        Assert.Equal(36 + 32, reader.ReadInt32());
        Assert.Equal("WAVEfmt ", new string(reader.ReadChars(8)));
        Assert.Equal(16, reader.ReadInt32());
        // PCM, mono, 16000 Hz, 32000 bytes a second and 2 bytes a frame at 16 bits, after the 36
        // header bytes and 32 data bytes counted in the RIFF size.
        Assert.Equal((1, 1, 16000, 32000, 2, 16), (reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt16(), reader.ReadInt16()));
        Assert.Equal("data", new string(reader.ReadChars(4)));
        Assert.Equal(32, reader.ReadInt32());
        var samples = Enumerable.Range(0, 16).Select(_ => reader.ReadInt16()).ToArray();
        Assert.Equal((short)(.75f * short.MaxValue), samples[0]);
        Assert.Equal((short)(.98f * short.MaxValue), samples[1]);
        Assert.All(samples[2..], sample => Assert.Equal(0, sample));

        // Five bytes are not a whole number of 4-byte floats, and two empty tracks without a
        // duration leave nothing to write; both are refused with IOException.
        File.WriteAllBytes(Path.Combine(folder, "odd"), new byte[5]);
        Assert.Throws<IOException>(() => AudioTimeline.MixToWave(Track("e"), Path.Combine(folder, "odd"), wave));
        Assert.Throws<IOException>(() => AudioTimeline.MixToWave(Track("f"), Track("g"), wave));
    }

    [Fact]
    public void LifecycleStartsAndStopsCalls()
    {
        // Activity first seen at 0 starts a recording at 1.2 but not at 1.1; later, quiet from 5
        // stops it at 8 but not at 7.9, so the quiet time counts from after the resumed activity,
        // not from 2.
        var call = new CallLifecycle();
        Assert.Null(call.Update(true, true, 0));
        Assert.Null(call.Update(true, true, 1.1));
        Assert.Equal("start", call.Update(true, true, 1.2));
        Assert.Null(call.Update(false, true, 2));
        Assert.Null(call.Update(true, true, 4));            // activity during Ending resumes
        Assert.Equal(CallLifecycle.Phase.Automatic, call.State);
        Assert.Null(call.Update(false, true, 5));
        Assert.Null(call.Update(false, true, 7.9));
        Assert.Equal("stop", call.Update(false, true, 8));

        // Activity from 10 has started a new automatic recording by 12; the false second argument
        // at 13 stops it, and at 14 nothing starts again.
        call.Update(true, true, 10);
        call.Update(true, true, 12);
        Assert.Equal("stop", call.Update(true, false, 13));  // disabling stops an automatic recording
        Assert.Null(call.Update(true, false, 14));

        call.ManualStart();
        Assert.Null(call.Update(false, false, 20));
        Assert.Equal(CallLifecycle.Phase.Manual, call.State);
        // After ManualStop the phase shows Suppressed at 34 and Idle by 35.
        call.ManualStop(30);
        call.Update(true, true, 32);                        // restarts the wait
        call.Update(false, true, 34);
        Assert.Equal(CallLifecycle.Phase.Suppressed, call.State);
        call.Update(false, true, 35);
        Assert.Equal(CallLifecycle.Phase.Idle, call.State);
    }

    [Fact]
    public void LibraryKeepsRecordingsAndReopensInterruptedOnes()
    {
        // Statuses left by an interrupted run come back changed: uploading turns local with a
        // resend stage, recording and finalizing turn recoverable with an error text, and
        // importing turns error with AutoSend off, while done, titles in order and Duration are
        // kept.
        var library = new Library(Temp());
        var statuses = new[] { "done", "uploading", "recording", "finalizing", "importing" };
        library.Save(statuses.Select(status => new Recording { Status = status, Title = status, Duration = 2 }));
        var loaded = library.Load();
        Assert.Equal(statuses, loaded.Select(item => item.Title));
        Assert.Equal(["done", "local", "recoverable", "recoverable", "error"], loaded.Select(item => item.Status));
        Assert.Equal("Повторная отправка", loaded[1].Stage);
        Assert.NotNull(loaded[2].Error);
        Assert.False(loaded[4].AutoSend);
        Assert.Equal(2, loaded[0].Duration);

        // A library.json that fails to parse makes Load throw IOException after copying the bad
        // text to a library-unreadable-*.json file, and library.json itself is left in place.
        File.WriteAllText(Path.Combine(library.Root, "library.json"), "[{");
        Assert.Throws<IOException>(library.Load);
        Assert.Equal("[{", File.ReadAllText(Directory.GetFiles(library.Root, "library-unreadable-*.json").Single()));
        Assert.True(File.Exists(Path.Combine(library.Root, "library.json")));
    }

    /// <summary>
    /// Rows give status, File, RemoteId and sign-in: uploading waits with None, done with a Result
    /// opens even signed out, local without a file has None, and a local file asks to Connect when
    /// signed out but to Upload when signed in.
    /// </summary>
    [Theory]
    [InlineData("uploading", "f", "r", true, TranscriptionAction.None)]
    [InlineData("done", null, null, false, TranscriptionAction.Open)]
    [InlineData("local", null, null, true, TranscriptionAction.None)]
    [InlineData("local", "f", null, false, TranscriptionAction.Connect)]
    [InlineData("error", null, "r", true, TranscriptionAction.Retry)]
    [InlineData("processing", "f", "r", true, TranscriptionAction.Refresh)]
    [InlineData("local", "f", null, true, TranscriptionAction.Upload)]
    public void NextActionFollowsStatus(string status, string? file, string? remote, bool authenticated, TranscriptionAction expected)
    {
        var recording = new Recording { Status = status, File = file, RemoteId = remote };
        if (status == "done") recording.Result = JsonDocument.Parse("{}").RootElement;
        Assert.Equal(expected, TranscriptionActions.Next(recording, authenticated));
    }
}

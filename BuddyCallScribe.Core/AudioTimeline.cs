/*
 * Records a mono stream of 32-bit float samples at 16 kHz into a raw file, placing each chunk by
 * its timestamp, and later mixes two such files into a 16-bit mono WAV. Write calls share the
 * frame cursor and file position under one lock, so chunks written from different threads never
 * interleave. Dispose flushes and closes the file before MixToWave reads the finished tracks and
 * returns the mixed length in seconds.
 */
namespace BuddyCallScribe.Core;

public sealed class AudioTimeline : IDisposable
{
    private readonly FileStream stream;
    public const int SampleRate = 16000;
    private readonly object gate = new();
    /// <summary>
    /// Frame index just past the last written chunk; it runs ahead of ReceivedFrames whenever a
    /// chunk was placed past a gap.
    /// </summary>
    private long frames;

    public long ReceivedFrames { get; private set; }
    public string Path { get; }

    public AudioTimeline(string path)
    {
        Path = path;
        stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
    }

    public void Write(float[] samples, int count, double startSeconds)
    {
        if (count <= 0 || !double.IsFinite(startSeconds)) return;
        lock (gate)
        {
            // The timestamp is clamped to 0–7205 seconds before conversion, so the cast cannot go
            // negative or overflow; e.g. 1.5 s gives frame 24000.
            var position = (long)(Math.Clamp(startSeconds, 0, 7205) * SampleRate);
            // The first chunk, or one starting more than 400 frames (25 ms) after the cursor, goes
            // to its timestamp; smaller gaps and any overlap append at the cursor, and Math.Max
            // never moves it backward.
            var current = frames == 0 || position - frames > SampleRate / 40
                ? Math.Max(frames, position)
                : frames;
            // Copies the first count floats as raw bytes in machine byte order, so count must not
            // exceed samples.Length.
            var bytes = new byte[count * sizeof(float)];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            stream.Position = current * sizeof(float);
            stream.Write(bytes);
            frames = current + count;
            ReceivedFrames += count;
        }
    }

    public void Dispose()
    {
        // Flush(true) asks the OS to write buffered data to disk before the stream closes.
        lock (gate) { stream.Flush(true); stream.Dispose(); }
    }

    public static double MixToWave(string system, string microphone, string destination, double minimumDuration = 0)
    {
        using var left = File.OpenRead(system);
        using var right = File.OpenRead(microphone);
        // Each sample is 4 bytes, so a length not divisible by 4 means a cut-off track.
        if (left.Length % 4 != 0 || right.Length % 4 != 0)
            throw new IOException("Звуковая дорожка повреждена. Исходники сохранены.");
        // Output length is the longer track or minimumDuration, whichever is more, capped at 7199
        // seconds; e.g. 32000 and 48000 frames with minimumDuration 5 give 80000 frames.
        var frames = Math.Min(7199L * SampleRate,
            Math.Max(Math.Max(left.Length, right.Length) / 4, (long)(Math.Clamp(minimumDuration, 0, 7199) * SampleRate)));
        if (frames == 0) throw new IOException("Звуковые дорожки пусты. Исходные файлы сохранены.");
        using var output = new BinaryWriter(File.Create(destination));
        output.Write("RIFF".ToCharArray());
        // RIFF size is 36 header bytes plus 2 bytes per frame; the cap keeps this within int.
        output.Write((int)(36 + frames * 2));
        output.Write("WAVEfmt ".ToCharArray());
        output.Write(16);
        // PCM format 1, one channel, 16000 Hz; the next line gives byte rate 32000, block align 2
        // and 16 bits per sample.
        output.Write((short)1); output.Write((short)1); output.Write(SampleRate);
        output.Write(SampleRate * 2); output.Write((short)2); output.Write((short)16);
        output.Write("data".ToCharArray()); output.Write((int)(frames * 2));
        using var leftReader = new BinaryReader(left);
        using var rightReader = new BinaryReader(right);
        for (long index = 0; index < frames; index++)
        {
            // A shorter track is padded with zeros once exhausted, and any samples past frames are
            // never read.
            float x = left.Position < left.Length ? leftReader.ReadSingle() : 0;
            float y = right.Position < right.Length ? rightReader.ReadSingle() : 0;
            // Non-finite samples count as zero, and the sum is clamped to ±0.98 before scaling so
            // loud overlap cannot wrap around in the short cast.
            float value = Math.Clamp((float.IsFinite(x) ? x : 0) + (float.IsFinite(y) ? y : 0), -.98f, .98f);
            output.Write((short)(value * short.MaxValue));
        }
        return frames / (double)SampleRate;
    }
}

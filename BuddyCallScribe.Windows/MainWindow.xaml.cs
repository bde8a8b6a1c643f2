/*
 * A WPF window that records calls into a local library and sends recordings to a transcription
 * server through ScribeClient. A half-second timer asks the call lifecycle whether to start or
 * stop, and the Record button does the same by hand. A recording feeds loopback and microphone
 * audio into two float tracks, which are then mixed into a wave file. Prepare, Upload and Refresh
 * move each recording through its statuses, and every change is saved and redrawn through Changed.
 * Files, sign-in and server calls report IOException on the status line through Run.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BuddyCallScribe.Core;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace BuddyCallScribe.Windows;

public sealed record TranscriptRow(double Start, string? Speaker, string Text)
{
    /// <summary>
    /// Starts under an hour show as mm:ss, so 3599 seconds shows 59:59 and 3600 shows 01:00:00.
    /// </summary>
    public string Clock
    {
        get
        {
            // NaN, infinite and negative starts show as 00:00, since FromSeconds throws on NaN or
            // infinity.
            var seconds = TimeSpan.FromSeconds(double.IsFinite(Start) ? Math.Max(0, Start) : 0);
            // hh drops whole days, so 90000 seconds shows 01:00:00.
            return seconds.ToString(seconds.TotalHours >= 1 ? @"hh\:mm\:ss" : @"mm\:ss");
        }
    }
}

public partial class MainWindow : Window
{
    /// <summary>
    /// The library root also holds the saved session file.
    /// </summary>
    private readonly Library library = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BuddyCallScribe"));
    private readonly List<Recording> recordings = [];
    private readonly CallLifecycle lifecycle = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly ScribeClient client;
    // The recording in progress, its captures and their tracks, in the order system, microphone.
    private Recording? current;
    /// <summary>
    /// Restarted by each StartRecording; it times every captured buffer and gives the minimum mix
    /// length on stop.
    /// </summary>
    private Stopwatch elapsed = new();
    private WasapiCapture[] captures = [];
    private AudioTimeline[] tracks = [];

    private string SessionFile => Path.Combine(library.Root, "session");
    private bool SignedIn => client.Session != null;
    private Recording? Selected => RecordingList.SelectedItem as Recording;

    public MainWindow()
    {
        InitializeComponent();
        // The saved session is read before the window loads, and a missing file means no session.
        client = new ScribeClient(File.Exists(SessionFile) ? File.ReadAllText(SessionFile) : null);
        RecordingList.ItemsSource = recordings;
        FormatBox.ItemsSource = new[] { "md", "txt", "srt", "json" };
        FormatBox.SelectedIndex = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
        timer.Tick += (_, _) =>
        {
            // The lifecycle receives the call state, the auto checkbox and seconds since the
            // window was created; only "start" and "stop" lead to action.
            var change = lifecycle.Update(CallActive(), AutoBox.IsChecked == true, clock.Elapsed.TotalSeconds);
            if (change == "start") StartRecording();
            if (change == "stop") StopRecording();
        };
        Loaded += async (_, _) =>
        {
            // If the library cannot load, the window closes before the timer starts or any sync
            // runs.
            try { recordings.AddRange(library.Load()); }
            catch (IOException error) { MessageBox.Show(error.Message); Close(); return; }
            RecordingList.Items.Refresh();
            timer.Start();
            // Sync runs only when the stored session still checks out.
            await Run(async () => { if (await client.CheckSession()) await Sync(); });
        };
        // Closing mid-recording still disposes the captures and begins the mix.
        Closed += (_, _) => { if (current != null) StopRecording(); };
    }

    private async Task Run(Func<Task> job)
    {
        try { await job(); }
        catch (IOException error) { StatusLine.Text = error.Message; }
    }

    private void Set(Recording item, string status, string stage)
    {
        item.Status = status;
        item.Stage = stage;
        Changed();
    }

    /// <summary>
    /// Every status change saves the whole list to the library, then redraws the list and the
    /// action button.
    /// </summary>
    private void Changed()
    {
        library.Save(recordings);
        RecordingList.Items.Refresh();
        UpdateAction();
    }

    // A call is on while another process holds an active session on the communications microphone.
    private static bool CallActive()
    {
        // This runs on every timer tick, so the enumerator and device are disposed each time.
        using var devices = new MMDeviceEnumerator();
        using var device = devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        var sessions = device.AudioSessionManager.Sessions;
        // Sessions owned by this process, such as its own capture, are left out.
        return Enumerable.Range(0, sessions.Count).Any(index =>
            sessions[index].State == AudioSessionState.AudioSessionStateActive && sessions[index].GetProcessID != Environment.ProcessId);
    }

    private void OnRecord(object sender, RoutedEventArgs e)
    {
        // The lifecycle is told before recording changes, and on stop it gets the current clock
        // time.
        if (current == null) { lifecycle.ManualStart(); StartRecording(); }
        else { lifecycle.ManualStop(clock.Elapsed.TotalSeconds); StopRecording(); }
    }

    private void StartRecording()
    {
        current = new Recording { Status = "recording", Stage = "Идёт запись" };
        var folder = library.Folder(current.Id);
        // Index 0 is loopback feeding system.f32 and index 1 is the default microphone feeding
        // microphone.f32; Mix reads those same two names.
        captures = [new WasapiLoopbackCapture(), new WasapiCapture()];
        tracks = [new AudioTimeline(Path.Combine(folder, "system.f32")), new AudioTimeline(Path.Combine(folder, "microphone.f32"))];
        // The stopwatch restarts before either capture starts, so the first buffer's computed
        // start can be slightly negative.
        elapsed = Stopwatch.StartNew();
        Feed(captures[0], tracks[0]);
        Feed(captures[1], tracks[1]);
        recordings.Insert(0, current);
        RecordButton.Content = "Остановить";
        Changed();
    }

    private void Feed(WasapiCapture capture, AudioTimeline track)
    {
        // Shared-mode capture delivers 32-bit float frames. A buffer ends now, so it began its own
        // length earlier; its frames are taken at 16 kHz and their channels averaged.
        var format = capture.WaveFormat;
        capture.DataAvailable += (_, e) =>
        {
            var start = elapsed.Elapsed.TotalSeconds - e.BytesRecorded / (double)format.AverageBytesPerSecond;
            // The casts to long keep the product in range. For example, 48 kHz stereo has a
            // BlockAlign of 8, so 3840 bytes hold 480 frames, which become 160 samples at 16 kHz,
            // and start is 10 ms before now.
            var samples = new float[(long)e.BytesRecorded / format.BlockAlign * AudioTimeline.SampleRate / format.SampleRate];
            for (var index = 0; index < samples.Length; index++)
            {
                // Nearest-lower frame pick: at 48 kHz, sample 1 reads source frame 3, which is
                // byte offset 24.
                var frame = (int)((long)index * format.SampleRate / AudioTimeline.SampleRate) * format.BlockAlign;
                for (var channel = 0; channel < format.Channels; channel++)
                    samples[index] += BitConverter.ToSingle(e.Buffer, frame + channel * 4) / format.Channels;
            }
            track.Write(samples, samples.Length, start);
        };
        capture.StartRecording();
    }

    private async void StopRecording()
    {
        // Captures are disposed before their tracks, so no buffer is written after a track closes.
        foreach (var capture in captures) capture.Dispose();
        foreach (var track in tracks) track.Dispose();
        var item = current!;
        // Current is cleared before the mix is awaited, so a new recording can start while this
        // one is mixed.
        current = null;
        RecordButton.Content = "Записать";
        await Mix(item, elapsed.Elapsed.TotalSeconds);
    }

    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        // Only recoverable items are remixed, and with no minimum length.
        if (Selected is { Status: "recoverable" } item) await Mix(item, 0);
    }

    private Task Mix(Recording item, double minimum)
    {
        var folder = library.Folder(item.Id);
        var wave = Path.Combine(folder, "recording.wav");
        return Prepare(item, "finalizing", "Сведение дорожек", () =>
        {
            // The recording's duration is whatever the mix reports.
            item.Duration = AudioTimeline.MixToWave(Path.Combine(folder, "system.f32"), Path.Combine(folder, "microphone.f32"), wave, minimum);
            return wave;
        });
    }

    private async void OnImport(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog(this) != true) return;
        var item = new Recording { Title = Path.GetFileNameWithoutExtension(dialog.FileName) };
        // The copy keeps the source file's extension under the name "recording".
        var target = Path.Combine(library.Folder(item.Id), "recording" + Path.GetExtension(dialog.FileName));
        recordings.Insert(0, item);
        await Prepare(item, "importing", "Импорт", () =>
        {
            File.Copy(dialog.FileName, target);
            return target;
        });
    }

    // Makes the recording's file off the UI thread, then sends it while signed in.
    private async Task Prepare(Recording item, string status, string stage, Func<string> make)
    {
        Set(item, status, stage);
        try
        {
            // Exceptions other than IOException leave Prepare unhandled.
            item.File = await Task.Run(make);
            item.Error = null;
            Set(item, "local", "Сохранено на компьютере");
        }
        catch (IOException error) { item.Error = StatusLine.Text = error.Message; Set(item, "error", stage + ": ошибка"); }
        // The send queue runs even after a failed make, and Run catches its IOException.
        await Run(SendQueue);
    }

    private async void OnLogin(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        await client.Login(KeyBox.Password);
        KeyBox.Clear();
        // The session is saved to disk only after a successful login.
        File.WriteAllText(SessionFile, client.Session);
        StatusLine.Text = "Вход выполнен.";
        await Sync();
    });

    private async void OnLogout(object sender, RoutedEventArgs e)
    {
        // The local session file goes first, so a failed server logout still leaves the app signed
        // out at the next start.
        File.Delete(SessionFile);
        await Run(client.Logout);
        UpdateAction();
    }

    // Adds the server's meetings that no recording holds, then sends the local queue.
    private async Task Sync()
    {
        // Server meetings carry id, title and status. Those not yet held are appended at the end,
        // while new local items go to the top.
        foreach (var meeting in (await client.List()).EnumerateArray())
        {
            var id = meeting.GetProperty("id").GetString();
            if (recordings.All(item => item.RemoteId != id))
                recordings.Add(new Recording { RemoteId = id, Title = meeting.GetProperty("title").GetString()!, Status = meeting.GetProperty("status").GetString()!, Stage = "На сервере" });
        }
        Changed();
        await SendQueue();
    }

    private async Task SendQueue()
    {
        // A snapshot is iterated because imports and syncs can change the list during each awaited
        // upload.
        foreach (var item in recordings.ToList())
            if (item.AutoSend && TranscriptionActions.Next(item, SignedIn) == TranscriptionAction.Upload) await Upload(item);
    }

    private async Task Upload(Recording item)
    {
        Set(item, "uploading", "Отправка на сервер");
        try
        {
            // On failure the item returns to local with its error kept, so a later SendQueue can
            // try it again.
            item.RemoteId = await client.Upload(item);
            item.Error = null;
            Set(item, "processing", "Расшифровка на сервере");
        }
        catch (IOException error) { item.Error = StatusLine.Text = error.Message; Set(item, "local", "Не отправлено"); }
    }

    private async Task Refresh(Recording item)
    {
        var detail = await client.Detail(item.RemoteId!);
        var status = detail.GetProperty("status").GetString()!;
        // A done status stores the full detail as the Result that Open reads. An error status
        // takes the server's error text, or null when there is none.
        if (status == "done") item.Result = detail;
        if (status == "error") item.Error = detail.TryGetProperty("error", out var error) ? error.GetString() : null;
        Set(item, status, status switch { "done" => "Расшифровка готова", "error" => "Ошибка расшифровки", _ => "Расшифровка на сервере" });
    }

    private void OnSelected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the transcript on selection change means only Open fills it again.
        Transcript.ItemsSource = null;
        UpdateAction();
    }

    private void UpdateAction()
    {
        var action = Selected is Recording item ? TranscriptionActions.Next(item, SignedIn) : TranscriptionAction.None;
        ActionButton.Content = action switch
        {
            TranscriptionAction.Connect => "Войти для расшифровки",
            TranscriptionAction.Upload => "Отправить на расшифровку",
            TranscriptionAction.Refresh => "Обновить статус",
            TranscriptionAction.Retry => "Повторить расшифровку",
            TranscriptionAction.Open => "Открыть расшифровку",
            _ => "Нет действий"
        };
        ActionButton.IsEnabled = action != TranscriptionAction.None;
        // Export and download need a server id.
        RemotePanel.IsEnabled = Selected?.RemoteId != null;
    }

    private async void OnAction(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (Selected is not Recording item) return;
        switch (TranscriptionActions.Next(item, SignedIn))
        {
            case TranscriptionAction.Connect: KeyBox.Focus(); break;
            case TranscriptionAction.Upload: await Upload(item); break;
            case TranscriptionAction.Refresh: await Refresh(item); break;
            // After a retry, the status is fetched again right away.
            case TranscriptionAction.Retry: await client.Retry(item.RemoteId!); await Refresh(item); break;
            case TranscriptionAction.Open:
                // With no Result the transcript is cleared. A null speaker stays null and null
                // text becomes empty.
                Transcript.ItemsSource = item.Result?.GetProperty("segments").EnumerateArray().Select(segment => new TranscriptRow(
                    segment.GetProperty("start").GetDouble(), segment.GetProperty("speaker").GetString(), segment.GetProperty("text").GetString() ?? "")).ToList();
                break;
        }
    });

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        if (Selected is not { RemoteId: string id } item) return;
        var format = (string)FormatBox.SelectedItem;
        // The suggested name is the title plus the chosen format, which defaults to md.
        var dialog = new SaveFileDialog { FileName = $"{item.Title}.{format}" };
        if (dialog.ShowDialog(this) == true) await Run(async () => File.WriteAllBytes(dialog.FileName, await client.Export(id, format)));
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        if (Selected is not { RemoteId: string id } item) return;
        var dialog = new SaveFileDialog { FileName = item.Title };
        // The server writes the audio straight to the chosen path.
        if (dialog.ShowDialog(this) == true) await Run(() => client.DownloadAudio(id, dialog.FileName));
    }
}

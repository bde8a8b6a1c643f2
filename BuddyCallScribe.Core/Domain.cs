/*
 * Defines the persisted record of one recording and a library that keeps the list as JSON under a
 * root folder, with one subfolder per recording. Load also repairs statuses left by an interrupted
 * run: uploads return to local, unfinished recordings become recoverable and unfinished imports
 * become errors with auto-send off. Save writes a temporary file and moves it over the index, so
 * an interrupted write leaves the previous index in place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BuddyCallScribe.Core;

public sealed class Recording
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "Новый разговор";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public string Status { get; set; } = "local";
    public string Stage { get; set; } = "Сохранено на компьютере";
    public string? File { get; set; }
    public string? RemoteId { get; set; }
    public bool AutoSend { get; set; } = true;
    public string Language { get; set; } = "auto";
    public double? Duration { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Raw server JSON; a non-null value with status "done" is what TranscriptionActions treats as
    /// openable.
    /// </summary>
    public JsonElement? Result { get; set; }
    public int Speakers { get; set; }
    /// <summary>
    /// Excluded from JSON because it is derived from Title, Created and Stage.
    /// </summary>
    [JsonIgnore] public string Label => $"{Title}\n{Created.LocalDateTime:g} · {Stage}";
    [JsonIgnore] public DateTime CreatedLocal => Created.LocalDateTime;
}

public sealed class Library
{
    public string Root { get; }
    public string Recordings => Path.Combine(Root, "Recordings");

    public Library(string root) { Root = root; Directory.CreateDirectory(Recordings); }

    public string Folder(Guid id)
    {
        // Format "N" gives 32 hex digits without dashes; the folder is created on every call, so
        // callers always get an existing path.
        var folder = Path.Combine(Recordings, id.ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public List<Recording> Load()
    {
        var file = Path.Combine(Root, "library.json");
        if (!File.Exists(file)) return [];
        List<Recording>? recordings;
        try { recordings = JsonSerializer.Deserialize<List<Recording>>(File.ReadAllText(file)) ?? []; }
        catch (JsonException)
        {
            // The unreadable index is copied to a timestamped file before throwing, so a later
            // Save over library.json cannot lose its contents.
            File.Copy(file, Path.Combine(Root, $"library-unreadable-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.json"));
            throw new IOException("Индекс библиотеки повреждён. Его копия и звуковые файлы сохранены в папке записей.");
        }
        foreach (var item in recordings)
        {
            // Each check tests a different status, so an item is rewritten by at most one of them.
            if (item.Status == "uploading") { item.Status = "local"; item.Stage = "Повторная отправка"; }
            if (item.Status is "recording" or "finalizing") { item.Status = "recoverable"; item.Stage = "Можно восстановить запись"; item.Error = "Исходные дорожки сохранены. Нажмите «Восстановить»."; }
            if (item.Status == "importing") { item.Status = "error"; item.Stage = "Импорт прервался"; item.AutoSend = false; }
        }
        return recordings;
    }

    public void Save(IEnumerable<Recording> items)
    {
        var temp = Path.Combine(Root, "library.tmp");
        File.WriteAllText(temp, JsonSerializer.Serialize(items));
        File.Move(temp, Path.Combine(Root, "library.json"), true);
    }
}

/*
 * Stores study captures, which are images or videos with tags, notes, a session and review flags,
 * as a JSON list. It also filters them and deletes them. StudyRules toggles tags from a fixed set,
 * matches captures against UI filters and saves the list through a temp file. StudyDeletion.Delete
 * backs up the full list and then hands each eligible file to the caller's recycle action. It
 * drops only the records whose file was handled, then rewrites the list and reports everything
 * through StudyDeletionResult.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EllaVio;

public sealed class StudyCapture
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Time { get; set; } = DateTimeOffset.Now;
    public string File { get; set; } = "";
    public string Room { get; set; } = "";
    public string Title { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Note { get; set; } = "";
    public string[] Tags { get; set; } = Array.Empty<string>();
    public bool Marked { get; set; }
    public bool Reviewed { get; set; }
    public string MediaKind { get; set; } = "image";
    public string SourceFile { get; set; } = "";
    public string ThumbnailFile { get; set; } = "";
    /// <summary>
    /// A capture counts as video either by its kind or by its file being supported by VideoLibrary.
    /// </summary>
    [JsonIgnore] public bool IsVideo => MediaKind == "video" || VideoLibrary.Supported(File);
}

public static class StudyRules
{
    public static readonly string[] Tags = { "Preflop", "Flop", "Turn", "River", "ICM", "Bounty" };
    public static void ToggleTag(StudyCapture entry, string tag)
    {
        // Unknown tags are ignored. Adding or removing a tag sets Marked, and nothing here clears
        // it.
        if (!Tags.Contains(tag)) return;
        entry.Tags = entry.Tags.Contains(tag) ? entry.Tags.Where(x => x != tag).ToArray() : entry.Tags.Append(tag).ToArray();
        entry.Marked = true;
    }

    /// <summary>
    /// "Todas" disables the tag or review filter, and an empty session or text disables those
    /// filters. "Marcadas" excludes reviewed captures, and an unknown review value matches nothing.
    /// Text is searched case-insensitively in Room, Title and Note, not in tags.
    /// </summary>
    public static bool Matches(StudyCapture entry, string tag, string review, string text, string session) =>
        (tag == "Todas" || entry.Tags.Contains(tag)) &&
        (review == "Todas" || review == "Pendientes" && !entry.Reviewed || review == "Revisadas" && entry.Reviewed || review == "Marcadas" && entry.Marked && !entry.Reviewed) &&
        (session.Length == 0 || entry.SessionId == session) &&
        (text.Length == 0 || (entry.Room + " " + entry.Title + " " + entry.Note).Contains(text, StringComparison.OrdinalIgnoreCase));

    public static void Save(string path, List<StudyCapture> records)
    {
        var temp = path + ".tmp";
        // The target is replaced only after the full JSON has been written to the temp file.
        File.WriteAllText(temp, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
    }
}

/// <summary>
/// Saved is true and Remaining/RemovedIds are updated only once the register is rewritten.
/// Otherwise Remaining is a copy of the input.
/// </summary>
public sealed class StudyDeletionResult
{
    public List<StudyCapture> Remaining { get; set; } = new();
    public string[] RemovedIds { get; set; } = Array.Empty<string>();
    public List<string> Errors { get; set; } = new();
    public string Backup { get; set; } = "";
    public bool Saved { get; set; }
}

public static class StudyDeletion
{
    public static StudyDeletionResult Delete(string path, List<StudyCapture> records, ISet<string> selected, Action<string> recycle)
    {
        var result = new StudyDeletionResult { Remaining = new List<StudyCapture>(records) };
        // Duplicate ids abort before any backup or file is touched.
        if (records.GroupBy(x => x.Id).Any(g => g.Count() > 1)) throw new IOException("El registro tiene identificadores duplicados. No se borraron capturas.");
        var targets = records.Where(x => selected.Contains(x.Id)).ToArray();
        // With nothing selected, the result reports success without writing anything.
        if (targets.Length == 0) { result.Saved = true; return result; }
        // The backup sits beside the register and is named with a millisecond timestamp plus 8
        // GUID characters. It is written before any file is recycled.
        result.Backup = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, $"ixdezo-estudio-antes-de-borrar-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..8]}.json");
        StudyRules.Save(result.Backup, records);
        var removed = new HashSet<string>();
        // Selected captures sharing a file, compared case-insensitively, are handled as one group,
        // so the file is recycled once.
        foreach (var group in targets.GroupBy(x => x.File, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var file = Path.GetFullPath(group.Key);
                var isImage = string.Equals(Path.GetExtension(file), ".png", StringComparison.OrdinalIgnoreCase);
                var libraryFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "Videos");
                // A video qualifies only if every capture in the group is video and the file lies
                // directly in the Videos folder beside the register.
                var isVideo = VideoLibrary.Supported(file) && group.All(x => x.IsVideo) && string.Equals(Path.GetDirectoryName(file), libraryFolder, StringComparison.OrdinalIgnoreCase);
                // A relative path is rejected even though GetFullPath resolved it.
                if (!Path.IsPathFullyQualified(group.Key) || !isImage && !isVideo) throw new IOException("Solo se pueden borrar capturas PNG o videos de la biblioteca de Stream.");
                if (Directory.Exists(file)) throw new IOException("El destino no es un archivo de captura.");
                if (records.Any(x => !selected.Contains(x.Id) && string.Equals(Path.GetFullPath(x.File), file, StringComparison.OrdinalIgnoreCase))) throw new IOException("Otra captura sin seleccionar usa el mismo archivo. Seleccioná ambas para borrarlo.");
                // A file already missing still lets its records be removed.
                if (File.Exists(file)) recycle(file);
                foreach (var item in group) removed.Add(item.Id);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException or OperationCanceledException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                result.Errors.Add(Path.GetFileName(group.Key) + ": " + ex.Message);
            }
        }
        var remaining = records.Where(x => !removed.Contains(x.Id)).ToList();
        try
        {
            StudyRules.Save(path, remaining);
            result.Remaining = remaining;
            result.RemovedIds = removed.ToArray();
            result.Saved = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { result.Errors.Add("Los archivos enviados a la Papelera se conservan allí, pero no se pudo actualizar el registro: " + ex.Message); }
        return result;
    }
}

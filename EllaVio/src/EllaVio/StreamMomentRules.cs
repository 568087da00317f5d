/*
 * Records moments during a live stream as elapsed-time marks and groups them into runs. A run is
 * keyed by provider and by a derived broadcast start. FromObs and FromStreamlabs turn a provider's
 * status JSON into a StreamMomentTime, which holds elapsed milliseconds and the sample time, and
 * they throw IOException unless the stream is live. Add derives the start from that sample and
 * appends to a matching run or opens a new one. Video, Review and Time compute the positions that
 * Export prints. Load rejects out-of-range data, and Save writes through a temp file, keeping a
 * .previous copy.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace EllaVio;

/// <summary>
/// OriginUtc is the derived broadcast start, and OffsetSeconds shifts every moment of the run when
/// it is mapped onto a recorded video.
/// </summary>
public sealed class StreamMomentRun
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset OriginUtc { get; set; }
    public int OffsetSeconds { get; set; }
    public string Provider { get; set; } = "";
    public List<StreamMoment> Moments { get; set; } = new();
    /// <summary>
    /// Id[..4] needs an Id of at least four characters, which Load enforces for saved runs.
    /// </summary>
    public override string ToString() => OriginUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + " · " + Provider + " · " + Moments.Count + " marcas · " + Id[..4];
}

public sealed class StreamMomentBook
{
    public int BeforeSeconds { get; set; } = 60;
    public List<StreamMomentRun> Runs { get; set; } = new();
}

public sealed record StreamMomentTime(long Milliseconds, DateTimeOffset SampledUtc, string Reference);

public static class StreamMomentRules
{
    /// <summary>
    /// For example, 3,725,000 ms is 3725 s, giving "01:02:05". Negative input shows as zero, and
    /// hours are not wrapped at 24.
    /// </summary>
    public static string Time(long ms) { var s = Math.Max(0, ms) / 1000; return $"{s / 3600:00}:{(s / 60) % 60:00}:{s % 60:00}"; }
    /// <summary>
    /// The 1000L keeps the multiplication in long. For example, a mark at 90,000 ms with offset -10
    /// gives 80,000, and results below zero clamp to 0.
    /// </summary>
    public static long Video(StreamMomentRun run, StreamMoment marker) => Math.Max(0, marker.Milliseconds + run.OffsetSeconds * 1000L);
    /// <summary>
    /// Uses the BeforeSeconds stored on the mark, not the book's current value: 80,000 − 60×1000 =
    /// 20,000 ms, clamped at 0.
    /// </summary>
    public static long Review(StreamMomentRun run, StreamMoment marker) => Math.Max(0, Video(run, marker) - marker.BeforeSeconds * 1000L);

    public static StreamMomentTime FromObs(JsonElement model, DateTimeOffset now)
    {
        if (!model.TryGetProperty("outputActive", out var active) || active.ValueKind != JsonValueKind.True) throw new IOException("No hay una transmisión activa. Iniciá el stream en OBS y volvé a marcar.");
        if (model.TryGetProperty("outputReconnecting", out var reconnecting) && reconnecting.ValueKind == JsonValueKind.True) throw new IOException("OBS está reconectando. Esperá a que vuelva la emisión antes de marcar.");
        // 31,536,000,000 ms is 365 days, the largest elapsed time accepted.
        if (!model.TryGetProperty("outputDuration", out var value) || !value.TryGetInt64(out var ms) || ms < 0 || ms > 31_536_000_000) throw new IOException("OBS no informó un tiempo válido de transmisión.");
        return new(ms, now, "Tiempo de emisión informado por OBS");
    }

    public static StreamMomentTime FromStreamlabs(JsonElement model, DateTimeOffset now)
    {
        if (!model.TryGetProperty("streamingStatus", out var status) || status.GetString() != "live") throw new IOException("Streamlabs no está emitiendo o está reconectando. Esperá a que la transmisión esté en vivo.");
        // AssumeUniversal reads a timestamp without an offset as UTC.
        if (!model.TryGetProperty("streamingStatusTime", out var value) || !DateTimeOffset.TryParse(value.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var start))
            throw new IOException("Streamlabs no informó el inicio de su transmisión. No se guardó una marca aproximada.");
        // Elapsed time counts from the provider's live-status time, so it restarts whenever that
        // time changes.
        var ms = (now - start).TotalMilliseconds;
        if (!double.IsFinite(ms) || ms < 0 || ms > 31_536_000_000) throw new IOException("El reloj de Streamlabs no es válido. Revisá la hora de Windows.");
        return new((long)ms, now, "Tiempo desde el estado en vivo de Streamlabs; revisar tras reconexiones");
    }

    public static StreamMomentRun Add(StreamMomentBook book, string provider, StreamMomentTime sample, bool newSegment = false)
    {
        // For example, a sample taken at 20:00:00 reporting 90,000 ms gives an origin of 19:58:30.
        var origin = sample.SampledUtc - TimeSpan.FromMilliseconds(sample.Milliseconds);
        // Origins within 5 s count as the same broadcast, absorbing sampling jitter. The most
        // recent matching run wins.
        var run = book.Runs.LastOrDefault(r => r.Provider == provider && Math.Abs((r.OriginUtc - origin).TotalSeconds) <= 5);
        // A new run starts when one is forced, when nothing matches, or when the counter moved
        // back by more than 3 s. For example, a last mark at 50,000 and a new one at 46,000 gives
        // 49,000 < 50,000, so a new run starts.
        if (newSegment || run is null || run.Moments.LastOrDefault() is { } last && sample.Milliseconds + 3_000 < last.Milliseconds) { run = new() { Provider = provider, OriginUtc = origin }; book.Runs.Add(run); }
        // The lead time is copied per mark and clamped to 0–600, so later changes to the book
        // default leave existing marks alone.
        run.Moments.Add(new() { MarkedUtc = sample.SampledUtc, Milliseconds = sample.Milliseconds, BeforeSeconds = Math.Clamp(book.BeforeSeconds, 0, 600) });
        return run;
    }

    public static string Export(StreamMomentRun run)
    {
        var text = new StringBuilder("Órbita · Momentos del stream\n");
        text.AppendLine(run.ToString());
        text.AppendLine("Desfase aplicado al video: " + run.OffsetSeconds + " segundos. Hora original conservada.");
        foreach (var item in run.Moments)
        {
            text.AppendLine();
            text.AppendLine("Video " + Time(Video(run, item)) + " · Revisar desde " + Time(Review(run, item)) + " · Original " + Time(item.Milliseconds));
            text.AppendLine(item.Note);
        }
        return text.ToString();
    }

    public static StreamMomentBook Load(string path)
    {
        if (!File.Exists(path)) return new();
        var book = JsonSerializer.Deserialize<StreamMomentBook>(File.ReadAllText(path)) ?? throw new IOException("El archivo de momentos está vacío.");
        // Bounds are 0–600 s of lead time, an offset within ±1 day, and non-negative mark times.
        // Any null list or entry fails the whole file.
        if (book.Runs is null || book.BeforeSeconds is < 0 or > 600 || book.Runs.Any(r => r is null || r.Id is null || r.Id.Length < 4 || r.Moments is null || r.OffsetSeconds is < -86400 or > 86400 || r.Moments.Any(m => m is null || m.Milliseconds < 0 || m.BeforeSeconds is < 0 or > 600))) throw new IOException("El archivo de momentos no es válido.");
        return book;
    }

    public static void Save(string path, StreamMomentBook book)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        try
        {
            // UTF-8 is written without a BOM.
            File.WriteAllText(temp, JsonSerializer.Serialize(book, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            // The old file is copied before it is replaced, so the last good state survives as
            // .previous.
            if (File.Exists(path)) File.Copy(path, path + ".previous", true);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

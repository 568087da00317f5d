/*
 * Holds a marked moment: a fresh 32-digit hex GUID id, the mark time, a millisecond position,
 * BeforeSeconds (60 by default) and a note.
 */
namespace EllaVio;

/// <summary>Marked moment.</summary>
public sealed class StreamMoment
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset MarkedUtc { get; set; }
    public long Milliseconds { get; set; }
    public int BeforeSeconds { get; set; } = 60;
    public string Note { get; set; } = "";
}

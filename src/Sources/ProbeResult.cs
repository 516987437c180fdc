/*
 * These are plain data holders filled by ManifestProbe. ProbeResult describes a whole playlist:
 * variants for a master playlist, segments for a media playlist. ProbeSegment records the
 * zero-based text lines of its tags and its URI, so callers can edit the original text in place.
 * FilterResult reports the edited text together with removal counts or a Skip reason.
 */
namespace M3u8Player.Sources;

public sealed class ProbeResult
{
    public bool IsMaster { get; set; }
    public int TargetDuration { get; set; }
    public int MediaSequence { get; set; }
    public int DiscontinuityCount { get; set; }
    public bool Encrypted { get; set; }
    public List<string> CueMarkers { get; set; } = new();
    public List<ProbeVariant> Variants { get; set; } = new();
    public List<string> Hosts { get; set; } = new();
    public List<ProbeSegment> Segments { get; set; } = new();
}

public sealed class ProbeVariant
{
    public string Uri { get; set; } = "";
    public long Bandwidth { get; set; }
    public string Resolution { get; set; } = "";
}

public sealed class ProbeSegment
{
    /// <summary>
    /// One-based position in the playlist; the first segment has Index 1.
    /// </summary>
    public int Index { get; set; }
    public double Duration { get; set; }
    public string Uri { get; set; } = "";
    public string Name { get; set; } = "";
    public int DiscontinuityLine { get; set; }
    /// <summary>
    /// ExtInfLine and UriLine are zero-based line indices counted from #EXTM3U, for example 4 and 5
    /// in the media test.
    /// </summary>
    public int ExtInfLine { get; set; }
    public int UriLine { get; set; }
    public List<int> CueLines { get; set; } = new();
    public List<string> Flags { get; set; } = new();
}

public sealed class FilterResult
{
    public string Text { get; set; } = "";
    public bool Changed { get; set; }
    public int RemovedSegments { get; set; }
    public int RemovedBlocks { get; set; }
    /// <summary>
    /// Null when Filter went ahead; otherwise it holds the reason nothing was removed.
    /// </summary>
    public string? Skip { get; set; }
}

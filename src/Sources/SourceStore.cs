/*
 * Plain data types for a playable source: title, URL, optional group, Referer and User-Agent, and
 * for a series a list of named episode URLs.
 */
namespace M3u8Player.Sources;

public sealed class SourceEpisode
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class PlayableSource
{
    /// <summary>
    /// Defaults to a new GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Group { get; set; }
    public string? Referer { get; set; }
    public string? UserAgent { get; set; }
    public SourceKind Kind { get; set; }
    public List<SourceEpisode>? Episodes { get; set; }

    public override string ToString() => string.IsNullOrWhiteSpace(Title) ? Url : Title;
}

public enum SourceKind
{
    Single,
    Series
}

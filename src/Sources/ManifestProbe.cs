/*
 * Parses HLS playlist text in one pass, recording either master-playlist variants or media
 * segments along with the line indices of their tags. Each segment then gets heuristic flags: cue
 * markers, a discontinuity, a filename stem unlike the majority, ad-like path tokens, runs of
 * outlier durations, a foreign host and an unusual extension. Filter calls Analyze and deletes
 * only runs of "prefix"-flagged segments that sit between two discontinuity tags. It relies on
 * both methods splitting the same text with NormalizeLines, so the line indices agree. Any
 * exception or exceeded limit returns the input unchanged with a Skip reason.
 */
using System.Text.RegularExpressions;
namespace M3u8Player.Sources;
public static class ManifestProbe
{
    /// <summary>
    /// Group 1 is the key, group 3 a quoted value without its quotes, group 4 an unquoted value up
    /// to the next comma; e.g. RESOLUTION=1280x720,CODECS="a,b" gives 1280x720 and a,b.
    /// </summary>
    private static readonly Regex AttrRegex = new(
        "([A-Za-z0-9-]+)=(\"([^\"]*)\"|([^,]*))", RegexOptions.Compiled);
    /// <summary>
    /// Matched against whole path segments with the extension stripped, not as substrings.
    /// </summary>
    private static readonly HashSet<string> AdTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "ad", "ads", "advert", "adverts", "advertisement", "advertising", "gg", "ggw",
        "guanggao", "preroll", "midroll", "promo", "sponsor", "splash"
    };
    /// <summary>
    /// Matched as case-insensitive substrings anywhere in a tag line.
    /// </summary>
    private static readonly string[] CueTokens =
    {
        "EXT-X-CUE-OUT", "EXT-X-CUE-IN", "SCTE35", "EXT-OATCLS-SCTE35", "EXT-X-SCTE35"
    };
    private static readonly string[] KnownExts =
    {
        ".ts", ".m4s", ".mp4", ".m4v", ".aac", ".mp3", ".cmfv", ".cmfa", ".vtt"
    };

    /// <summary>
    /// Filter limits: a block needs at least 2 segments, and removal is refused above 80 segments,
    /// or above 25% once more than 12 would go; e.g. 13 of 40 is refused, 12 of 20 is allowed.
    /// </summary>
    private const int MinBlockSize = 2;
    private const int MaxRemovableSegments = 80;
    private const int MaxRemovablePercent = 25;
    private const int PercentGateMinSegments = 12;

    // 时长离群标记阈值
    private const double ShortRatio = 0.5;
    /// <summary>
    /// A run of at least 3 segments shorter than half the baseline, or at least 2 longer than 2.5
    /// times it, gets flagged.
    /// </summary>
    private const double LongRatio = 2.5;
    private const int ShortRunLength = 3;
    private const int LongRunLength = 2;

    /// <summary>
    /// Turns CRLF and lone CR into LF, so both passes see identical line indices; a trailing
    /// newline yields a final empty element.
    /// </summary>
    private static string[] NormalizeLines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>
    /// Tags set pending state that the next non-tag line consumes, as a variant if STREAM-INF is
    /// pending, otherwise as a media segment.
    /// </summary>
    public static ProbeResult Analyze(string text, string baseUrl)
    {
        var result = new ProbeResult();
        if (string.IsNullOrWhiteSpace(text)) return result;
        // With a missing or relative baseUrl, URIs stay as written; HostOf then returns "" for
        // relative ones, so they are never flagged cross-host.
        Uri? baseUri = Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsed) ? parsed : null;
        var lines = NormalizeLines(text);
        // 媒体段行：时长, 解析后 URI, #EXT-X-DISCONTINUITY 行号(-1 无), #EXTINF 行号, URI 行号(0 起)
        var entries = new List<(double Duration, string Uri, int DiscLine, int ExtInfLine, int UriLine, List<int> CueLines)>();
        var hosts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // -1 means no usable EXTINF, and such segments end up flagged "zero".
        double pendingDuration = -1;
        int pendingDiscLine = -1, pendingExtInfLine = -1;
        List<int> pendingCueLines = new();
        bool variantPending = false;
        long pendingBandwidth = 0;
        string pendingResolution = "";
        for (int i = 0; i < lines.Length; i++)
        {
            // Blank lines are skipped but still counted in i, so recorded indices point into the
            // split array.
            string line = lines[i].Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                result.IsMaster = true;
                variantPending = true;
                pendingBandwidth = AttrLong(line, "BANDWIDTH");
                pendingResolution = Attr(line, "RESOLUTION");
                continue;
            }
            if (line.StartsWith("#EXT-X-TARGETDURATION", StringComparison.OrdinalIgnoreCase))
            {
                result.TargetDuration = ParseInt(AfterColon(line));
                continue;
            }
            if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE", StringComparison.OrdinalIgnoreCase))
            {
                result.MediaSequence = ParseInt(AfterColon(line));
                continue;
            }
            if (line.Equals("#EXT-X-DISCONTINUITY", StringComparison.OrdinalIgnoreCase))
            {
                // Only the latest marker is attached; of two consecutive markers the earlier is
                // counted but belongs to no segment.
                pendingDiscLine = i; // 记下最近一个标记，复用于下一段
                result.DiscontinuityCount++;
                continue;
            }
            if (line.StartsWith("#EXT-X-KEY", StringComparison.OrdinalIgnoreCase))
            {
                // Any KEY tag without METHOD=NONE marks the playlist encrypted.
                if (!line.Contains("METHOD=NONE", StringComparison.OrdinalIgnoreCase))
                    result.Encrypted = true;
                continue;
            }
            if (ContainsCue(line))
            {
                pendingCueLines.Add(i);
                // Stored truncated to 120 characters; the line index waits for the next segment.
                result.CueMarkers.Add(line.Length > 120 ? line[..120] : line);
                continue;
            }
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                string value = AfterColon(line);
                int comma = value.IndexOf(',');
                string num = comma >= 0 ? value[..comma] : value;
                // Takes the number before the first comma with invariant culture, e.g.
                // "#EXTINF:4.004,title" gives 4.004; unparsable text gives -1.
                pendingDuration = double.TryParse(num.Trim(), System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : -1;
                pendingExtInfLine = i;
                continue;
            }
            if (line.StartsWith('#')) continue; // 其它标签忽略

            string uri = Resolve(baseUri, line);
            if (variantPending)
            {
                result.Variants.Add(new ProbeVariant
                {
                    Uri = uri,
                    Bandwidth = pendingBandwidth,
                    Resolution = pendingResolution
                });
                variantPending = false;
                pendingBandwidth = 0;
                pendingResolution = "";
                continue;
            }
            // Only media segments feed the host counts, not variant URIs.
            string host = HostOf(uri);
            if (host.Length > 0)
                hosts[host] = hosts.TryGetValue(host, out int cnt) ? cnt + 1 : 1;
            entries.Add((pendingDuration, uri, pendingDiscLine, pendingExtInfLine, i, pendingCueLines));
            pendingDuration = -1;
            pendingDiscLine = -1;
            pendingExtInfLine = -1;
            // A fresh list per segment, since the previous one now belongs to the stored entry.
            pendingCueLines = new();
        }

        // The most frequent host, even if it covers under half the segments.
        string majorityHost = hosts.Count == 0 ? "" : hosts.OrderByDescending(kv => kv.Value).First().Key;
        result.Hosts.AddRange(hosts.OrderByDescending(kv => kv.Value).Select(kv => kv.Key));

        // 中位数时长（只用正数）
        var sorted = entries.Where(e => e.Duration > 0).Select(e => e.Duration).OrderBy(d => d).ToList();
        // Upper median: with 4 sorted values it takes index 2; with no positive durations
        // TargetDuration is used instead.
        double median = sorted.Count == 0 ? 0 : sorted[sorted.Count / 2];
        double baseline = median > 0 ? median : result.TargetDuration;

        // 每个媒体段是否命中时长连续游程
        var runHit = new string[entries.Count];
        // With no durations and no target duration, no run flags are set.
        if (baseline > 0)
        {
            var durations = entries.Select(e => e.Duration).ToArray();
            // E.g. a median of 6 gives a short threshold of 3 and a long threshold of 15.
            MarkDurationRuns(durations, baseline * ShortRatio, ShortRunLength, above: false, runHit, "short");
            MarkDurationRuns(durations, baseline * LongRatio, LongRunLength, above: true, runHit, "long");
        }

        // 主流文件名前缀（词干去尾部数字）
        var stemCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            string stem = StemOf(e.Uri);
            if (stem.Length == 0) continue;
            stemCounts[stem] = stemCounts.TryGetValue(stem, out int c) ? c + 1 : 1;
        }
        string majorityStem = "";
        if (stemCounts.Count > 0)
        {
            var top = stemCounts.OrderByDescending(kv => kv.Value).First();
            // Unlike the host, a stem counts as majority only if it covers at least half of all
            // segments, e.g. 5 of 10.
            if (entries.Count > 0 && top.Value * 2 >= entries.Count) majorityStem = top.Key;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            string fileName = FileNameOf(e.Uri);
            var segment = new ProbeSegment
            {
                Index = i + 1,
                Duration = e.Duration,
                Uri = e.Uri,
                Name = fileName,
                DiscontinuityLine = e.DiscLine,
                ExtInfLine = e.ExtInfLine,
                UriLine = e.UriLine,
                CueLines = e.CueLines
            };
            if (e.CueLines.Count > 0) segment.Flags.Add("cue");
            if (e.DiscLine >= 0) segment.Flags.Add("discontinuity");
            // A segment whose stem is empty also differs from a non-empty majority stem and is
            // flagged.
            if (majorityStem.Length > 0 &&
                !StemOf(e.Uri).Equals(majorityStem, StringComparison.OrdinalIgnoreCase))
                segment.Flags.Add("prefix");
            if (HasAdToken(e.Uri)) segment.Flags.Add("keyword");
            // Run flags apply only to positive durations, so they never combine with "zero".
            if (e.Duration <= 0) segment.Flags.Add("zero");
            else if (runHit[i] != null) segment.Flags.Add(runHit[i]);
            string host = HostOf(e.Uri);
            if (majorityHost.Length > 0 && host.Length > 0 &&
                !host.Equals(majorityHost, StringComparison.OrdinalIgnoreCase))
                segment.Flags.Add("cross-host");
            if (!HasKnownExt(fileName)) segment.Flags.Add("odd-ext");
            result.Segments.Add(segment);
        }
        return result;
    }

    /// <summary>
    /// Only "prefix" flags and discontinuity positions decide removal; the other flags are not used
    /// here.
    /// </summary>
    public static FilterResult Filter(string text, string baseUrl)
    {
        // Every Skip path returns this object, carrying the untouched input and Changed false.
        var original = new FilterResult { Text = text };
        try
        {
            if (string.IsNullOrWhiteSpace(text))
                return Skip(original, "空清单");
            var probe = Analyze(text, baseUrl);
            if (probe.IsMaster || probe.Segments.Count == 0)
                return Skip(original, "不是分片清单");
            var segments = probe.Segments;
            bool Prefix(int idx) => idx >= 0 && idx < segments.Count && segments[idx].Flags.Contains("prefix");

            var remove = new bool[segments.Count];
            var blockDiscLines = new HashSet<int>();
            int blocks = 0, removedSegments = 0;
            int i = 0;
            while (i < segments.Count)
            {
                if (!Prefix(i)) { i++; continue; }
                int start = i;
                while (i < segments.Count && Prefix(i)) i++;
                // A block is removed only if a discontinuity precedes its first segment and the
                // next segment also has one; a block running to the end is kept. E.g. prefix
                // segments 5 to 7, with markers before 5 and 8, removes 5 to 7.
                bool beginsAfterDisc = segments[start].DiscontinuityLine >= 0;
                bool endsAtDisc = i < segments.Count && segments[i].DiscontinuityLine >= 0;
                if (i - start >= MinBlockSize && beginsAfterDisc && endsAtDisc)
                {
                    for (int j = start; j < i; j++) { remove[j] = true; removedSegments++; }
                    // The following segment's discontinuity line is dropped too, as each block
                    // segment's own marker is below, so no marker is left at the joins.
                    blockDiscLines.Add(segments[i].DiscontinuityLine);
                    blocks++;
                }
            }
            if (removedSegments == 0)
                return Skip(original, "未发现可安全删除的插播块");
            if (removedSegments > MaxRemovableSegments ||
                (removedSegments > PercentGateMinSegments && removedSegments * 100 > segments.Count * MaxRemovablePercent))
                return Skip(original, $"将删除 {removedSegments}/{segments.Count} 片，超过安全阈值");

            var dropLines = new HashSet<int>(blockDiscLines);
            for (int j = 0; j < segments.Count; j++)
            {
                if (!remove[j]) continue;
                // Only lines tied to a removed segment are dropped; other tags between them stay.
                if (segments[j].ExtInfLine >= 0) dropLines.Add(segments[j].ExtInfLine);
                if (segments[j].UriLine >= 0) dropLines.Add(segments[j].UriLine);
                if (segments[j].DiscontinuityLine >= 0) dropLines.Add(segments[j].DiscontinuityLine);
                foreach (int cueLine in segments[j].CueLines) dropLines.Add(cueLine);
            }
            // The output uses LF endings, with a newline after every kept element, the last one
            // included.
            var lines = NormalizeLines(text);
            var sb = new System.Text.StringBuilder(text.Length);
            for (int li = 0; li < lines.Length; li++)
            {
                if (dropLines.Contains(li)) continue;
                sb.Append(lines[li]).Append('\n');
            }
            return new FilterResult
            {
                Text = sb.ToString(),
                Changed = true,
                RemovedSegments = removedSegments,
                RemovedBlocks = blocks
            };
        }
        catch (Exception ex)
        {
            return Skip(original, "清洗异常：" + ex.Message);
        }
    }

    /// <summary>
    /// Mutates and returns the same instance.
    /// </summary>
    private static FilterResult Skip(FilterResult original, string reason)
    {
        original.Skip = reason;
        return original;
    }

    /// <summary>
    /// Scans maximal runs of qualifying values; non-positive durations break a run. The short and
    /// long passes cannot mark the same value, since no value is both below 0.5 and above 2.5 times
    /// the baseline.
    /// </summary>
    private static void MarkDurationRuns(double[] durations, double threshold, int minRun,
        bool above, string[] slot, string flag)
    {
        bool qualifies(double d) => d > 0 && (above ? d > threshold : d < threshold);
        int i = 0;
        while (i < durations.Length)
        {
            if (!qualifies(durations[i])) { i++; continue; }
            int start = i;
            while (i < durations.Length && qualifies(durations[i])) i++;
            if (i - start >= minRun)
                for (int j = start; j < i; j++) slot[j] = flag;
        }
    }

    private static bool ContainsCue(string line)
    {
        foreach (string token in CueTokens)
            if (line.Contains(token, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool HasAdToken(string uri)
    {
        // Relative URIs never match.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return false;
        foreach (string seg in parsed.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            string stem = seg;
            int dot = stem.LastIndexOf('.');
            // dot > 0 leaves names that begin with a dot whole.
            if (dot > 0) stem = stem[..dot];
            if (AdTokens.Contains(stem)) return true;
        }
        return false;
    }

    private static bool HasKnownExt(string name)
    {
        foreach (string ext in KnownExts)
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string HostOf(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) ? u.Host : "";

    private static string FileNameOf(string uri)
    {
        // A relative URI is returned whole, directories and query included.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return uri;
        string path = parsed.AbsolutePath;
        int slash = path.LastIndexOf('/');
        return slash < 0 ? path : path[(slash + 1)..];
    }

    /// <summary>
    /// Strips the extension, then trailing digits; e.g. ".../v/seg00123.ts" gives "seg", and an
    /// all-digit name gives "".
    /// </summary>
    private static string StemOf(string uri)
    {
        string name = FileNameOf(uri);
        int dot = name.LastIndexOf('.');
        if (dot > 0) name = name[..dot];
        int end = name.Length;
        while (end > 0 && char.IsDigit(name[end - 1])) end--;
        return name[..end];
    }

    /// <summary>
    /// Relative lines resolve against the base; absolute lines parse as themselves.
    /// </summary>
    private static string Resolve(Uri? baseUri, string line)
    {
        if (baseUri != null && Uri.TryCreate(baseUri, line, out var abs))
            return abs.ToString();
        return line;
    }

    private static string AfterColon(string line)
    {
        int idx = line.IndexOf(':');
        return idx < 0 ? "" : line[(idx + 1)..].Trim();
    }

    /// <summary>
    /// Failure gives 0, so a bad TargetDuration supplies no baseline.
    /// </summary>
    private static int ParseInt(string value) =>
        int.TryParse(value, System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : 0;

    // 属性清单里按键取值：带引号的保留引号内文本，未带引号的去首尾空白
    private static string Attr(string line, string key)
    {
        foreach (Match m in AttrRegex.Matches(line))
            if (string.Equals(m.Groups[1].Value, key, StringComparison.OrdinalIgnoreCase))
                return m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value.Trim();
        return "";
    }

    /// <summary>
    /// A missing or non-numeric attribute gives 0.
    /// </summary>
    private static long AttrLong(string line, string key) =>
        long.TryParse(Attr(line, key), System.Globalization.NumberStyles.Integer,
                      System.Globalization.CultureInfo.InvariantCulture, out long v) ? v : 0;
}

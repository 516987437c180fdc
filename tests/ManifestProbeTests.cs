/*
 * These xUnit tests fix the behaviour of ManifestProbe.Analyze and Filter on small inline
 * playlists resolved against Base, and of PlayableSource's display text. Media builds six-second
 * media playlists from a compact item list, and FlagsOf reduces Analyze output to one flag string
 * per segment.
 */
using M3u8Player.Sources;
using Xunit;

namespace M3u8Player.Tests;

public sealed class ManifestProbeTests
{
    private const string Base = "http://a.com/live/index.m3u8";

    // Each item is a 6-second segment's URI, or "|" for a discontinuity tag.
    private static string Media(params string[] items) =>
        "#EXTM3U\n#EXT-X-TARGETDURATION:6\n" +
        string.Concat(items.Select(s => s == "|" ? "#EXT-X-DISCONTINUITY\n" : $"#EXTINF:6,\n{s}\n"));

    /// <summary>
    /// Flags are joined with spaces, so an unflagged segment yields "".
    /// </summary>
    private static string[] FlagsOf(string text) =>
        ManifestProbe.Analyze(text, Base).Segments.Select(s => string.Join(" ", s.Flags)).ToArray();

    [Fact]
    public void AnalyzeReadsMediaPlaylist()
    {
        var result = ManifestProbe.Analyze(
            "#EXTM3U\n#EXT-X-TARGETDURATION:6\n#EXT-X-MEDIA-SEQUENCE:100\n" +
            "#EXT-X-KEY:METHOD=AES-128,URI=\"k.key\"\n#EXTINF:5.5,\nseg1.ts\n#EXTINF:6,\nhttp://b.com/x/seg2.ts\n", Base);

        Assert.False(result.IsMaster);
        Assert.Equal(6, result.TargetDuration);
        Assert.Equal(100, result.MediaSequence);
        Assert.True(result.Encrypted);
        // Hosts are distinct segment hosts in order: a.com comes from the relative seg1.ts and
        // b.com from the absolute URI.
        Assert.Equal(new[] { "a.com", "b.com" }, result.Hosts);
        var first = result.Segments[0];
        Assert.Equal((1, 5.5, "http://a.com/live/seg1.ts", "seg1.ts", 4, 5), (first.Index, first.Duration, first.Uri, first.Name, first.ExtInfLine, first.UriLine));
        Assert.Equal("http://b.com/x/seg2.ts", result.Segments[1].Uri);
    }

    [Fact]
    public void AnalyzeReadsMasterPlaylist()
    {
        var result = ManifestProbe.Analyze(
            "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000,CODECS=\"avc1.4d401e,mp4a.40.2\",RESOLUTION=640x360\nlow/index.m3u8\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=2500000,RESOLUTION=1280x720\nhttp://c.com/hd.m3u8\n", Base);

        Assert.True(result.IsMaster);
        Assert.Empty(result.Segments);
        // Variant hosts such as c.com are not collected into Hosts.
        Assert.Empty(result.Hosts);
        Assert.Equal(new[] { ("http://a.com/live/low/index.m3u8", 800000L, "640x360"), ("http://c.com/hd.m3u8", 2500000L, "1280x720") },
            result.Variants.Select(v => (v.Uri, v.Bandwidth, v.Resolution)));
    }

    [Theory]
    [InlineData("\n")]
    [InlineData("\r\n")]
    public void FilterRemovesAdBlockWithItsCueAndBothDiscontinuities(string newline)
    {
        // The ad block is a discontinuity, a CUE-OUT, two ad segments and a closing discontinuity;
        // all six lines go.
        var text = "#EXTM3U\n#EXTINF:6,\nmain1.ts\n#EXTINF:6,\nmain2.ts\n#EXT-X-DISCONTINUITY\n#EXT-X-CUE-OUT:12\n" +
                   "#EXTINF:6,\nad1.ts\n#EXTINF:6,\nad2.ts\n#EXT-X-DISCONTINUITY\n#EXTINF:6,\nmain3.ts\n";

        var result = ManifestProbe.Filter(text.Replace("\n", newline), Base);

        Assert.Null(result.Skip);
        Assert.True(result.Changed);
        Assert.Equal((1, 2), (result.RemovedBlocks, result.RemovedSegments));
        // Whatever newline the input used, the output joins with '\n' and keeps the trailing empty
        // line as a second newline.
        Assert.Equal("#EXTM3U\n#EXTINF:6,\nmain1.ts\n#EXTINF:6,\nmain2.ts\n#EXTINF:6,\nmain3.ts\n\n", result.Text);
    }

    [Fact]
    public void FilterSkipsWithReason()
    {
        static string? SkipOf(string text) => ManifestProbe.Filter(text, Base).Skip;
        var mains = Enumerable.Repeat("main1.ts", 14).ToArray();
        var ads = Enumerable.Repeat("ad1.ts", 13).ToArray();

        Assert.Equal("空清单", SkipOf(" "));
        Assert.Equal("不是分片清单", SkipOf("#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1\nlow.m3u8\n"));
        // Ad segments with no discontinuity around them are left alone.
        Assert.Equal("未发现可安全删除的插播块", SkipOf(Media("main1.ts", "main2.ts", "ad1.ts", "ad2.ts", "|", "main3.ts")));
        // A one-segment block between discontinuities with no cue tag is not removed.
        Assert.Equal("未发现可安全删除的插播块", SkipOf(Media("main1.ts", "main2.ts", "|", "ad1.ts", "|", "main3.ts")));
        // A block that runs to the end without a closing discontinuity is kept.
        Assert.Equal("未发现可安全删除的插播块", SkipOf(Media("main1.ts", "main2.ts", "main3.ts", "|", "ad1.ts", "ad2.ts")));
        // A block at the very start, preceded only by a discontinuity-sequence tag, is kept.
        Assert.Equal("未发现可安全删除的插播块", SkipOf(Media("ad1.ts", "ad2.ts", "|", "main1.ts", "main2.ts", "main3.ts")
            .Replace("#EXTM3U", "#EXTM3U\n#EXT-X-DISCONTINUITY-SEQUENCE:1")));
        // 14 main, 13 ad and 1 main segment give 28, and removing 13 of them is refused as over
        // the threshold.
        Assert.Equal("将删除 13/28 片，超过安全阈值", SkipOf(Media([.. mains, "|", .. ads, "|", "main1.ts"])));
        // A skip returns the input text unchanged, with Changed false.
        var skipped = ManifestProbe.Filter("#EXTM3U\n", Base);
        Assert.Equal(("#EXTM3U\n", false), (skipped.Text, skipped.Changed));
    }

    [Fact]
    public void AnalyzeFlagsDurationRuns()
    {
        // Three 1-second segments in a row are flagged short while the pair at 10 and 11 is not;
        // two 20s in a row are long while a lone 20 is not; 0 is zero.
        var durations = new[] { 6, 6, 6, 6, 6, 6, 1, 1, 1, 6, 1, 1, 6, 20, 20, 6, 20, 0 };
        var text = "#EXTM3U\n" + string.Concat(durations.Select((d, i) => $"#EXTINF:{d},\nseg{i}.ts\n"));

        Assert.Equal(new[] { "", "", "", "", "", "", "short", "short", "short", "", "", "", "", "long", "long", "", "", "zero" },
            FlagsOf(text));
    }

    [Fact]
    public void AnalyzeFlagsOddSegments()
    {
        // The Replace inserts a discontinuity and CUE-IN before main6.ts, which yields its "cue
        // discontinuity" flags.
        var text = Media("main1.ts", "main2.ts", "main3.ts", "http://b.com/live/main4.ts", "ads.ts", "loads.ts", "main5.jpg", "main6.ts")
            .Replace("#EXTINF:6,\nmain6.ts", "#EXT-X-DISCONTINUITY\n#EXT-X-CUE-IN\n#EXTINF:6,\nmain6.ts");

        // Only ads.ts gets "keyword"; loads.ts gets "prefix" alone, and the absolute b.com segment
        // is "cross-host".
        Assert.Equal(new[] { "", "", "", "cross-host", "prefix keyword", "prefix", "odd-ext", "cue discontinuity" }, FlagsOf(text));
    }

    [Fact]
    public void SourceShowsTitleOrUrl()
    {
        Assert.Equal("News", new PlayableSource { Title = "News", Url = Base }.ToString());
        // A whitespace-only title falls back to the URL.
        Assert.Equal(Base, new PlayableSource { Title = " ", Url = Base }.ToString());
    }
}

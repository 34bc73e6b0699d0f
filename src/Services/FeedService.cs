/*
 * Downloads up to ten news feeds in parallel, parses RSS, Atom and RDF into FeedItems, and merges
 * them into at most 60 items, newest first. For hands out one FeedService per distinct cleaned URL
 * list, so callers asking for the same feeds share one poller and its remembered items. FetchAsync
 * runs under the PolledService base. Each feed succeeds or fails on its own, and _lastGood keeps a
 * feed's last successful items so a dead feed still shows. The fetch throws only when every feed
 * fails, and Interval drops from fifteen to two minutes while LastError is set.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace NestDock.Services;

/// <summary>
/// Published is null when no date could be parsed, and such items sort last in the merged list.
/// </summary>
public sealed record FeedItem(string Title, string Link, string Source, DateTime? Published);

public sealed class FeedData
{
    public IReadOnlyList<FeedItem> Items { get; init; } = Array.Empty<FeedItem>();
    public int FeedsOk { get; init; }
    public int FeedsFailed { get; init; }
}

// RSS, Atom, RDF — all the same idea, handled through their local names. One slow publisher must
// not be able to make the widget go dark: every feed runs under its own timeout and failure, and
// when a feed stops answering we keep showing what it last gave us, dated as such.
public sealed class FeedService : PolledService<FeedData>
{
    /// <summary>
    /// Keyed by the cleaned URL list joined with newlines. The same feeds in a different order make
    /// a different key and a separate service.
    /// </summary>
    static readonly Dictionary<string, FeedService> Sets = new();
    readonly string[] _urls;
    /// <summary>
    /// Holds each URL's items from its last successful parse. A successful parse that found nothing
    /// replaces older items with an empty list.
    /// </summary>
    readonly Dictionary<string, List<FeedItem>> _lastGood = new();
    const int MaxBytes = 2 * 1024 * 1024;

    FeedService(string[] urls) => _urls = urls;

    /// <summary>Makes the Windows code pages that feeds declare, such as windows-1252, available
    /// to DownloadAsync; .NET offers only the Unicode ones and Latin-1 without this.</summary>
    static FeedService() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static FeedService For(IEnumerable<string> urls)
    {
        // URLs are trimmed, only http and https are kept, duplicates are dropped ignoring case,
        // and the list is capped at ten while keeping the caller's order.
        var list = urls.Select(u => u.Trim()).Where(IsWeb).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToArray();
        var key = string.Join("\n", list);
        lock (Sets)
            return Sets.TryGetValue(key, out var set) ? set : Sets[key] = new FeedService(list);
    }

    public bool HasFeeds => _urls.Length > 0;
    protected override TimeSpan Interval => LastError is null ? TimeSpan.FromMinutes(15) : TimeSpan.FromMinutes(2);

    protected override async Task<FeedData?> FetchAsync(CancellationToken cancel)
    {
        if (_urls.Length == 0)
            return null;
        var results = await Task.WhenAll(_urls.Select(async url =>
        {
            try
            {
                var body = await DownloadAsync(url, cancel).ConfigureAwait(false);
                return (url, Parse(body, url), true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested)
            {
                return (url, new List<FeedItem>(), false);
            }
        })).ConfigureAwait(false);
        var ok = results.Count(r => r.Item3);
        // With three feeds of which one fails, ok is 2, nothing is thrown, and FeedsFailed is 1.
        if (ok == 0)
            throw new IOException("None of the news feeds could be read.");
        var all = new List<FeedItem>();
        lock (_lastGood)
            foreach (var (url, items, success) in results)
            {
                if (success)
                    _lastGood[url] = items;
                // A feed that failed and never succeeded before adds nothing.
                if (_lastGood.TryGetValue(url, out var kept))
                    all.AddRange(kept);     // a failed feed shows what it last gave
            }
        // Undated items sort as DateTime.MinValue, so they fall to the end and are the first cut
        // by the limit of 60.
        var merged = all.OrderByDescending(i => i.Published ?? DateTime.MinValue).Take(60).ToList();
        return new FeedData { Items = merged, FeedsOk = ok, FeedsFailed = results.Length - ok };
    }

    static async Task<string> DownloadAsync(string url, CancellationToken cancel)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // This only catches a declared length. Undeclared or false lengths are stopped by the
        // running total in the loop.
        if (response.Content.Headers.ContentLength > MaxBytes)
            throw new InvalidDataException("Feed is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancel).ConfigureAwait(false)) > 0)
        {
            // The limit is 2,097,152 bytes, checked before each chunk is written, so the buffer
            // never grows past it.
            if (buffer.Length + read > MaxBytes)
                throw new InvalidDataException("Feed is too large.");
            buffer.Write(chunk, 0, read);
        }
        // honour the declared encoding; XDocument would guess from the prolog and get it wrong often
        var charset = response.Content.Headers.ContentType?.CharSet;
        var encoding = Encoding.UTF8;
        if (!string.IsNullOrEmpty(charset))
            try { encoding = Encoding.GetEncoding(charset.Trim('"')); } catch (ArgumentException) { }
        // GetBuffer avoids a copy. The buffer can be longer than the data, so the length is
        // limited to the bytes actually written.
        return encoding.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    static bool IsWeb(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    internal static List<FeedItem> Parse(string xml, string url)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,        // no network access, no internal entities
            XmlResolver = null,
            MaxCharactersFromEntities = 1024
        };
        // A byte order mark or whitespace before the XML declaration makes the reader fail, so
        // they are trimmed first.
        using var reader = XmlReader.Create(new StringReader(xml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t')), settings);
        var doc = XDocument.Load(reader);
        var root = doc.Root ?? throw new InvalidDataException("Empty feed.");
        // RSS keeps its title under channel, while Atom keeps it directly under the root.
        var feedTitle = Clean(
            (root.Elements().FirstOrDefault(e => e.Name.LocalName == "channel") ?? root)
                .Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value);
        if (feedTitle.Length == 0)
            feedTitle = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.Replace("www.", "") : url;
        var items = new List<FeedItem>();
        // Descendants also finds RDF items, which sit beside channel rather than inside it. Only
        // the first 40 per feed are read.
        foreach (var entry in doc.Descendants().Where(e => e.Name.LocalName is "item" or "entry").Take(40))
        {
            var title = Clean(Child(entry, "title"));
            var link = Child(entry, "link");
            if (link.Length == 0)   // Atom: <link href="..."/>
            {
                var links = entry.Elements().Where(x => x.Name.LocalName == "link").ToList();
                // Prefers a link with no rel or with rel="alternate", and otherwise takes the
                // first link.
                var via = links.FirstOrDefault(x => (string?)x.Attribute("rel") is null or "alternate") ?? links.FirstOrDefault();
                link = (string?)via?.Attribute("href") ?? "";
            }
            if (link.Length == 0)
                link = Child(entry, "guid");
            link = link.Trim();
            // Entries without a title or an http(s) link are skipped, including those whose guid
            // is not a URL.
            if (title.Length == 0 || !IsWeb(link))
                continue;
            var date = Child(entry, "pubDate");
            if (date.Length == 0)
                date = Child(entry, "published");   // Atom
            if (date.Length == 0)
                date = Child(entry, "updated");     // Atom fallback
            if (date.Length == 0)
                date = Child(entry, "date");        // RDF/Dublin Core
            items.Add(new FeedItem(title, link, feedTitle, ParseDate(date)));
        }
        return items;
    }

    /// <summary>
    /// Matches on local name, so namespace prefixes are ignored. Returns the first matching child
    /// with non-blank text, trimmed, or "" if there is none.
    /// </summary>
    static string Child(XElement e, string name) =>
        e.Elements().Where(x => x.Name.LocalName == name).Select(x => x.Value.Trim()).FirstOrDefault(v => v.Length > 0) ?? "";

    static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        text = WebUtility.HtmlDecode(text);
        // Decoding happens before stripping, so tags that arrive entity-encoded become real tags
        // and are removed here.
        text = Regex.Replace(text, "<[^>]+>", " ");      // a '>' inside a quoted attribute can end the tag early and leak text
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return text;
    }

    static DateTime? ParseDate(string text)
    {
        if (text.Length == 0)
            return null;
        // RFC 822 with an offset parses cleanly; with a timezone name it does not
        if (DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
            return when.LocalDateTime;
        // A value ending in a digit, a space and a two-to-four letter zone such as " EST" loses
        // the zone. The time is then read as UTC because of AssumeUniversal.
        var m = Regex.Match(text, @"^(.*\d)\s+[A-Za-z]{2,4}$");  // strip a trailing zone name, then retry
        if (m.Success && DateTimeOffset.TryParse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var again))
            return again.LocalDateTime;
        return null;
    }

    public static string Ago(DateTime? time)
    {
        if (time is not { } t) return "";
        // A time in the future gives a negative span, which shows as "now".
        var span = DateTime.Now - t;
        if (span.TotalMinutes < 1) return "now";
        // Values are truncated: 90 minutes reads "1 h ago".
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
        if (span.TotalDays < 7) return $"{(int)span.TotalDays} d ago";
        return t.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture);
    }
}

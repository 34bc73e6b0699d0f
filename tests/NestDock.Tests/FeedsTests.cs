/*
 * Tests the news feed reader and the Steam library reader, the two parts of the news and shelf
 * widgets that run without WPF. Parse gets one RSS, one Atom and one RDF document; the fetch runs
 * the service's own FetchAsync against feeds served from 127.0.0.1 (one in a Windows code page);
 * ReadGames reads a library folder written into a temp folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using NestDock.Services;

namespace NestDock.Tests;

public sealed class FeedsTests
{
    const string Rss = """
        <?xml version="1.0"?>
        <rss version="2.0"><channel><title>Daily &amp; Co</title>
          <item><title>First &lt;b&gt;bold&lt;/b&gt;</title><link>https://example.org/1</link><pubDate>Tue, 10 Jun 2025 04:00:00 GMT</pubDate></item>
          <item><title>No link, guid</title><guid>https://example.org/2</guid><pubDate>Tue, 10 Jun 2025 09:30:00 EST</pubDate></item>
          <item><title>Not a web link</title><link>mailto:a@example.org</link></item>
          <item><title>Undated</title><link>https://example.org/3</link></item>
        </channel></rss>
        """;

    const string Atom = """
        <feed xmlns="http://www.w3.org/2005/Atom"><title>Atom Site</title>
          <entry><title>Alpha</title><link rel="self" href="https://example.org/self"/><link rel="alternate" href="https://example.org/a"/>
            <published>2025-06-11T08:00:00Z</published><updated>2025-06-12T08:00:00Z</updated></entry>
          <entry><title>Beta</title><link href="https://example.org/b"/><updated>2025-06-09T08:00:00+02:00</updated></entry>
          <entry><title></title><link href="https://example.org/untitled"/></entry>
        </feed>
        """;

    const string Rdf = """
        <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns="http://purl.org/rss/1.0/" xmlns:dc="http://purl.org/dc/elements/1.1/">
          <channel><title>RDF News</title></channel>
          <item><title>One</title><link>https://example.org/r1</link><dc:date>2025-06-08T10:00:00Z</dc:date></item>
          <item><title>Two</title><link>https://example.org/r2</link><dc:date>2025-06-13T10:00:00Z</dc:date></item>
        </rdf:RDF>
        """;

    static DateTime Utc(int day, int hour, int minute = 0) => new DateTime(2025, 6, day, hour, minute, 0, DateTimeKind.Utc).ToLocalTime();

    [Fact]
    public void Rss_keeps_document_order_and_reads_links_and_dates()
    {
        var items = FeedService.Parse("\uFEFF  " + Rss, "https://example.org/feed");
        Assert.Equal(["First bold", "No link, guid", "Undated"], items.Select(i => i.Title));
        Assert.Equal(["https://example.org/1", "https://example.org/2", "https://example.org/3"], items.Select(i => i.Link));
        Assert.All(items, i => Assert.Equal("Daily & Co", i.Source));
        // A trailing zone name is dropped and the time read as UTC.
        Assert.Equal([Utc(10, 4), Utc(10, 9, 30), null], items.Select(i => i.Published));
    }

    [Fact]
    public void Atom_prefers_the_alternate_link_and_the_published_date()
    {
        var items = FeedService.Parse(Atom, "https://example.org/atom");
        Assert.Equal(["Alpha", "Beta"], items.Select(i => i.Title));
        Assert.Equal(["https://example.org/a", "https://example.org/b"], items.Select(i => i.Link));
        Assert.Equal([Utc(11, 8), Utc(9, 6)], items.Select(i => i.Published));
        Assert.All(items, i => Assert.Equal("Atom Site", i.Source));
    }

    [Fact]
    public void Rdf_finds_items_beside_the_channel()
    {
        var items = FeedService.Parse(Rdf, "https://www.example.net/rdf");
        Assert.Equal(["https://example.org/r1", "https://example.org/r2"], items.Select(i => i.Link));
        Assert.Equal([Utc(8, 10), Utc(13, 10)], items.Select(i => i.Published));
        Assert.All(items, i => Assert.Equal("RDF News", i.Source));
    }

    [Fact]
    public void A_feed_without_a_title_is_named_after_its_host()
    {
        var items = FeedService.Parse("<rss><channel><item><title>T</title><link>http://x.example/</link></item></channel></rss>",
            "https://www.news.example/rss");
        Assert.Equal("news.example", Assert.Single(items).Source);
    }

    /// <summary>Serves each path's body from a map the test may change; a missing path is a 404.</summary>
    sealed class FeedServer : IDisposable
    {
        readonly HttpListener _listener = new();
        public readonly Dictionary<string, string> Bodies = [];
        /// <summary>The charset the answers declare and the encoding their bodies are written in.</summary>
        public (string Charset, Encoding Encoding) Text = ("utf-8", Encoding.UTF8);
        public string Root { get; }

        public FeedServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                string? body;
                lock (Bodies) Bodies.TryGetValue(context.Request.Url!.AbsolutePath, out body);
                context.Response.StatusCode = body is null ? 404 : 200;
                context.Response.ContentType = "application/xml; charset=" + Text.Charset;
                var bytes = Text.Encoding.GetBytes(body ?? "");
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>Runs one pass of the service's own fetch, as its polling loop does.</summary>
    static Task<FeedData?> Fetch(FeedService service) =>
        (Task<FeedData?>)typeof(FeedService).GetMethod("FetchAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(service, [CancellationToken.None])!;

    [Fact]
    public async Task Fetch_merges_feeds_newest_first_and_keeps_a_dead_feeds_last_items()
    {
        using var server = new FeedServer();
        server.Bodies["/rss"] = Rss;
        server.Bodies["/atom"] = Atom;
        var service = FeedService.For([server.Root + "rss", " " + server.Root + "atom ", server.Root + "missing", "ftp://example.org/feed"]);

        var data = (await Fetch(service))!;
        Assert.Equal((2, 1), (data.FeedsOk, data.FeedsFailed));
        Assert.Equal(["Alpha", "No link, guid", "First bold", "Beta", "Undated"], data.Items.Select(i => i.Title));

        // The RSS feed goes away: its last items still show, and the pass counts it as failed.
        server.Bodies.Remove("/rss");
        server.Bodies["/atom"] = Rdf;
        data = (await Fetch(service))!;
        Assert.Equal((1, 2), (data.FeedsOk, data.FeedsFailed));
        Assert.Equal(["Two", "No link, guid", "First bold", "One", "Undated"], data.Items.Select(i => i.Title));

        // With every feed failing the pass throws, which the widget shows as unreachable.
        server.Bodies.Clear();
        await Assert.ThrowsAsync<IOException>(() => Fetch(service));
    }

    [Fact]
    public async Task Fetch_reads_a_feed_in_its_declared_windows_code_page()
    {
        using var server = new FeedServer();
        // Latin-1 writes é as the same byte, 0xE9, that windows-1252 reads.
        server.Text = ("windows-1252", Encoding.Latin1);
        server.Bodies["/cp"] = "<rss><channel><title>Café</title><item><title>Crème brûlée</title><link>https://example.org/c</link></item></channel></rss>";

        var item = Assert.Single((await Fetch(FeedService.For([server.Root + "cp"])))!.Items);
        Assert.Equal(("Crème brûlée", "Café"), (item.Title, item.Source));
    }

    [Fact]
    public async Task Fetch_without_feeds_gives_nothing()
    {
        var service = FeedService.For(["", "file:///etc/feed.xml"]);
        Assert.False(service.HasFeeds);
        Assert.Null(await Fetch(service));
    }

    static string Manifest(string id, string name, string flags = "4", string installdir = "") => $$"""
        "AppState"
        {
            "appid"        "{{id}}"
            "name"         "{{name}}"
            "StateFlags"   "{{flags}}"
            "installdir"   "{{installdir}}"
        }
        """;

    [Fact]
    public void ReadGames_reads_every_library_and_leaves_out_tools_and_unreadable_manifests()
    {
        using var folder = new TempFolder();
        var root = folder.Path;
        var second = Path.Combine(root, "more");
        var apps = Directory.CreateDirectory(Path.Combine(root, "steamapps")).FullName;
        var moreApps = Directory.CreateDirectory(Path.Combine(second, "steamapps")).FullName;
        var escaped = second.Replace("\\", "\\\\");
        File.WriteAllText(Path.Combine(apps, "libraryfolders.vdf"), $$"""
            // written by the test
            "libraryfolders"
            {
                "0" { "path" "{{escaped}}" }
                "1" "{{escaped}}\\"
                "2" "relative\\games"
            }
            """);

        File.WriteAllText(Path.Combine(apps, "appmanifest_10.acf"), Manifest("10", "zeta Quest"));
        var cache = Directory.CreateDirectory(Path.Combine(root, "appcache", "librarycache")).FullName;
        File.WriteAllText(Path.Combine(cache, "10_icon.jpg"), "");
        File.WriteAllText(Path.Combine(moreApps, "appmanifest_20.acf"), Manifest("20", "Alpha Run", "1030", "Alpha"));
        var game = Directory.CreateDirectory(Path.Combine(second, "steamapps", "common", "Alpha")).FullName;
        File.WriteAllText(Path.Combine(game, "Alpha.exe"), "x");
        File.WriteAllBytes(Path.Combine(game, "Launcher.exe"), new byte[100]);
        File.WriteAllBytes(Path.Combine(game, "unins000.exe"), new byte[1000]);

        File.WriteAllText(Path.Combine(apps, "appmanifest_228980.acf"), Manifest("228980", "Common Redist"));
        File.WriteAllText(Path.Combine(apps, "appmanifest_30.acf"), Manifest("30", "Proton 9.0"));
        File.WriteAllText(Path.Combine(apps, "appmanifest_31.acf"), Manifest("31", "Some Dedicated Server"));
        File.WriteAllText(Path.Combine(apps, "appmanifest_40.acf"), Manifest("40", "Not Installed", "2"));
        File.WriteAllText(Path.Combine(apps, "appmanifest_41.acf"), Manifest("41a", "Bad Id"));
        File.WriteAllText(Path.Combine(apps, "appmanifest_42.acf"), "\"Other\" { }");
        var locked = Path.Combine(moreApps, "appmanifest_50.acf");
        File.WriteAllText(locked, Manifest("50", "Locked Game"));

        IReadOnlyList<SteamGame> games;
        using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            games = SteamLibrary.ReadGames(root);

        Assert.Equal([("20", "Alpha Run"), ("10", "zeta Quest")], games.Select(g => (g.AppId, g.Name)));
        Assert.Equal(Path.Combine(game, "Alpha.exe"), games[0].IconPath);
        Assert.Equal(Path.Combine(cache, "10_icon.jpg"), games[1].IconPath);
    }

    [Fact]
    public void ReadGames_of_a_folder_without_libraries_is_empty()
    {
        using var folder = new TempFolder();
        Assert.Empty(SteamLibrary.ReadGames(folder.Path));
    }
}

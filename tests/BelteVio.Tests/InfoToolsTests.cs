/*
 * Tests the weather and news tools with an HttpClient whose WebAnswers handler replies from a
 * function instead of the network and records each request. Harness wires one such client into
 * WetterService and NachrichtenService, passes them to InfoTools.Create and wraps the result in
 * McpHarness, which each tool test disposes. The news parsers are also checked per source format
 * through FetchAllAsync, with sample files read from the samples folder beside this source file.
 * One weather test takes the real network path and runs only when https_proxy points at 127.0.0.1.
 */
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BelteVio.Services;

namespace BelteVio.Tests;

/// <summary>Answers every request with the given function and records the requests.</summary>
internal sealed class WebAnswers(Func<HttpRequestMessage, (int Status, string Body)> answer) : HttpMessageHandler
{
    /// <summary>
    /// Adds are locked on the list itself, since requests to several sources may arrive in
    /// parallel; tests read the list only after the call has finished.
    /// </summary>
    public readonly List<(Uri Uri, string Body)> Requests = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before the answer function runs, so recorded requests include POST
        // payloads.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
        lock (Requests) Requests.Add((request.RequestUri!, body));
        var (status, text) = answer(request);
        // The cast lets answer functions give statuses such as 404 as plain ints; every body is
        // sent as text content.
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(text) };
    }

    /// <summary>
    /// CallerFilePath supplies the compile-time path of the calling source file, so samples are
    /// read from beside the test sources, not from the build output.
    /// </summary>
    public static string Sample(string name, [CallerFilePath] string here = "")
        => File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "samples", name));
}

public class InfoToolsTests
{
    private static (McpHarness Mcp, WebAnswers Web) Harness(Func<HttpRequestMessage, (int, string)> answer)
    {
        var web = new WebAnswers(answer);
        var http = new HttpClient(web);
        return (new McpHarness(InfoTools.Create(new WetterService(http, McpHarness.Log), new NachrichtenService(http, McpHarness.Log))), web);
    }

    [Fact]
    public async Task Wetter_AsksForThePositionAndDays_DailyMinMaxSkipsEntriesWithoutTemperature()
    {
        // Only the three entries with a numeric temperature are expected in hourly; 2025-06-01
        // gives min 4 and max 9.5, and for 2025-06-02 the only value, -1, is the max.
        var (mcp, web) = Harness(_ => (200, """
            {"weather":[{"timestamp":"2025-06-01T10:00:00+00:00","temperature":9.5,"condition":"dry","wind_speed":12},
            {"timestamp":"2025-06-01T11:00:00+00:00","temperature":4},{"timestamp":"2025-06-01T12:00:00+00:00","temperature":null},
            {"timestamp":"2025-06-02T00:00:00+00:00"},{"timestamp":"2025-06-02T01:00:00+00:00","temperature":-1}]}
            """));
        using var _ = mcp;
        var (text, isError) = await mcp.CallAsync("wetter", new { lat = 49.99, lon = 9.58, tage = 2 });

        Assert.False(isError, text);
        // The query dates are in UTC, and last_date is today plus tage, here 2.
        var today = DateTime.UtcNow;
        Assert.Equal($"lat=49.99&lon=9.58&date={today:yyyy-MM-dd}&last_date={today.AddDays(2):yyyy-MM-dd}",
            web.Requests.Single().Uri.Query.TrimStart('?'));
        using var doc = JsonDocument.Parse(text);
        Assert.Equal(3, doc.RootElement.GetProperty("hourly").GetArrayLength());
        var day = doc.RootElement.GetProperty("daily").GetProperty("2025-06-01");
        Assert.Equal((4d, 9.5d), (day.GetProperty("min").GetDouble(), day.GetProperty("max").GetDouble()));
        Assert.Equal(-1d, doc.RootElement.GetProperty("daily").GetProperty("2025-06-02").GetProperty("max").GetDouble());
    }

    [Fact]
    public async Task Nachrichten_KeepsItemsWithinTheAge_OnlyFromTheFilteredSources()
    {
        // Builds an RSS item whose pubDate lies the given number of hours in the past, in RFC 1123
        // format.
        string Item(string slug, double hours) => $"<item><title>{slug}</title><link>https://www.mainfranken24.de/{slug}/</link>"
            + $"<pubDate>{DateTimeOffset.UtcNow.AddHours(-hours).ToString("r", CultureInfo.InvariantCulture)}</pubDate></item>";
        var (mcp, web) = Harness(_ => (200, $"<rss><channel>{Item("neu", 2)}{Item("alt", 30)}</channel></rss>"));
        using var _ = mcp;

        // Without max_alter_stunden the 2-hour item is kept and the 30-hour item dropped; with 48
        // hours both are kept.
        var (recent, isError) = await mcp.CallAsync("nachrichten", new { quellen = new[] { "mainfranken24" } });
        var (all, _) = await mcp.CallAsync("nachrichten", new { max_alter_stunden = 48, quellen = new[] { "mainfranken24" } });

        Assert.False(isError, recent);
        Assert.Contains("/neu/", recent);
        Assert.DoesNotContain("/alt/", recent);
        Assert.Contains("/alt/", all);
        // Both calls reach only the one filtered source, at its feed address.
        Assert.All(web.Requests, r => Assert.Equal("https://www.mainfranken24.de/feed/", r.Uri.AbsoluteUri));
    }

    [Fact]
    public async Task NachrichtenQuellen_ReportsCountsAndErrors_ZeroParsedItemsIsAnError()
    {
        // Routes by host: one source gets a sample with one article, one gets an empty page, and
        // every other host gets 404.
        var (mcp, _) = Harness(r => r.RequestUri!.Host switch
        {
            "www.br.de" => (200, WebAnswers.Sample("br.html")),
            "www.infranken.de" => (200, "<html></html>"),
            _ => (404, "not found"),
        });
        using var _ = mcp;

        var (text, isError) = await mcp.CallAsync("nachrichten_quellen");

        Assert.False(isError, text);
        var status = JsonSerializer.Deserialize<List<NachrichtenService.QuellenStatus>>(text)!;
        // The status list has one entry per source, 25 in all, whether the fetch failed or not.
        Assert.Equal(25, status.Count);
        var br = status.Single(s => s.Url.Contains("br.de"));
        Assert.Equal((1, null), (br.Artikel, br.Fehler));
        // A page that parses to zero articles counts as an error starting with '0 ', even though
        // HTTP succeeded.
        Assert.All(status.Where(s => s.Url.Contains("www.infranken.de")), s => Assert.StartsWith("0 ", s.Fehler));
        Assert.Contains("404", status.Single(s => s.Url.Contains("aschaffenburg.news")).Fehler);
    }

    [Theory]
    [InlineData("landkreis-main-spessart/c-blaulicht", "meine-news.html", 1, "Brand in Lohr", "https://www.meine-news.de/landkreis-main-spessart/c-blaulicht/brand_a1", "Blaulicht", "Main-Spessart", "2025-06-01T00:00:00")]
    [InlineData("infranken.de/lk/main-spessart", "infranken.html", 1, "Unfall bei Gemünden", "https://www.infranken.de/lk/main-spessart/unfall-art-1", "Allgemein", "Main-Spessart", "2025-06-01T14:30:00")]
    [InlineData("aschaffenburg.news", "aschaffenburg-news.html", 1, "Stadtfest", "https://aschaffenburg.news/aktuelles/stadtfest.html", "Allgemein", "Aschaffenburg", "2025-06-01T08:00:00")]
    [InlineData("main-spessart.de/aktuelles", "main-spessart.html", 1, "Impftermine", "https://www.main-spessart.de/aktuelles/pm-1", "Allgemein", "Main-Spessart", "2025-06-01T00:00:00")]
    [InlineData("primavera24", "primavera24.html", 1, "Markt in Lohr", "https://www.primavera24.de/n/1", "Allgemein", "Lohr", "2025-06-01T09:15:00")]
    [InlineData("mainfranken24", "wordpress.xml", 2, "Fest & Markt", "https://mainfranken.news/fest/", "Allgemein", "Regional", "2025-06-01T08:00:00")]
    [InlineData("regio-main-spessart", "wordpress.xml", 2, "Fest & Markt", "https://mainfranken.news/fest/", "Allgemein", "Main-Spessart", "2025-06-01T08:00:00")]
    [InlineData("polizei-und-justiz", "wordpress.xml", 1, "Fest & Markt", "https://mainfranken.news/fest/", "Blaulicht", "Mainfranken", "2025-06-01T08:00:00")]
    [InlineData("kreis_miltenberg", "main-echo.xml", 1, "Brand in Miltenberg", "https://www.main-echo.de/a-1", "Allgemein", "Miltenberg", "2025-06-01T10:00:00")]
    [InlineData("br.de", "br.html", 1, "Hochwasser am Main", "https://www.br.de/nachrichten/bayern/hochwasser,U1", "Allgemein", "Unterfranken", "2025-06-01T07:00:00")]
    public async Task EachSourceFormatParses(string filter, string sample, int count, string title, string url, string category, string region, string publishedUtc)
    {
        // Every request gets the same sample, and the filter must pick exactly one source, as the
        // single-request assertion checks.
        var web = new WebAnswers(_ => (200, WebAnswers.Sample(sample)));
        var artikel = await new NachrichtenService(new HttpClient(web), McpHarness.Log).FetchAllAsync(100_000, [filter]);

        Assert.Single(web.Requests);
        Assert.Equal(count, artikel.Count);
        var a = artikel[0];
        Assert.Equal((title, url, category, region), (a.Title, a.Url, a.Category, a.Region));
        // Published is compared in UTC in the sortable 's' pattern, so the offset written in the
        // sample does not matter.
        Assert.Equal(publishedUtc, a.Published.UtcDateTime.ToString("s", CultureInfo.InvariantCulture));
    }

    [Fact]
    public async Task SameUrlInSeveralSources_KeepsOneCopyWithTheBestRankedCategory()
    {
        // The upper-case filter selects four sources here; all four return the same sample.
        var web = new WebAnswers(_ => (200, WebAnswers.Sample("main-echo.xml")));
        var artikel = await new NachrichtenService(new HttpClient(web), McpHarness.Log).FetchAllAsync(100_000, ["MAIN-ECHO"]);

        Assert.Equal(4, web.Requests.Count);
        // The duplicate article is kept once, with Blaulicht as its category.
        Assert.Equal("Blaulicht", Assert.Single(artikel).Category);
    }

    [Fact]
    public async Task Wetter_ThroughTheWebStandIn()
    {
        // Only when run-tests.sh started stubs/web and pointed https_proxy at it.
        if (Environment.GetEnvironmentVariable("https_proxy") is not { } proxy || !proxy.StartsWith("http://127.0.0.1:")) return;
        // A plain HttpClient uses the https_proxy variable, so this request goes through the local
        // web service instead of a WebAnswers handler.
        var json = await new WetterService(new HttpClient(), McpHarness.Log).FetchWetterAsync(49.99, 9.58, 1);
        Assert.Equal(25, JsonDocument.Parse(json).RootElement.GetProperty("hourly").GetArrayLength());
    }
}

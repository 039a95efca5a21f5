/*
 * Fetches a fixed list of regional news pages and feeds in parallel and turns each into Artikel
 * objects with a parser chosen by a substring of the source URL. Parsers use regular expressions
 * over HTML or RSS text, except one that reads JSON embedded in the page. FetchAllAsync merges all
 * results, drops articles older than the requested window, keeps one article per URL and sorts
 * newest first. HealthAsync runs the same download and parse per source and reports counts, newest
 * date, timing and errors instead. A failing source yields an empty list or an error status and
 * never fails the whole call.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelteVio.Helpers;
using BelteVio.Models;

namespace BelteVio.Services;

public class NachrichtenService
{
    /// <summary>
    /// Each entry is fetched as its own request. ParseSource picks the parser by substring of the
    /// URL, and FetchAllAsync filters these entries by case-insensitive substring.
    /// </summary>
    private static readonly string[] Quellen =
    [
        "https://www.meine-news.de/landkreis-main-spessart/c-blaulicht",          // Blaulicht-Kategorie Main-Spessart
        "https://www.meine-news.de/landkreis-aschaffenburg/c-blaulicht",         // Blaulicht-Kategorie Aschaffenburg
        "https://www.meine-news.de/landkreis-miltenberg/c-blaulicht",            // Blaulicht-Kategorie Miltenberg
        "https://www.meine-news.de/aschaffenburg",                               // Aschaffenburg allgemein
        "https://www.meine-news.de/landkreis-main-spessart",                     // Main-Spessart allgemein
        "https://aschaffenburg.news/aktuelles.html",                             // Aschaffenburg.News
        "https://www.infranken.de/lk/aschaffenburg/uebersicht/",                 // Infranken Aschaffenburg
        "https://www.infranken.de/lk/main-spessart/uebersicht/",                 // Infranken Main-Spessart
        "https://www.main-spessart.de/aktuelles/pressemitteilungen",             // Pressemitteilungen Landratsamt
        "https://www.primavera24.de/aktuelles/news",                             // primavera24 Lohr
        "https://www.mainfranken24.de/feed/",                                    // MainFranken24 (Lohr/Main-Spessart)
        "https://www.regio-main-spessart.com/feed/",                             // Regio-Portal Main-Spessart
        "https://www.main-echo.de/storage/rss/rss/stadt_kreis_aschaffenburg.xml", // MainEcho Aschaffenburg allgemein
        "https://www.main-echo.de/storage/rss/rss/kreis_miltenberg.xml",         // MainEcho Miltenberg allgemein
        "https://www.main-echo.de/storage/rss/rss/kreis_main_spessart.xml",      // MainEcho Main-Spessart allgemein
        "https://www.main-echo.de/storage/rss/rss/blaulicht.xml",                // MainEcho Blaulicht (Spessart)
        "https://www.br.de/nachrichten/themen/unterfranken,UZlMw8z",             // BR24 Unterfranken
        "https://mainfranken.news/rubrik/city-news/lohr-am-main/feed/",          // mainfranken.news Lohr am Main
        "https://mainfranken.news/rubrik/city-news/aschaffenburg-city-news/feed/", // mainfranken.news Aschaffenburg City
        "https://mainfranken.news/rubrik/lokalnachrichten/lk_mainspessart/feed/",   // mainfranken.news LK Main-Spessart
        "https://mainfranken.news/rubrik/lokalnachrichten/lk_aschaffenburg/feed/",  // mainfranken.news LK Aschaffenburg
        "https://mainfranken.news/rubrik/polizei-und-justiz/feed/",              // mainfranken.news Polizei & Justiz
        "https://mainfranken.news/rubrik/events/feed/",                          // mainfranken.news Events
        "https://mainfranken.news/rubrik/politik/feed/",                         // mainfranken.news Politik
        "https://mainfranken.news/rubrik/geschaeftswelt/feed/"                   // mainfranken.news Geschaeftswelt
    ];

    // Regionssignale fuer die mainfranken.news-Themenfeeds (Teilsuche in Kategorien und Titel)
    private static readonly string[] RegionSchluessel =
    [
        "aschaffenburg", "main-spessart", "mainspessart", "lohr", "miltenberg"
    ];

    /// <summary>
    /// Artikel counts every parsed item, Aktuell only those inside the age window, NeuesterArtikel
    /// is the latest Published as a round-trip "o" string, Ms covers download plus parse, and
    /// Fehler holds an exception message or a note when nothing was parsed.
    /// </summary>
    public record QuellenStatus(string Url, int Artikel, int Aktuell, string? NeuesterArtikel, long Ms, string? Fehler);

    /// <summary>
    /// Rang fuer die Dedupe-Auswahl: taucht eine URL in mehreren Quellen auf, gewinnt die Rubrik
    /// mit dem niedrigsten Rang.
    /// </summary>
    private static int KategorieRang(string k) => k switch
    {
        "Blaulicht" => 0,
        "Events" => 1,
        "Politik" => 2,
        "Wirtschaft" => 3,
        _ => 4
    };

    /// <summary>
    /// One client is shared by all requests, which run concurrently.
    /// </summary>
    private readonly HttpClient _http;
    private readonly LogService _log;

    public NachrichtenService(HttpClient http, LogService log)
    {
        _http = http;
        _log = log;
    }

    /// <summary>
    /// A null or empty filter selects every source. With the filter ["blaulicht"], the four URLs
    /// containing that word are fetched and the rest are skipped.
    /// </summary>
    public async Task<List<Artikel>> FetchAllAsync(int maxAlterStunden, string[]? quellenFilter = null)
    {
        IEnumerable<string> quellen = Quellen;
        if (quellenFilter != null && quellenFilter.Length > 0)
            quellen = Quellen.Where(q => quellenFilter.Any(f => q.Contains(f, StringComparison.OrdinalIgnoreCase)));

        // ToArray starts every download at once. Task.WhenAll then returns the result lists in the
        // same order as the sources.
        var fetcher = quellen.Select(FetchOneSourceAsync).ToArray();
        var ergebnisse = await Task.WhenAll(fetcher);
        // The cutoff is taken after all downloads finish. With 24, an article qualifies when
        // Published is at most 24 hours before that moment.
        var grenze = DateTimeOffset.UtcNow.AddHours(-maxAlterStunden);

        // Age filtering runs before dedupe. Grouping is by exact, case-sensitive URL. Because
        // OrderBy is stable and the results keep source order, a tie in category rank goes to the
        // source listed first in Quellen. Articles whose date could not be parsed got the current
        // UTC time while parsing, so they always pass a non-negative window.
        var alle = ergebnisse
            .SelectMany(r => r)
            .Where(a => a.Published >= grenze)
            .GroupBy(a => a.Url)
            .Select(g => g.OrderBy(a => KategorieRang(a.Category)).First())
            .OrderByDescending(a => a.Published)
            .ToList();

        _log.Info(Loc.L($"[NachrichtenService] FetchAllAsync: {alle.Count} Artikel nach Dedupe/Filter", $"[NachrichtenService] FetchAllAsync: {alle.Count} articles after dedupe/filter"));
        return alle;
    }

    /// <summary>
    /// Any exception, from the download or from parsing (for example a missing JSON property), is
    /// logged as a warning and turns into an empty list, so Task.WhenAll in the caller never
    /// faults.
    /// </summary>
    private async Task<List<Artikel>> FetchOneSourceAsync(string url)
    {
        try
        {
            var html = await _http.GetStringAsync(url);
            var ergebnis = ParseSource(url, html);
            _log.Info(Loc.L($"[NachrichtenService] {url}: {ergebnis.Count} Artikel geparst", $"[NachrichtenService] {url}: {ergebnis.Count} articles parsed"));
            return ergebnis;
        }
        catch (Exception ex)
        {
            _log.Warn(Loc.L($"[NachrichtenService] Quelle nicht erreichbar ({url}): {ex.Message}", $"[NachrichtenService] source unreachable ({url}): {ex.Message}"));
            return [];
        }
    }

    /// <summary>
    /// The first substring that matches wins, and a URL matching none of them yields no articles.
    /// Parsers that derive category or region from the URL also receive it.
    /// </summary>
    private static List<Artikel> ParseSource(string url, string html)
    {
        if (url.Contains("meine-news.de")) return ParseMeineNews(html, url);
        if (url.Contains("infranken.de")) return ParseInfranken(html, url);
        if (url.Contains("aschaffenburg.news")) return ParseAschaffenburgNews(html);
        if (url.Contains("main-spessart.de")) return ParseMainSpessart(html);
        if (url.Contains("primavera24.de")) return ParsePrimavera24(html);
        if (url.Contains("mainfranken24.de")) return ParseWordPressRss(html, "mainfranken24.de", "Regional");
        if (url.Contains("regio-main-spessart.com")) return ParseWordPressRss(html, "regio-main-spessart.com", "Main-Spessart");
        if (url.Contains("mainfranken.news")) return ParseMainfrankenNews(html, url);
        if (url.Contains("main-echo.de")) return ParseMainEcho(html, url);
        if (url.Contains("br.de")) return ParseBrDe(html);
        return [];
    }

    /// <summary>
    /// Checks every source regardless of any filter and does no dedupe, so counts are per source.
    /// </summary>
    public async Task<List<QuellenStatus>> HealthAsync(int maxAlterStunden)
    {
        // Alle Quellen parallel pruefen, jede mit eigener Laufzeitmessung
        var grenze = DateTimeOffset.UtcNow.AddHours(-maxAlterStunden);
        var aufgaben = Quellen.Select(async url =>
        {
            // The stopwatch starts before the request, so Ms on failure is the time until the
            // exception.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var html = await _http.GetStringAsync(url);
                var artikel = ParseSource(url, html);
                // Max throws on an empty sequence, so it runs only when at least one article
                // exists. The nullable cast lets the empty case be null.
                var neuesteZeit = artikel.Count > 0 ? (DateTimeOffset?)artikel.Max(x => x.Published) : null;
                // A successful request that parses zero items still sets Fehler to a note, which
                // tells an empty source apart from a working one.
                return new QuellenStatus(url, artikel.Count, artikel.Count(x => x.Published >= grenze), neuesteZeit?.ToString("o"), sw.ElapsedMilliseconds, artikel.Count == 0 ? Loc.L("0 Artikel geparst (Layout geaendert?)", "0 articles parsed (layout changed?)") : null);
            }
            catch (Exception ex)
            {
                return new QuellenStatus(url, 0, 0, null, sw.ElapsedMilliseconds, ex.Message);
            }
        }).ToArray();

        return (await Task.WhenAll(aufgaben)).ToList();
    }

    // --- meine-news: Listenkarte -------------------------------------------------------
    private static List<Artikel> ParseMeineNews(string html, string sourceUrl)
    {
        var artikel = new List<Artikel>();
        // Each card is an article element whose class contains content-card. The lazy group with
        // Singleline stops at the first closing tag after the opening tag.
        var karten = Regex.Matches(html, @"<article[^>]*class=""[^""]*content-card[^""]*""[^>]*>(.*?)</article>", RegexOptions.Singleline);

        foreach (Match karte in karten)
        {
            var block = karte.Groups[1].Value;
            // A card without a headline of exactly this class is skipped. Group 1 is the relative
            // link and group 2 the raw headline markup.
            var titelMatch = Regex.Match(block, @"<h3[^>]*class=""content-card-headline""[^>]*>\s*<a href=""([^""]+)""[^>]*>(.*?)</a>", RegexOptions.Singleline);
            if (!titelMatch.Success) continue;
            var href = titelMatch.Groups[1].Value;
            // Kicker-Block aus dem Headline-Link entfernen, sonst landet er im Titel
            var titel = StripTags(Regex.Replace(titelMatch.Groups[2].Value, @"<div[^>]*class=""kicker""[^>]*>.*?</div>", "", RegexOptions.Singleline)).Trim();
            // Only https image URLs in data-src with these extensions count. When there is no
            // match, Groups[1].Value is an empty string, so ImageUrl becomes "".
            var imageMatch = Regex.Match(block, @"data-src=""(https://[^""]+\.(?:jpg|jpeg|png|webp))");
            var summaryMatch = Regex.Match(block, @"<p class=""line-clamp""[^>]*>(.*?)</p>", RegexOptions.Singleline);
            // The card date is dd.MM.yy with no time. A missing date gives "" and falls back to
            // the current time in ParseGermanShortDate.
            var dateMatch = Regex.Match(block, @"<li class=""content-card-meta-date"">\s*([\d.]+)\s*</li>");

            if (string.IsNullOrEmpty(titel) || string.IsNullOrEmpty(href)) continue;

            // The href is treated as site-relative and always prefixed with the host. The category
            // is Blaulicht only when the source URL contains that word.
            artikel.Add(new Artikel
            {
                Title = titel,
                Summary = StripTags(summaryMatch.Groups[1].Value).Trim(),
                Url = "https://www.meine-news.de" + href,
                ImageUrl = imageMatch.Groups[1].Value,
                Source = "meine-news.de",
                Category = sourceUrl.Contains("blaulicht") ? "Blaulicht" : "Allgemein",
                Region = DetectRegion(sourceUrl),
                Published = ParseGermanShortDate(dateMatch.Groups[1].Value)
            });
        }
        return artikel;
    }

    // --- infranken.de Uebersichtsseite --------------------------------------------------
    private static List<Artikel> ParseInfranken(string html, string sourceUrl)
    {
        var artikel = new List<Artikel>();
        // Every article element is a candidate, and blocks without a heading or link are dropped
        // below.
        var bloecke = Regex.Matches(html, @"<article[^>]*>(.*?)</article>", RegexOptions.Singleline);

        foreach (Match blockMatch in bloecke)
        {
            var block = blockMatch.Groups[1].Value;
            // Takes the first heading of any level in the block as the title.
            var titelMatch = Regex.Match(block, @"<h\d[^>]*>(.*?)</h\d>", RegexOptions.Singleline);
            // Takes the first href attribute anywhere in the block, not necessarily the one inside
            // the heading.
            var linkMatch = Regex.Match(block, @"href=""([^""]+)""");
            var imageMatch = Regex.Match(block, @"src=""(https://[^""]+\.(?:jpg|png|webp))""");
            // Reads the datetime attribute of a time tag whose class starts with post-published.
            // ParseIsoLocalDate expects minute precision without an offset.
            var dateMatch = Regex.Match(block, @"<time[^>]*class=""post-published[^""]*""[^>]*datetime=""([^""]+)""");

            if (string.IsNullOrEmpty(titelMatch.Groups[1].Value) || !linkMatch.Success) continue;

            var titel = StripTags(titelMatch.Groups[1].Value).Trim();
            var href = linkMatch.Groups[1].Value;
            // Absolute links are kept unchanged, and relative ones get the host prefixed.
            var absolute = href.StartsWith("http") ? href : $"https://www.infranken.de{href}";

            artikel.Add(new Artikel
            {
                Title = titel,
                Summary = "",
                Url = absolute,
                ImageUrl = imageMatch.Groups[1].Value,
                Source = "infranken.de",
                Category = "Allgemein",
                Region = DetectRegion(sourceUrl),
                Published = ParseIsoLocalDate(dateMatch.Groups[1].Value)
            });
        }
        return artikel;
    }

    // --- aschaffenburg.news/aktuelles.html ---------------------------------------------
    private static List<Artikel> ParseAschaffenburgNews(string html)
    {
        var artikel = new List<Artikel>();
        // Attribute values on this page are unquoted, so they are captured up to whitespace or
        // '>'. The title link must follow the time tag within 600 characters, or that pair is not
        // matched.
        var matches = Regex.Matches(html,
            @"<time[^>]*datetime=([^\s>]+)[^>]*itemprop=datePublished>.{0,600}?<div class=article-title><h3[^>]*>\s*<a href=([^\s>]+)[^>]*>(.*?)</a>",
            RegexOptions.Singleline);

        foreach (Match m in matches)
        {
            var datetime = m.Groups[1].Value;
            var href = m.Groups[2].Value;
            var titel = StripTags(m.Groups[3].Value).Trim();
            if (string.IsNullOrEmpty(titel)) continue;

            var absolute = href.StartsWith("http") ? href : $"https://aschaffenburg.news{href}";
            // An unparseable datetime falls back to the current UTC time, which keeps the article
            // inside any age window.
            var date = DateTimeOffset.TryParse(datetime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : DateTimeOffset.UtcNow;

            artikel.Add(new Artikel
            {
                Title = titel,
                Summary = "",
                Url = absolute,
                ImageUrl = "",
                Source = "aschaffenburg.news",
                Category = "Allgemein",
                Region = "Aschaffenburg",
                Published = date
            });
        }
        return artikel;
    }

    // --- main-spessart.de Pressemitteilungen ---------------------------------------------
    private static List<Artikel> ParseMainSpessart(string html)
    {
        var artikel = new List<Artikel>();

        // A block runs from a div whose id is artikel_id followed by digits up to the clear div
        // plus the closing div after it. A block without that ending is not matched.
        var bloecke = Regex.Matches(html,
            @"<div id=""artikel_id_\d+""[^>]*class=""artikel_uebersicht[^""]*"">(.*?)<div class=""clear""></div>\s*</div>",
            RegexOptions.Singleline);

        foreach (Match blockMatch in bloecke)
        {
            var block = blockMatch.Groups[1].Value;

            var titelMatch = Regex.Match(block, @"<h2><a href=""([^""]+)""[^>]*>(.*?)</a></h2>", RegexOptions.Singleline);
            if (!titelMatch.Success) continue;

            var href = titelMatch.Groups[1].Value;
            var absolute = href.StartsWith("http") ? href : $"https://www.main-spessart.de{href}";
            var titel = StripTags(titelMatch.Groups[2].Value).Trim();

            // The image is taken from an inline CSS background-image and used exactly as written
            // between the parentheses.
            var imageMatch = Regex.Match(block, @"background-image:\s*url\(([^)]+)\)");
            var teaserMatch = Regex.Match(block, @"<div class=""c_teaser"">\s*<p>(.*?)</p>", RegexOptions.Singleline);

            var teaserRaw = teaserMatch.Groups[1].Value;
            // Teaser beginnt mit dem Datum im <sup>-Tag (dd.MM.yyyy), gefolgt von einem optionalen
            // <br>; beides wird vom Fliesstext abgetrennt
            var datumMatch = Regex.Match(teaserRaw, @"<sup>(\d{2}\.\d{2}\.\d{4})</sup>\s*(?:<br\s*/?>)?");
            // When a date is found, the summary is the text after the whole match, so neither the
            // date nor the optional line break ends up in it. Without a date, the full teaser is
            // used.
            var text = datumMatch.Success ? teaserRaw[(datumMatch.Index + datumMatch.Length)..] : teaserRaw;
            var summary = StripTags(text).Trim();

            // A teaser date becomes midnight UTC of that day, and a missing date becomes the
            // current time.
            var datum = datumMatch.Success
                ? ParseGermanLongDate(datumMatch.Groups[1].Value)
                : DateTimeOffset.UtcNow;

            artikel.Add(new Artikel
            {
                Title = titel,
                Summary = summary,
                Url = absolute,
                ImageUrl = imageMatch.Groups[1].Value,
                Source = "main-spessart.de",
                Category = "Allgemein",
                Region = "Main-Spessart",
                Published = datum
            });
        }

        return artikel;
    }

    // --- primavera24.de/aktuelles/news --------------------------------------------------
    private static List<Artikel> ParsePrimavera24(string html)
    {
        var artikel = new List<Artikel>();
        // One pattern per teaser captures link, first srcset URL (up to its width descriptor),
        // title, date, time and place. A teaser whose markup deviates anywhere in that chain is
        // skipped entirely.
        var bloecke = Regex.Matches(html,
            @"class=""col-xs-6 col-sm-4 col-gutter-lr teaser-list-item""><a\s+href=""([^""]+)"">.*?data-srcset=""([^""\s]+)\s.*?<h3>(.*?)</h3><div\s+class=""caption"">([\d.]+),\s*([\d:]+)\s*Uhr in ([^<]+)</div>",
            RegexOptions.Singleline);

        foreach (Match m in bloecke)
        {
            var href = m.Groups[1].Value;
            var image = m.Groups[2].Value;
            var titel = StripTags(m.Groups[3].Value).Trim();
            var datum = m.Groups[4].Value;
            var zeit = m.Groups[5].Value;
            var ort = m.Groups[6].Value.Trim();

            if (string.IsNullOrEmpty(titel) || string.IsNullOrEmpty(href)) continue;

            // The parsed DateTime has unspecified kind, so the DateTimeOffset constructor applies
            // the local offset of the machine running the service.
            var date = DateTime.TryParseExact(datum + " " + zeit, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
                ? new DateTimeOffset(dt)
                : DateTimeOffset.UtcNow;

            artikel.Add(new Artikel
            {
                Title = titel,
                Summary = "",
                Url = href,
                ImageUrl = image,
                Source = "primavera24.de",
                Category = "Allgemein",
                Region = ort == "Primaveraland" ? "Regional" : ort,
                Published = date
            });
        }
        return artikel;
    }

    // --- mainfranken24.de / regio-main-spessart.com (WordPress-Standard-RSS 2.0) -------
    private static List<Artikel> ParseWordPressRss(string xml, string sourceName, string region)
    {
        var artikel = new List<Artikel>();
        // Items are found by plain tag matching, not an XML parser. Namespaces or attributes on
        // the item tag would prevent a match.
        var items = Regex.Matches(xml, @"<item>(.*?)</item>", RegexOptions.Singleline);

        foreach (Match itemMatch in items)
        {
            var item = itemMatch.Groups[1].Value;
            // StripTags also decodes entities, so an encoded ampersand in the title becomes a
            // plain one.
            var titel = StripTags(Regex.Match(item, @"<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value).Trim();
            var link = Regex.Match(item, @"<link>(.*?)</link>", RegexOptions.Singleline).Groups[1].Value.Trim();
            var pubDate = Regex.Match(item, @"<pubDate>(.*?)</pubDate>", RegexOptions.Singleline).Groups[1].Value.Trim();
            // The description is read only when it is wrapped in CDATA, otherwise Summary stays
            // empty.
            var beschreibung = StripTags(Regex.Match(item, @"<description>\s*<!\[CDATA\[(.*?)\]\]>\s*</description>", RegexOptions.Singleline).Groups[1].Value).Trim();

            var enclosureMatch = Regex.Match(item, @"<enclosure url=""([^""]+)""");
            // Erst Enclosure, sonst das erste img-Tag im Item
            var imageUrl = enclosureMatch.Groups[1].Value;
            if (string.IsNullOrEmpty(imageUrl))
                imageUrl = Regex.Match(item, @"<img[^>]*src=""([^""]+)""").Groups[1].Value;

            // Items without a title or link are dropped after all fields are read.
            if (string.IsNullOrEmpty(titel) || string.IsNullOrEmpty(link)) continue;

            artikel.Add(new Artikel
            {
                Title = titel,
                Summary = beschreibung,
                Url = link,
                ImageUrl = imageUrl,
                Source = sourceName,
                Category = "Allgemein",
                Region = region,
                Published = ParseRfc822Date(pubDate)
            });
        }
        return artikel;
    }

    // --- mainfranken.news (WordPress-RSS) -----------------------------------------------
    private static List<Artikel> ParseMainfrankenNews(string xml, string sourceUrl)
    {
        // Branches are tested in order, and any URL that reaches the end becomes Wirtschaft.
        // regionFiltern is true only for the statewide topic feeds.
        string category;
        string region;
        bool regionFiltern;
        if (sourceUrl.Contains("lohr-am-main"))
        {
            category = "Allgemein";
            region = "Main-Spessart";
            regionFiltern = false;
        }
        else if (sourceUrl.Contains("aschaffenburg-city"))
        {
            category = "Allgemein";
            region = "Aschaffenburg";
            regionFiltern = false;
        }
        else if (sourceUrl.Contains("lk_mainspessart"))
        {
            category = "Allgemein";
            region = "Main-Spessart";
            regionFiltern = false;
        }
        else if (sourceUrl.Contains("lk_aschaffenburg"))
        {
            category = "Allgemein";
            region = "Aschaffenburg";
            regionFiltern = false;
        }
        else if (sourceUrl.Contains("polizei-und-justiz"))
        {
            category = "Blaulicht";
            region = "Mainfranken";
            regionFiltern = true;
        }
        else if (sourceUrl.Contains("events"))
        {
            category = "Events";
            region = "Mainfranken";
            regionFiltern = true;
        }
        else if (sourceUrl.Contains("politik"))
        {
            category = "Politik";
            region = "Mainfranken";
            regionFiltern = true;
        }
        else
        {
            category = "Wirtschaft";
            region = "Mainfranken";
            regionFiltern = true;
        }

        // Reuses the generic RSS parser for all fields, then overwrites the category. The lambda
        // changes the parsed objects, which the list holds.
        var items = ParseWordPressRss(xml, "mainfranken.news", region);
        var gefilterte = items.Select(a =>
        {
            a.Category = category;
            return a;
        }).ToList();

        // Stadt- und Landkreis-Feeds sind bereits regional
        if (!regionFiltern) return gefilterte;

        // Themen-Feeds decken ganz Mainfranken ab: nur Artikel mit Regionssignal in Kategorien
        // oder Titel behalten
        var trefferUrls = new HashSet<string>();
        // A second pass over the raw XML decides region relevance. It looks at the CDATA
        // categories and the raw, unstripped title, so a category such as one containing "Lohr"
        // matches "lohr" regardless of case.
        foreach (Match itemMatch in Regex.Matches(xml, @"<item>(.*?)</item>", RegexOptions.Singleline))
        {
            var item = itemMatch.Groups[1].Value;
            // The link is trimmed the same way as in ParseWordPressRss, so the set lookup below
            // compares equal strings.
            var link = Regex.Match(item, @"<link>(.*?)</link>", RegexOptions.Singleline).Groups[1].Value.Trim();
            var kategorien = string.Join(" ", Regex.Matches(item, @"<category><!\[CDATA\[(.*?)\]\]></category>").Select(c => c.Groups[1].Value));
            var text = kategorien + " " + Regex.Match(item, @"<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value;
            if (RegionSchluessel.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase)))
                trefferUrls.Add(link);
        }

        // An article is kept only if its URL was marked, so items without a region keyword
        // disappear. A topic feed with none yields an empty list.
        return gefilterte
            .Where(a => trefferUrls.Contains(a.Url))
            .ToList();
    }

    // --- main-echo.de RSS ---------------------------------------------------------------
    private static List<Artikel> ParseMainEcho(string xml, string sourceUrl)
    {
        var artikel = new List<Artikel>();
        // The category is Blaulicht only for a feed URL containing that word, otherwise Allgemein.
        var category = sourceUrl.Contains("blaulicht") ? "Blaulicht" : "Allgemein";

        var items = Regex.Matches(xml, @"<item>(.*?)</item>", RegexOptions.Singleline);
        foreach (Match itemMatch in items)
        {
            var item = itemMatch.Groups[1].Value;
            // The title is read only inside CDATA. A plain title yields "" and the item is skipped
            // below.
            var titel = StripTags(Regex.Match(item, @"<title>\s*<!\[CDATA\[(.*?)\]\]>\s*</title>", RegexOptions.Singleline).Groups[1].Value).Trim();
            var link = Regex.Match(item, @"<link>(.*?)</link>", RegexOptions.Singleline).Groups[1].Value.Trim();
            var pubDate = Regex.Match(item, @"<pubDate>(.*?)</pubDate>", RegexOptions.Singleline).Groups[1].Value.Trim();
            var beschreibung = StripTags(Regex.Match(item, @"<description>\s*<!\[CDATA\[(.*?)\]\]>\s*</description>", RegexOptions.Singleline).Groups[1].Value).Trim();
            // Takes the first img tag anywhere in the item, which can sit inside the description.
            // ImageUrl stays "" if none exists.
            var imageMatch = Regex.Match(item, @"<img[^>]*src=""([^""]+)""");

            if (string.IsNullOrEmpty(titel) || string.IsNullOrEmpty(link)) continue;

            artikel.Add(new Artikel
            {
                Title = titel,
                Summary = beschreibung,
                Url = link,
                ImageUrl = imageMatch.Groups[1].Value,
                Source = "main-echo.de",
                Category = category,
                Region = DetectRegion(sourceUrl),
                Published = ParseRfc822Date(pubDate)
            });
        }
        return artikel;
    }

    // --- br.de (Next.js __NEXT_DATA__ JSON) ----------------------------------------------
    private static List<Artikel> ParseBrDe(string html)
    {
        var artikel = new List<Artikel>();

        // Seitendaten liegen als JSON im Script-Block __NEXT_DATA__
        var match = Regex.Match(html, @"<script id=""__NEXT_DATA__""[^>]*>(.*?)</script>", RegexOptions.Singleline);
        if (!match.Success) return artikel;

        using var doc = JsonDocument.Parse(match.Groups[1].Value);
        // GetProperty throws when any step of this path is missing. The callers catch that and
        // report the source as empty or failed.
        var nodes = doc.RootElement
            .GetProperty("props")
            .GetProperty("pageProps")
            .GetProperty("tagPage")
            .GetProperty("boardsSectionsByBoardId")
            .GetProperty("nodes");

        foreach (var section in nodes.EnumerateArray())
        {
            var items = section.GetProperty("boardsSectionsItemsByBoardsSectionId").GetProperty("nodes");
            foreach (var entry in items.EnumerateArray())
            {
                // Board entries without an article object, such as non-article tiles, are skipped.
                if (!entry.TryGetProperty("articleByArticleId", out var article) || article.ValueKind != JsonValueKind.Object)
                    continue;

                // A JSON null turns into "" through GetString and is skipped below. A missing
                // property still throws.
                var titel = article.GetProperty("title").GetString() ?? "";
                var path = article.GetProperty("path").GetString() ?? "";
                if (string.IsNullOrEmpty(titel) || string.IsNullOrEmpty(path)) continue;

                // An image URL is used only when image is an object with a url property, otherwise
                // it is "".
                var imageUrl = article.TryGetProperty("image", out var image) && image.ValueKind == JsonValueKind.Object
                        && image.TryGetProperty("url", out var src)
                    ? src.GetString() ?? ""
                    : "";

                var teaser = article.TryGetProperty("teaserText", out var teaserEl)
                    ? (teaserEl.GetString() ?? "").Trim()
                    : "";

                // A missing or unparseable publication date falls back to the current UTC time.
                var date = article.TryGetProperty("publicationDate", out var publicationDateElement)
                    && DateTimeOffset.TryParse(publicationDateElement.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var pubDate)
                        ? pubDate
                        : DateTimeOffset.UtcNow;

                artikel.Add(new Artikel
                {
                    Title = titel.Trim(),
                    Summary = teaser,
                    Url = path.StartsWith("http") ? path : $"https://www.br.de{path}",
                    ImageUrl = imageUrl,
                    Source = "br.de",
                    Category = "Allgemein",
                    Region = "Unterfranken",
                    Published = date
                });
            }
        }

        return artikel;
    }

    /// <summary>
    /// Parses with the invariant culture so month and day names are read in English. Failure
    /// returns the current UTC time, keeping the item inside any non-negative window.
    /// </summary>
    private static DateTimeOffset ParseRfc822Date(string dateStr)
    {
        return DateTimeOffset.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt
            : DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The result is midnight UTC of the given day. With a 24-hour window at 15:00 UTC, an article
    /// dated the previous day counts as 39 hours old and is filtered out, even if it appeared that
    /// evening.
    /// </summary>
    private static DateTimeOffset ParseGermanShortDate(string dateStr)
    {
        // dd.MM.yy
        return DateTime.TryParseExact(dateStr, "dd.MM.yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? new DateTimeOffset(dt.Date, TimeSpan.Zero)
            : DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The value carries no offset, so the constructor applies the local offset of the host
    /// machine. Failure returns the current UTC time.
    /// </summary>
    private static DateTimeOffset ParseIsoLocalDate(string dateStr)
    {
        // infranken.de <time datetime="yyyy-MM-ddTHH:mm"> ohne Zeitzonenangabe
        return DateTime.TryParseExact(dateStr, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? new DateTimeOffset(dt)
            : DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Like the short form but with a four-digit year. The result is midnight UTC of that day, or
    /// the current time when parsing fails.
    /// </summary>
    private static DateTimeOffset ParseGermanLongDate(string dateStr)
    {
        // dd.MM.yyyy
        return DateTime.TryParseExact(dateStr, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? new DateTimeOffset(dt.Date, TimeSpan.Zero)
            : DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Tags are removed before entities are decoded, so encoded text like "&amp;lt;b&amp;gt;"
    /// survives as literal "&lt;b&gt;" rather than being stripped. "&amp;amp;" becomes "&amp;".
    /// </summary>
    private static string StripTags(string html)
    {
        var noTags = Regex.Replace(html, @"<[^>]+>", "");
        return WebUtility.HtmlDecode(noTags);
    }

    /// <summary>
    /// Case-sensitive checks in this order: a URL containing aschaffenburg wins even if it names
    /// another area. Underscore and lohr variants cover feed file names, and anything else becomes
    /// Regional.
    /// </summary>
    private static string DetectRegion(string url)
    {
        if (url.Contains("aschaffenburg")) return "Aschaffenburg";
        if (url.Contains("miltenberg")) return "Miltenberg";
        if (url.Contains("main-spessart") || url.Contains("main_spessart") || url.Contains("lohr")) return "Main-Spessart";
        return "Regional";
    }
}

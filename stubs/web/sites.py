"""Answers of the web stand-in (stubs/web/proxy.py), by host and path: Bright Sky weather computed from
position and hour, a licence service that always refuses, and a few news sources in their own formats
with items dated relative to the time of the request. answer() returns (status, content type, text).
"""
import json, math, urllib.parse
from datetime import date, datetime, timedelta, timezone
from email.utils import format_datetime
from xml.sax.saxutils import escape

UTC = timezone.utc
CET = timezone(timedelta(hours=1))
HOSTS = {"api.brightsky.dev", "licensing.example", "www.mainfranken24.de", "www.main-echo.de",
         "mainfranken.news", "www.meine-news.de"}


def answer(host, method, target, body):
    path, _, query = target.partition("?")
    if host == "api.brightsky.dev" and path == "/weather" and method == "GET":
        return weather(urllib.parse.parse_qs(query, keep_blank_values=True))
    if host == "licensing.example" and path in ("/mcp-abo/activate.php", "/mcp-abo/deactivate.php"):
        return licence(method, body)
    page = NEWS.get((host, path))
    if page and method == "GET":
        return 200, page[0], page[1](datetime.now(UTC))
    return 404, "text/plain", "not found: " + path + "\n"


def weather(q):
    try:
        lat, lon = float(q["lat"][0]), float(q["lon"][0])
        first, last = date.fromisoformat(q["date"][0]), date.fromisoformat(q["last_date"][0])
    except (KeyError, ValueError) as e:
        return error(400, "bad or missing parameter: %s" % e)
    if not (math.isfinite(lat) and math.isfinite(lon) and abs(lat) <= 90 and abs(lon) <= 180):
        return error(400, "lat/lon out of range")
    if not 0 <= (last - first).days <= 10:
        return error(400, "last_date must be 0 to 10 days after date")
    start = datetime(first.year, first.month, first.day, tzinfo=UTC)
    entries = []
    # Like Bright Sky: hourly records from date 00:00 through last_date 00:00, in UTC.
    for h in range((last - first).days * 24 + 1):
        t = start + timedelta(hours=h)
        doy, solar = t.timetuple().tm_yday, (t.hour + lon / 15) % 24
        season = -10 * math.cos(2 * math.pi * (doy - 15) / 365) * abs(lat) / 50
        temp = round(30 - 0.45 * abs(lat) + season + 5 * math.sin(2 * math.pi * (solar - 9) / 24) + 0.02 * lon, 1)
        wet = math.sin(lat * 1.3 + lon * 0.9 + doy * 0.5 + t.hour / 6)
        condition = ("snow" if temp < 1 else "rain") if wet > 0.6 else "fog" if wet < -0.85 else "dry"
        entries.append({"timestamp": t.isoformat(), "source_id": 1, "temperature": temp, "condition": condition,
                        "wind_speed": round(8 + 6 * abs(math.sin(lat * 0.7 + lon * 0.3 + t.hour / 4 + doy)), 1)})
    sources = [{"id": 1, "lat": round(lat, 2), "lon": round(lon, 2), "observation_type": "forecast"}]
    return 200, "application/json", json.dumps({"weather": entries, "sources": sources})


def licence(method, body):
    if method != "POST":
        return error(405, "POST only")
    try:
        req = json.loads(body or b"null")
        ok = isinstance(req, dict) and isinstance(req.get("sub"), str) and isinstance(req.get("dev"), str)
    except ValueError:
        ok = False
    # The stand-in knows no subscription at all: every well-formed request is refused as unknown.
    return error(403, "unknown", key="error") if ok else error(400, "bad_request", key="error")


def error(status, text, key="detail"):
    return status, "application/json", json.dumps({key: text})


# --- news ------------------------------------------------------------------------------------
# (title, link, age in minutes, categories, summary)
DUP = ("Unfall auf der B26 bei Lohr: zwei Verletzte", "https://www.main-echo.de/region/kreis-main-spessart/unfall-b26-lohr-art-7104",
       180, [], "Zwei Autos stießen am Morgen zusammen.")


def rss(items, now, cdata_title, offset):
    out = []
    for title, link, age, cats, summary in items:
        t = escape(title) if not cdata_title else "<![CDATA[" + title + "]]>"
        cat = "".join("<category><![CDATA[%s]]></category>" % c for c in cats)
        out.append("<item><title>%s</title><link>%s</link><pubDate>%s</pubDate>%s"
                   "<description><![CDATA[<p>%s</p>]]></description>"
                   "<enclosure url=\"%s.jpg\" type=\"image/jpeg\" /></item>"
                   % (t, link, format_datetime((now - timedelta(minutes=age)).astimezone(offset)), cat, summary, link.rstrip("/")))
    return ('<?xml version="1.0" encoding="UTF-8"?><rss version="2.0"><channel><title>Feed</title>%s</channel></rss>'
            % "\n".join(out))


def feed(items, cdata_title=False, offset=UTC):
    return "application/rss+xml; charset=UTF-8", lambda now: rss(items, now, cdata_title, offset)


def cards(items):
    """meine-news.de list page: content-card articles, dated dd.MM.yy (today's date, UTC)."""
    def page(now):
        out = ['<article class="content-card content-card-list"><h3 class="content-card-headline"><a href="%s">'
               '<div class="kicker">%s</div>%s</a></h3><img data-src="https://www.meine-news.de/img%s.jpg">'
               '<p class="line-clamp">%s</p><ul><li class="content-card-meta-date">%s</li></ul></article>'
               % (href, kicker, escape(title), href, summary, (now - timedelta(days=days)).strftime("%d.%m.%y"))
               for kicker, title, href, days, summary in items]
        return "<html><body><main>%s</main></body></html>" % "\n".join(out)
    return "text/html; charset=UTF-8", page


ME = "/storage/rss/rss/"
NEWS = {
    ("www.main-echo.de", ME + "stadt_kreis_aschaffenburg.xml"): feed([(
        "Aschaffenburg: Schlossplatz wird ab Montag umgebaut", "https://www.main-echo.de/region/aschaffenburg/schlossplatz-art-7101",
        70, [], "Die Arbeiten dauern bis zum Sommer.")], True, CET),
    ("www.main-echo.de", ME + "kreis_miltenberg.xml"): feed([(
        "Miltenberg: Radweg am Mainufer wieder frei", "https://www.main-echo.de/region/miltenberg/radweg-art-7102",
        150, [], "Das Hochwasser ist abgeflossen.")], True, CET),
    ("www.main-echo.de", ME + "kreis_main_spessart.xml"): feed([(
        "Lohr: Stadtrat beschließt Parkkonzept", "https://www.main-echo.de/region/kreis-main-spessart/parkkonzept-art-7103",
        120, [], "Mehr Kurzzeitparkplätze in der Altstadt."), DUP], True, CET),
    ("www.main-echo.de", ME + "blaulicht.xml"): feed([DUP, (
        "Scheunenbrand bei Marktheidenfeld", "https://www.main-echo.de/region/blaulicht/scheunenbrand-art-7105",
        300, [], "Die Feuerwehr war mit 60 Kräften im Einsatz.")], True, CET),
    ("www.mainfranken24.de", "/feed/"): feed([
        ("Spessartfestwoche in Lohr eröffnet", "https://www.mainfranken24.de/spessartfestwoche-lohr/", 240, ["Lohr"],
         "Zehn Tage Festbetrieb am Mainufer."),
        ("Rückblick: Kirchweih in Frammersbach", "https://www.mainfranken24.de/kirchweih-frammersbach/", 30 * 60, ["Frammersbach"],
         "Bilder vom Festzug.")]),
    ("mainfranken.news", "/rubrik/polizei-und-justiz/feed/"): feed([
        ("Polizei stoppt Raser auf der Staatsstraße", "https://mainfranken.news/polizei/raser-gestoppt/", 90,
         ["Lohr am Main", "Polizei"], "Mit 130 statt 70 unterwegs."),
        ("Ladendiebstahl in der Würzburger Innenstadt", "https://mainfranken.news/polizei/ladendiebstahl/", 200,
         ["Würzburg", "Polizei"], "Der Täter wurde gestellt.")]),
    # A topic feed whose only item names no region: its source reports 0 parsed items.
    ("mainfranken.news", "/rubrik/events/feed/"): feed([
        ("Weinfest am Würzburger Residenzplatz", "https://mainfranken.news/events/weinfest/", 60, ["Würzburg"], "Drei Tage Wein.")]),
    ("www.meine-news.de", "/landkreis-main-spessart/c-blaulicht"): cards([
        ("Polizei", "Radfahrer in Gemünden leicht verletzt", "/landkreis-main-spessart/c-blaulicht/radfahrer-verletzt_a301", 0,
         "Ein Auto übersah den Radler.")]),
    ("www.meine-news.de", "/landkreis-main-spessart"): cards([
        ("Verein", "Neuer Spielplatz in Karlstadt eröffnet", "/landkreis-main-spessart/c-lokales/spielplatz_a302", 0,
         "Die Kinder durften als Erste rutschen.")]),
}

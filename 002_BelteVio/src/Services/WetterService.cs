/*
 * Fetches hourly weather for one coordinate and date range from the public Bright Sky service and
 * condenses it into a JSON string. FetchWetterAsync builds the query from invariant-culture
 * numbers and dates, logs the URL, downloads the body and passes it to ProcessWeatherJson. That
 * method keeps only entries with a numeric temperature, groups them by calendar day, and returns
 * per-day minimum and maximum together with the hourly list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using BelteVio.Helpers;

namespace BelteVio.Services
{
    /// <summary>Wetter-Tool (Bright Sky, kein API-Schlüssel nötig).</summary>
    public class WetterService
    {
        private readonly HttpClient _http;
        private readonly LogService _log;

        public WetterService(HttpClient http, LogService log)
        {
            _http = http;
            _log = log;
        }

        /// <summary>
        /// Stundenwerte plus Tagesminimum/-maximum der Temperatur. Brightsky liefert die
        /// Stundendaten; das Ergebnis ist ein JSON-String.
        /// </summary>
        public async Task<string> FetchWetterAsync(double lat, double lon, int tage)
        {
            var von = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The range ends tage days after today in UTC, so with tage 0 the start and end dates
            // are the same day.
            var bis = DateTime.UtcNow.AddDays(tage).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // InvariantCulture keeps a dot as decimal separator, so 52.5 cannot turn into 52,5 and
            // break the query string.
            var breitengrad = lat.ToString(CultureInfo.InvariantCulture);
            var laengengrad = lon.ToString(CultureInfo.InvariantCulture);

            var url = $"https://api.brightsky.dev/weather?lat={breitengrad}&lon={laengengrad}&date={von}&last_date={bis}";
            _log.Info(Loc.L("[WetterService] Abruf: ", "[WetterService] request: ") + url);

            // HTTP errors and a failed parse are not caught here and reach the caller.
            var raw = await _http.GetStringAsync(url);
            return ProcessWeatherJson(raw);
        }

        private string ProcessWeatherJson(string raw)
        {
            using var doc = JsonDocument.Parse(raw);
            var weather = doc.RootElement.GetProperty("weather");

            var tempsPerDay = new Dictionary<string, List<double>>();
            var hourly = new List<object>();

            foreach (var e in weather.EnumerateArray())
            {
                if (!e.TryGetProperty("temperature", out var tProp) || tProp.ValueKind != JsonValueKind.Number) continue;

                var ts = e.GetProperty("timestamp").GetString();
                var temp = tProp.GetDouble();
                // The first ten characters of an ISO timestamp are its yyyy-MM-dd date, which
                // serves as the daily grouping key.
                var day = ts[..10];

                if (!tempsPerDay.TryGetValue(day, out var list))
                    tempsPerDay[day] = list = new List<double>();
                list.Add(temp);

                hourly.Add(new
                {
                    timestamp = ts,
                    temp,
                    condition = e.TryGetProperty("condition", out var c) ? c.GetString() : null,
                    wind_kmh  = e.TryGetProperty("wind_speed", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetDouble() : 0d,
                });
            }

            // Each day only gets a list once a temperature was added, so Min and Max never run on
            // an empty list.
            var daily = tempsPerDay.ToDictionary(kv => kv.Key, kv => (object)new { min = kv.Value.Min(), max = kv.Value.Max() });
            _log.Info(Loc.L($"[WetterService] {hourly.Count} Stundenwerte, {daily.Count} Tage", $"[WetterService] {hourly.Count} hourly values, {daily.Count} days"));

            return JsonSerializer.Serialize(new { daily, hourly });
        }
    }
}

/*
 * Implements a small OAuth authorization server on top of HttpListener: discovery metadata,
 * dynamic client registration, a consent form that is unlocked by entering an existing MCP token,
 * and an authorization-code-with-PKCE exchange for bearer tokens. TryHandleAsync routes requests;
 * a client first registers, then GETs and POSTs /authorize to get a short-lived code, then POSTs
 * /token to turn it into an access token. Registered clients and issued grants live in a
 * JSON-persisted store guarded by _lock. Pending codes and per-IP failure counters are held only
 * in memory in concurrent dictionaries, so a restart drops them. Match later resolves a presented
 * bearer token against the stored grant hashes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using BelteVio.Helpers;

namespace BelteVio.Services;

/// <summary>
/// Schmaler OAuth-AS (RFC 8414 + PKCE + RFC 7591), genau so viel wie claude.ai braucht.
/// Authentifizierung beim Authorize-Consent erfolgt ausschliesslich durch Wissen des
/// bestehenden MCP-Tokens (jeder Scope) oder des Viewer-Tokens -- kein passwortloses
/// E-Mail-Login, damit kein Fremder sich Zugang selbst verschaffen kann.
/// </summary>
public sealed class OAuthService
{
    /// <summary>
    /// Registration evicts token-less clients once this many are stored, and refuses new ones if
    /// none can be evicted.
    /// </summary>
    private const int MaxClients = 200;
    /// <summary>
    /// Failed consent attempts per source IP within FailWindow before AuthorizePostAsync answers
    /// 429.
    /// </summary>
    private const int MaxFails = 5;
    /// <summary>
    /// Upper bound in characters, not bytes, for ReadBodyAsync's buffer.
    /// </summary>
    private const int MaxBody = 64 * 1024;
    /// <summary>
    /// Lifetime of an authorization code; the /token exchange rejects codes past this.
    /// </summary>
    private static readonly TimeSpan CodeTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FailWindow = TimeSpan.FromMinutes(15);
    private static readonly string StorePath = Path.Combine(AppPaths.DataDir, "oauth.json");

    /// <summary>
    /// Pending authorization code: binds client, redirect and PKCE challenge, plus the scope name
    /// (Via) and the fingerprint (ViaHash) of the MCP token that approved it.
    /// </summary>
    private sealed record Code(string ClientId, string RedirectUri, string Challenge,
                               string Via, string ViaHash, DateTimeOffset Expires);
    /// <summary>
    /// Dynamically registered client, serialized into the store file.
    /// </summary>
    public sealed class Client
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> RedirectUris { get; set; } = [];
        public DateTimeOffset Created { get; set; }
    }
    /// <summary>
    /// Issued access token; only its SHA-256 hex hash is kept, so the plaintext exists solely in
    /// the /token response.
    /// </summary>
    public sealed class Grant
    {
        public string Hash { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string Via { get; set; } = "";
        public string ViaHash { get; set; } = "";
        public DateTimeOffset Created { get; set; }
    }
    /// <summary>
    /// Root object of the JSON store file; Tokens holds grants, not plaintext tokens.
    /// </summary>
    private sealed class Store
    {
        public List<Client> Clients { get; set; } = [];
        public List<Grant> Tokens { get; set; } = [];
    }

    /// <summary>
    /// Authorize parameters carried from the GET query into the consent form as hidden fields, so
    /// the POST can re-validate the same request.
    /// </summary>
    private static readonly string[] FormKeys = ["client_id", "redirect_uri", "response_type",
        "state", "scope", "resource", "code_challenge", "code_challenge_method"];

    private readonly LogService _log;
    private readonly TokenAuth _auth;
    private readonly Store _store;
    /// <summary>
    /// Guards every read and write of _store; _codes and _fails are concurrent and are used outside
    /// it.
    /// </summary>
    private readonly object _lock = new();
    private readonly ConcurrentDictionary<string, Code> _codes = new();
    /// <summary>
    /// Per-IP failure count together with the time of the first failure in the current window.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, DateTimeOffset First)> _fails = new();

    public string Issuer { get; }
    /// <summary>
    /// Issuer has trailing slashes stripped, so a value of only "/" also leaves the service
    /// disabled.
    /// </summary>
    public bool Enabled => Issuer.Length > 0;
    /// <summary>
    /// Points at the discovery route answered by the first branch of TryHandleAsync.
    /// </summary>
    public string ResourceMetadataUrl => Issuer + "/.well-known/oauth-protected-resource";

    public OAuthService(AppConfig config, LogService log, TokenAuth auth)
    {
        _log = log;
        _auth = auth;
        Issuer = config.Get("OAuthIssuer", "").TrimEnd('/');
        // Loaded before logging so the counts reflect what was read from disk.
        _store = Load();
        _log.Info(Enabled
            ? $"[OAuth] Issuer {Issuer}, {_store.Clients.Count} Client(s), {_store.Tokens.Count} Token(s)"
            : Loc.L("[OAuth] deaktiviert (OAuthIssuer leer)", "[OAuth] disabled (OAuthIssuer empty)"));
    }

    /// <summary>
    /// A missing file or a parse error both yield an empty store; the error is only logged.
    /// </summary>
    private Store Load()
    {
        try
        {
            if (File.Exists(StorePath))
                return JsonSerializer.Deserialize<Store>(File.ReadAllText(StorePath)) ?? new Store();
        }
        catch (Exception ex) { _log.Error("[OAuth] Store-Ladefehler: " + ex.Message); }
        return new Store();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // Writing to a temp file and then moving it over the target means a reader sees either
            // the old or the new complete file. On failure the error is logged and the in-memory
            // store keeps the change.
            var tmp = StorePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_store, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, StorePath, true);
        }
        catch (Exception ex) { _log.Error("[OAuth] Store-Speicherfehler: " + ex.Message); }
    }

    /// <summary>Scope eines per OAuth ausgestellten Access-Tokens, sonst null.</summary>
    public string? Match(string? token)
    {
        if (!Enabled || string.IsNullOrEmpty(token)) return null;
        // Hashed the same way as in TokenAsync (SHA-256, uppercase hex), so equal tokens produce
        // equal Hash strings.
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        // Scope des Trägers wird bei jeder Anfrage geprüft: wurde der bestätigende Token rotiert bzw. widerrufen, sind die abgeleiteten invalid.
        lock (_lock)
        {
            var t = _store.Tokens.FirstOrDefault(t => t.Hash == h && _auth.IsConfigured(t.ViaHash));
            // Returns "OAuth:" plus the client name, or the raw client id if no client entry with
            // that id remains.
            return t == null ? null : "OAuth:" + (_store.Clients.FirstOrDefault(c => c.Id == t.ClientId)?.Name ?? t.ClientId);
        }
    }

    /// <summary>
    /// Sessions counts the grants per client; a revoked client no longer shows up here.
    /// </summary>
    public List<object> ListClients()
    {
        lock (_lock) return _store.Clients.Select(c => (object)new
        {
            ClientId = c.Id,
            Name = c.Name,
            Created = c.Created,
            RedirectUris = c.RedirectUris,
            Sessions = _store.Tokens.Count(t => t.ClientId == c.Id),
        }).ToList();
    }

    public int Revoke(string clientId)
    {
        lock (_lock)
        {
            // "*" acts as a wildcard that removes every grant and every client.
            var all = clientId == "*";
            var removedTokens = _store.Tokens.RemoveAll(t => all || t.ClientId == clientId);
            var removedClients = _store.Clients.RemoveAll(c => all || c.Id == clientId);
            // Saves only when something was removed, but always logs and returns the combined
            // count of removed grants and clients.
            if (removedTokens + removedClients > 0) Save();
            _log.Info($"[OAuth] Widerruf {clientId}: {removedClients} Client(s), {removedTokens} Token(s)");
            return removedTokens + removedClients;
        }
    }

    /// <summary>True = OAuth-Endpunkt bedient, false = kein OAuth-Pfad (weiter im normalen Routing).</summary>
    public async Task<bool> TryHandleAsync(HttpListenerContext ctx)
    {
        if (!Enabled) return false;
        // Trailing slashes are trimmed, so "/token/" and "/token" route alike.
        var p = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        var m = ctx.Request.HttpMethod;

        // Prefix matching also answers resource-specific variants, for example the same path with
        // "/mcp" appended. The specific well-known branches must stay above the generic one below.
        if (p.StartsWith("/.well-known/oauth-protected-resource"))
        {
            Json(ctx, 200, new
            {
                resource = Issuer + "/mcp",
                authorization_servers = new[] { Issuer },
                bearer_methods_supported = new[] { "header" },
                scopes_supported = new[] { "mcp" },
            });
            return true;
        }
        if (p.StartsWith("/.well-known/oauth-authorization-server")
            || p.StartsWith("/.well-known/openid-configuration"))
        {
            Json(ctx, 200, new
            {
                issuer = Issuer,
                authorization_endpoint = Issuer + "/authorize",
                token_endpoint = Issuer + "/token",
                registration_endpoint = Issuer + "/register",
                response_types_supported = new[] { "code" },
                grant_types_supported = new[] { "authorization_code" },
                code_challenge_methods_supported = new[] { "S256" },
                token_endpoint_auth_methods_supported = new[] { "none" },
                scopes_supported = new[] { "mcp" },
            });
            return true;
        }
        if (p.StartsWith("/.well-known/"))
        {
            // Spezifischere OAuth-Discovery-Pfade (z. B. oauth-authorization-server/<resource>)
            // kennt dieser Schmal-AS nicht -- bewusst KEIN Fall-through auf Authorize, sonst 500.
            ErrorPageService.Write(ctx.Response, 404);
            ctx.Response.Close();
            return true;
        }
        // Exact path plus method; anything else, such as GET /token, falls through to normal
        // routing with false.
        if (p == "/register" && m == "POST") { await RegisterAsync(ctx); return true; }
        if (p == "/authorize" && m == "GET") { AuthorizeGet(ctx); return true; }
        if (p == "/authorize" && m == "POST") { await AuthorizePostAsync(ctx); return true; }
        if (p == "/token" && m == "POST") { await TokenAsync(ctx); return true; }
        return false;
    }

    // ---- /register (RFC 7591) ---------------------------------------------
    private async Task RegisterAsync(HttpListenerContext ctx)
    {
        List<string> uris = [];
        string name;
        try
        {
            // Parse errors and body-read exceptions share the catch below and produce
            // invalid_client_metadata.
            using var doc = JsonDocument.Parse(await ReadBodyAsync(ctx));
            var root = doc.RootElement;
            // Entries that are not strings or fail ValidRedirect are dropped silently; only an
            // empty result is rejected.
            if (root.TryGetProperty("redirect_uris", out var u) && u.ValueKind == JsonValueKind.Array)
                foreach (var item in u.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && ValidRedirect(item.GetString()!))
                        uris.Add(item.GetString()!);
            name = root.TryGetProperty("client_name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()! : "";
        }
        catch (Exception) { Json(ctx, 400, new { error = "invalid_client_metadata", error_description = Loc.L("Ungueltiges JSON", "Invalid JSON") }); return; }

        if (uris.Count == 0)
        {
            Json(ctx, 400, new { error = "invalid_redirect_uri", error_description = Loc.L("redirect_uris (https oder http://localhost) erforderlich", "redirect_uris (https or http://localhost) required") });
            return;
        }
        // Client_name downstream in HTML-Consent-Seite und Log eingebettet — sanitizen, kontrollzeichen entfernen.
        name = new string(name.Where(c => !char.IsControl(c)).Take(100).ToArray());
        // Rand(16) turns 16 random bytes into a 22-character base64url id.
        var c = new Client
        {
            Id = Rand(16),
            Name = name.Length > 0 ? name : Loc.L("unbenannt", "unnamed"),
            RedirectUris = uris,
            Created = DateTimeOffset.UtcNow,
        };
        lock (_lock)
        {
            // Removes the oldest clients that have no grants until the count drops below
            // MaxClients. Clients with live sessions are never evicted here.
            while (_store.Clients.Count >= MaxClients)
            {
                var oldest = _store.Clients
                    .Where(x => !_store.Tokens.Any(t => t.ClientId == x.Id))
                    .OrderBy(x => x.Created).FirstOrDefault();
                if (oldest == null) break;
                _store.Clients.Remove(oldest);
            }
            // Every remaining client has a grant, so nothing could be evicted and registration is
            // refused.
            if (_store.Clients.Count >= MaxClients)
            {
                Json(ctx, 400, new { error = "invalid_client_metadata", error_description = Loc.L("Client-Limit erreicht", "Client limit reached") });
                return;
            }
            _store.Clients.Add(c);
            Save();
        }
        _log.Info($"[OAuth] Client registriert: {c.Name} ({c.Id}) von {ClientIp(ctx)}");
        Json(ctx, 201, new
        {
            client_id = c.Id,
            client_id_issued_at = c.Created.ToUnixTimeSeconds(),
            client_name = c.Name,
            redirect_uris = c.RedirectUris,
            grant_types = new[] { "authorization_code" },
            response_types = new[] { "code" },
            token_endpoint_auth_method = "none",
        });
    }

    /// <summary>
    /// Accepts absolute URIs without a fragment that use https, or http only on a loopback host.
    /// </summary>
    private static bool ValidRedirect(string s)
        => Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Fragment.Length == 0
           && (u.Scheme == "https" || (u.Scheme == "http" && u.IsLoopback));

    // ---- /authorize --------------------------------------------------------
    /// <summary>null = OK; sonst Fehlermeldung (und Client/Redirect im Erfolgsfall).</summary>
    private string? Validate(System.Collections.Specialized.NameValueCollection q,
                             out Client client, out string redirect)
    {
        // Both the GET and the POST path run this, because the POST receives the parameters back
        // from the browser and must check them again.
        redirect = q["redirect_uri"] ?? "";
        lock (_lock) client = _store.Clients.FirstOrDefault(c => c.Id == q["client_id"])!;
        if (client == null) return Loc.L("Unbekannte client_id", "Unknown client_id");
        // If redirect_uri is omitted and exactly one is registered, that one is used; with several
        // registered, omission fails the Contains check.
        if (redirect.Length == 0 && client.RedirectUris.Count == 1) redirect = client.RedirectUris[0];
        if (!client.RedirectUris.Contains(redirect))
            return Loc.L("redirect_uri nicht registriert", "redirect_uri not registered");
        if (q["response_type"] != "code")
            return Loc.L("response_type muss 'code' sein", "response_type must be 'code'");
        var ch = q["code_challenge"] ?? "";
        // 43 is the length of a base64url SHA-256 digest (32 bytes, 44 base64 characters, one "="
        // trimmed); 128 is the upper bound. Only S256 is accepted.
        if (ch.Length < 43 || ch.Length > 128 || q["code_challenge_method"] != "S256")
            return Loc.L("PKCE (code_challenge, S256) erforderlich", "PKCE (code_challenge, S256) required");
        return null;
    }

    private void AuthorizeGet(HttpListenerContext ctx)
    {
        // Validation errors are shown as a page and not redirected, since the redirect target
        // itself may be the invalid part.
        var q = ctx.Request.QueryString;
        var err = Validate(q, out var client, out var redirect);
        if (err != null) { Html(ctx, 400, Page("Fehler", "<p class=e>" + H(err) + "</p>")); return; }
        Html(ctx, 200, Form(q, client, redirect, null));
    }

    private async Task AuthorizePostAsync(HttpListenerContext ctx)
    {
        // The form posts urlencoded, so the body parses like a query string.
        var f = HttpUtility.ParseQueryString(await ReadBodyAsync(ctx));
        var err = Validate(f, out var client, out var redirect);
        if (err != null) { Html(ctx, 400, Page("Fehler", "<p class=e>" + H(err) + "</p>")); return; }
        var state = f["state"];
        // Deny is handled before the lockout and token checks. The form's Deny button uses
        // formnovalidate, so it submits without a token.
        if (f["action"] == "deny")
        {
            Redirect(ctx, redirect, ("error", "access_denied"), ("state", state));
            return;
        }

        // Brute-Force-Schutz pro Quell-IP: nach MaxFails Fehlversuchen in FailWindow Sperre.
        var ip = ClientIp(ctx);
        // Example: failures at minutes 0 through 4 give (5, 0); a POST at minute 14 is blocked,
        // while one at minute 16 passes because the window has elapsed.
        if (_fails.TryGetValue(ip, out var hist) && hist.Count >= MaxFails
            && DateTimeOffset.UtcNow - hist.First < FailWindow)
        {
            _log.Warn("[OAuth] Authorize gesperrt fuer " + ip + " (zu viele Fehlversuche)");
            Html(ctx, 429, Page(Loc.L("Gesperrt", "Locked"), "<p class=e>" + Loc.L("Zu viele Fehlversuche. Bitte 15 Minuten warten.", "Too many failed attempts. Please wait 15 minutes.") + "</p>"));
            return;
        }

        // Any token that TokenAuth accepts, whatever its scope, unlocks consent; the returned
        // scope name becomes the grant's Via.
        var via = _auth.Match((f["mcp_token"] ?? "").Trim());
        if (via == null)
        {
            // A failure inside the window increments the count and keeps its start time; a failure
            // after the window restarts the count at 1.
            _fails.AddOrUpdate(ip, _ => (1, DateTimeOffset.UtcNow),
                (_, o) => DateTimeOffset.UtcNow - o.First < FailWindow ? (o.Count + 1, o.First) : (1, DateTimeOffset.UtcNow));
            _log.Warn($"[OAuth] Authorize: falscher MCP-Token von {ip} (Client {client.Name})");
            Html(ctx, 401, Form(f, client, redirect, Loc.L("MCP-Token ungueltig.", "Invalid MCP token.")));
            return;
        }
        // A successful token entry clears that IP's failure history.
        _fails.TryRemove(ip, out _);
        // Expired codes are swept only here, on each successful consent, so unused codes otherwise
        // stay in memory until the next one.
        foreach (var kv in _codes)
            if (kv.Value.Expires < DateTimeOffset.UtcNow) _codes.TryRemove(kv.Key, out _);
        var code = Rand(32);
        // The code stores the challenge, not the verifier. The /token exchange later proves
        // possession by hashing the verifier and comparing.
        _codes[code] = new Code(client.Id, redirect, f["code_challenge"]!,
            via, TokenAuth.Fingerprint((f["mcp_token"] ?? "").Trim()),
            DateTimeOffset.UtcNow + CodeTtl);
        _log.Info($"[OAuth] Freigabe erteilt: {client.Name} ({client.Id}) via {via} von {ip}");
        Redirect(ctx, redirect, ("code", code), ("state", state), ("iss", Issuer));
    }

    // ---- /token ------------------------------------------------------------
    private async Task TokenAsync(HttpListenerContext ctx)
    {
        // no-store is set before any branch, so every reply from the token endpoint, including
        // errors, carries it.
        var f = HttpUtility.ParseQueryString(await ReadBodyAsync(ctx));
        ctx.Response.Headers["Cache-Control"] = "no-store";
        if (f["grant_type"] != "authorization_code")
        { Json(ctx, 400, new { error = "unsupported_grant_type" }); return; }
        // TryRemove consumes the code before the remaining checks, so each code works at most once
        // even when a later check fails.
        if (!_codes.TryRemove(f["code"] ?? "", out var code) || code.Expires < DateTimeOffset.UtcNow)
        { Json(ctx, 400, new { error = "invalid_grant", error_description = Loc.L("Code ungueltig oder abgelaufen", "Code invalid or expired") }); return; }
        // A client_id form field takes precedence; without one, the user part of an HTTP Basic
        // header is used.
        if ((f["client_id"] ?? BasicClientId(ctx)) != code.ClientId)
        { Json(ctx, 400, new { error = "invalid_grant", error_description = Loc.L("client_id passt nicht", "client_id does not match") }); return; }
        // redirect_uri is optional here and is compared only when sent.
        if (f["redirect_uri"] is { } ru && ru != code.RedirectUri)
        { Json(ctx, 400, new { error = "invalid_grant", error_description = Loc.L("redirect_uri passt nicht", "redirect_uri does not match") }); return; }

        // Recomputes the challenge as base64url(SHA-256(ASCII verifier)); a missing verifier
        // hashes the empty string and cannot match a real challenge.
        var ch = B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"] ?? "")));
        // FixedTimeEquals compares in constant time and returns false if the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(ch), Encoding.ASCII.GetBytes(code.Challenge)))
        { Json(ctx, 400, new { error = "invalid_grant", error_description = Loc.L("PKCE-Pruefung fehlgeschlagen", "PKCE verification failed") }); return; }

        // 32 random bytes give a 43-character token. It is returned once; only its hash is
        // persisted.
        var access = Rand(32);
        lock (_lock)
        {
            _store.Tokens.Add(new Grant
            {
                Hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(access))),
                ClientId = code.ClientId,
                Via = code.Via,
                ViaHash = code.ViaHash,
                Created = DateTimeOffset.UtcNow,
            });
            Save();
        }
        _log.Info("[OAuth] Access-Token ausgestellt fuer Client " + code.ClientId);
        Json(ctx, 200, new { access_token = access, token_type = "Bearer", scope = "mcp" });
    }

    private static string? BasicClientId(HttpListenerContext ctx)
    {
        // Basic credentials decode to "id:secret"; the split keeps the part before the first colon
        // and percent-decodes it.
        var a = ctx.Request.Headers["Authorization"] ?? "";
        if (!a.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        // Invalid base64 throws FormatException, which makes the client id null and fails the
        // comparison in TokenAsync.
        try { return Uri.UnescapeDataString(Encoding.UTF8.GetString(Convert.FromBase64String(a[6..].Trim())).Split(':', 2)[0]); }
        catch (FormatException) { return null; }
    }

    private static string ClientIp(HttpListenerContext ctx) => RequestLog.ClientIp(ctx);

    // ---- helpers -----------------------------------------------------------

    /// <summary>Streamt max. MaxBody Zeichen aus dem Request-Body (kein unbegrenzter Alloc).</summary>
    private static async Task<string> ReadBodyAsync(HttpListenerContext ctx)
    {
        var buf = new char[MaxBody];
        using var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        // ReadBlockAsync fills the buffer until it is full or the stream ends, so anything beyond
        // MaxBody characters is not read.
        var n = await r.ReadBlockAsync(buf, 0, buf.Length);
        return new string(buf, 0, n);
    }

    private static string Rand(int n) => B64Url(RandomNumberGenerator.GetBytes(n));
    /// <summary>
    /// Standard base64 converted to the URL alphabet without padding, so tokens, ids and codes can
    /// go into query strings unescaped.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static void Json(HttpListenerContext ctx, int status, object body)
        => Write(ctx, status, "application/json", JsonSerializer.Serialize(body));

    /// <summary>
    /// Headers are set before Write, which sends the body and closes the response.
    /// </summary>
    private static void Html(HttpListenerContext ctx, int status, string html)
    {
        // Content-Security-Policy + X-Frame-Options: Schutz gegen Einbetten der Seite in fremde Frames.
        ctx.Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'";
        ctx.Response.Headers["X-Frame-Options"] = "DENY";
        ctx.Response.Headers["Cache-Control"] = "no-store";
        Write(ctx, status, "text/html; charset=utf-8", html);
    }

    /// <summary>
    /// Closes the response, so callers must return right after it and set any headers before
    /// calling it.
    /// </summary>
    private static void Write(HttpListenerContext ctx, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    /// <summary>
    /// Values are percent-encoded and null values are skipped, so a request without state gets no
    /// state parameter.
    /// </summary>
    private static void Redirect(HttpListenerContext ctx, string uri, params (string, string?)[] ps)
    {
        var sb = new StringBuilder(uri);
        // A registered redirect that already has a query gets the parameters after "&"; one
        // without gets them after "?".
        var sep = uri.Contains('?') ? '&' : '?';
        foreach (var (k, v) in ps)
            if (v != null) { sb.Append(sep).Append(k).Append('=').Append(Uri.EscapeDataString(v)); sep = '&'; }
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.StatusCode = 302;
        ctx.Response.RedirectLocation = sb.ToString();
        ctx.Response.Close();
    }

    /// <summary>
    /// Only the redirect's host is shown; new Uri cannot fail here because Validate matched the
    /// value against a registered URI that was checked as absolute.
    /// </summary>
    private static string Form(System.Collections.Specialized.NameValueCollection q, Client c, string redirect, string? err)
    {
        var b = new StringBuilder();
        b.Append("<p><b>").Append(H(c.Name)).Append(Loc.L("</b> moechte Zugriff auf den elroMex MCP-Server.</p>" + "<p class=s>Weiterleitung an: ", "</b> requests access to the elroMex MCP server.</p>" + "<p class=s>Redirects to: ")).Append(H(new Uri(redirect).Host)).Append("</p>");
        if (err != null) b.Append("<p class=e>").Append(H(err)).Append("</p>");
        b.Append("<form method=post action=\"/authorize\">");
        // Only parameters present in the request are echoed, each HTML-encoded into a hidden
        // input.
        foreach (var k in FormKeys)
            if (q[k] != null) b.Append("<input type=hidden name=\"").Append(k).Append("\" value=\"")
                .Append(H(q[k])).Append("\">");
        b.Append("<label>MCP-Token<input type=password name=mcp_token autocomplete=current-password autofocus required></label>");
        // Both buttons submit name=action; AuthorizePostAsync treats only "deny" as a refusal and
        // any other value as an attempt.
        b.Append("<button name=action value=allow>" + Loc.L("Freigeben", "Allow") + "</button>" + "<button name=action value=deny formnovalidate class=n>" + Loc.L("Ablehnen", "Deny") + "</button></form>");
        return Page(Loc.L("Zugriff freigeben", "Grant access"), b.ToString());
    }

    /// <summary>
    /// The title is encoded here, but body is inserted as given, so callers pass HTML they have
    /// already encoded with H.
    /// </summary>
    private static string Page(string title, string body) =>
        "<!doctype html><html lang=" + Loc.Code + "><head><meta charset=utf-8>" +
        "<meta name=viewport content=\"width=device-width,initial-scale=1\">" +
        "<title>" + H(title) + "</title>" +
        "<style>body{font:16px 'DM Mono',monospace,system-ui,sans-serif;background:#12151a;color:#f0f4ff;" +
        "display:flex;justify-content:center;padding:40px 16px}main{max-width:420px;width:100%;" +
        "background:#1a1d23;border:1px solid rgba(0,212,255,.18);border-radius:16px;padding:24px;box-shadow:0 4px 40px rgba(0,0,0,.5)}" +
        "h1{font-size:20px;margin:0 0 16px;color:#f0f4ff}label{display:block;margin:16px 0}" +
        "input[type=password]{display:block;width:100%;box-sizing:border-box;margin-top:6px;padding:10px;" +
        "background:#12151a;color:#f0f4ff;border:1px solid rgba(0,212,255,.20);border-radius:8px;outline:none}" +
        "input[type=password]:focus{border-color:#00d4ff;box-shadow:0 0 0 3px rgba(0,212,255,.12)}" +
        "button{padding:10px 18px;margin-right:8px;border:0;border-radius:8px;background:#58a6ff;color:#02080f;font-size:15px;cursor:pointer;font-weight:600;transition:opacity .25s}" +
        "button:hover{opacity:.85}button.n{background:#2d333b;color:#f0f4ff}" +
        ".e{color:#ff5577}.s{color:#8899bb;font-size:14px}</style></head><body><main><h1>" + H(title) + "</h1>" + body + "</main></body></html>";
}

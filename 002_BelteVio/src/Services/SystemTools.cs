/*
 * Builds the MCP tool list for background jobs, the trash, the secret store and privileged
 * operations. Each entry pairs a name, a bilingual description, a JSON input schema and a handler
 * that reads its arguments from a JsonElement. Most handlers run synchronously and are wrapped in
 * Task.FromResult; job_status and privileged await their service instead. Service failures become
 * InvalidOperationException, whether they come back as a null result with error text or as an
 * "Error: " message, and malformed arguments raise McpParamsException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BelteVio.Helpers;
using BelteVio.Privileged;

namespace BelteVio.Services;

/// <summary>
/// MCP tools for background jobs, the trash, the secret store and the privileged operations; each
/// is a thin call of its service. Secret values never come back, only their metadata.
/// </summary>
public static class SystemTools
{
    /// <summary>
    /// Default chunk size for job_output when max_bytes is omitted: 64 * 1024 = 65536 bytes.
    /// </summary>
    public const int DefaultOutputBytes = 64 * 1024;
    /// <summary>
    /// Length that secret_generate passes to SecretService.Generate when the caller gives none.
    /// </summary>
    public const int DefaultSecretLength = 32;

    public static IEnumerable<McpTool> Create(JobService jobs, TrashService trash, SecretService secrets)
    {
        // Built once per Create call, so every invocation of the privileged tool looks up its
        // handler in this same dictionary.
        var handlers = PrivOperations.CreateDefault();
        return
        [
            new("job_start", Loc.L("Befehl als Hintergrund-Job starten (PowerShell oder cmd)", "Start a command as a background job (PowerShell or cmd)"),
                McpTool.Schema(["command"], ("command", "string", "command line"), ("shell", "string", "powershell (default) or cmd"),
                    ("working_dir", "string", "working directory"), ("max_minutes", "integer", $"runtime limit, at most {JobService.MaxRuntimeHours * 60}")),
                a => Task.FromResult(StartJob(jobs, a.Str("command"), a.OptStr("shell"), a.OptStr("working_dir"), a.OptInt("max_minutes", 0)))),
            new("job_status", Loc.L("Status eines Jobs, optional auf sein Ende warten", "Status of a job, optionally waiting for its end"),
                McpTool.Schema(["id"], ("id", "string", "job id"), ("wait_seconds", "integer", "wait up to this long (1-100) while it runs")),
                async a => Json(await JobStatus(jobs, a.Str("id"), a.OptInt("wait_seconds", 0)).ConfigureAwait(false))),
            new("job_output", Loc.L("Ausgabe eines Jobs ab einem Byte-Offset lesen", "Read a job's output from a byte offset"),
                McpTool.Schema(["id"], ("id", "string", "job id"), ("from", "integer", "byte offset; negative reads that many bytes from the end"),
                    ("max_bytes", "integer", $"default {DefaultOutputBytes}")),
                a => Task.FromResult(JobOutput(jobs, a.Str("id"), a.OptInt("from", 0), a.OptInt("max_bytes", DefaultOutputBytes)))),
            new("job_cancel", Loc.L("Laufenden Job abbrechen", "Cancel a running job"),
                McpTool.Schema(["id"], ("id", "string", "job id")),
                a => Task.FromResult(Json(new { cancelled = jobs.Cancel(a.Str("id")) }))),
            new("job_list", Loc.L("Jobs auflisten (neueste zuerst)", "List the jobs (newest first)"),
                McpTool.Schema([]), _ => Task.FromResult(Json(jobs.List()))),

            new("trash_stash", Loc.L("Datei oder Ordner in den Trash legen (stash verschiebt, backup kopiert)", "Put a file or folder into the trash (stash moves, backup copies)"),
                McpTool.Schema(["path"], ("path", "string", "file or folder"), ("action", "string", "stash (default) or backup")),
                a => Task.FromResult(Stash(trash, a.Str("path"), a.OptStr("action") ?? "stash"))),
            new("trash_list", Loc.L("Trash-Einträge auflisten", "List the trash entries"),
                McpTool.Schema([]), _ => Task.FromResult(Json(trash.List()))),
            new("trash_undo", Loc.L("Trash-Eintrag wiederherstellen", "Restore a trash entry"),
                McpTool.Schema(["id"], ("id", "string", "trash id"), ("force", "boolean", "overwrite an occupied path (its content is backed up first)")),
                a => Task.FromResult(Undo(trash, a.Str("id"), a.OptBool("force", false)))),

            new("secret_set", Loc.L("Secret verschlüsselt speichern", "Store a secret encrypted"),
                StringArrays(McpTool.Schema(["name", "value"], ("name", "string", "letters, digits, - . _ (max. 64)"), ("value", "string", "secret value"),
                    ("tools", "array", "tools that may use it (default http_request, ssh_exec, db_query)"), ("hosts", "array", "hosts it may be sent to"), ("note", "string", "note")), "tools", "hosts"),
                a => Task.FromResult(SetSecret(secrets, a.Str("name"), a.Str("value"), a.OptStrArray("tools"), a.OptStrArray("hosts"), a.OptStr("note") ?? ""))),
            new("secret_list", Loc.L("Secrets auflisten (ohne Werte)", "List the secrets (without values)"),
                McpTool.Schema([]), _ => Task.FromResult(Json(secrets.List()))),
            new("secret_delete", Loc.L("Secret löschen", "Delete a secret"),
                McpTool.Schema(["name"], ("name", "string", "secret name")),
                a => Task.FromResult(Json(new { deleted = secrets.Delete(a.Str("name")) }))),
            new("secret_generate", Loc.L("Zufälliges Secret erzeugen (wird nicht gespeichert)", "Generate a random secret (not stored)"),
                McpTool.Schema([], ("length", "integer", $"8-256, default {DefaultSecretLength}"), ("charset", "string", "alnum (default), hex or base64url")),
                a => Task.FromResult(Json(new { value = SecretService.Generate(a.OptInt("length", DefaultSecretLength), a.OptStr("charset") ?? "alnum") }))),

            new("privileged", Loc.L("Privilegierte Operation (Ping, ServiceControl, RegistrySetHklm)", "Privileged operation (Ping, ServiceControl, RegistrySetHklm)"),
                McpTool.Schema(["operation"], ("operation", "string", "Ping, ServiceControl or RegistrySetHklm"),
                    ("args", "object", "string arguments: ServiceControl name, action; RegistrySetHklm key, name, value, type")),
                async a => Json(await Privileged(handlers, a.Str("operation"), StrMap(a, "args")).ConfigureAwait(false))),
        ];
    }

    private static string Json(object value) => AppTools.Json(value);

    /// <summary>
    /// McpTool.Schema only takes name, type and description triples, so an array property gets its
    /// "items" type added here. The schema is changed in place and returned so the call can wrap
    /// Schema directly. Each name must already exist under "properties", because the lookup
    /// dereferences it.
    /// </summary>
    private static JsonObject StringArrays(JsonObject schema, params string[] names)
    {
        foreach (var n in names) schema["properties"]![n]!["items"] = new JsonObject { ["type"] = "string" };
        return schema;
    }

    /// <summary>
    /// Start returns either job info or an error text. Info becomes the JSON result; otherwise the
    /// error text becomes the tool's failure.
    /// </summary>
    private static string StartJob(JobService jobs, string command, string? shell, string? workingDir, int maxMinutes)
    {
        var (info, error) = jobs.Start(command, shell, workingDir, maxMinutes);
        return info != null ? Json(info) : throw new InvalidOperationException(error);
    }

    /// <summary>
    /// A wait_seconds of 0 or less reads the current state without waiting. The 1-100 range in the
    /// schema is not checked here. A null from either path means the job is unknown and throws.
    /// </summary>
    private static async Task<JobInfo> JobStatus(JobService jobs, string id, int waitSeconds)
        => (waitSeconds > 0 ? await jobs.Wait(id, waitSeconds).ConfigureAwait(false) : jobs.Get(id))
           ?? throw new InvalidOperationException(Loc.L("Job nicht gefunden: ", "Job not found: ") + id);

    private static string JobOutput(JobService jobs, string id, int from, int maxBytes)
    {
        // An unknown id is rejected here, before Output is called, so it always fails with the
        // same "not found" message.
        if (jobs.Get(id) == null) throw new InvalidOperationException(Loc.L("Job nicht gefunden: ", "Job not found: ") + id);
        // The three values from Output are returned unchanged; only atEof is renamed to at_eof in
        // the JSON.
        var (text, next, atEof) = jobs.Output(id, from, maxBytes);
        return Json(new { text, next, at_eof = atEof });
    }

    private static string Stash(TrashService trash, string path, string action)
    {
        // Any action other than these two is a parameter error, raised before the trash is
        // touched. The caller defaults a missing action to "stash".
        if (action is not ("stash" or "backup")) throw new McpParamsException(Loc.L("action muss stash oder backup sein", "action must be stash or backup"));
        var (id, error) = trash.Stash(path, action);
        return id != null ? Json(new { id }) : throw new InvalidOperationException(error);
    }

    /// <summary>Undo reports failures as text starting with "Error: "; those become the tool's error.</summary>
    private static string Undo(TrashService trash, string id, bool force)
    {
        // Only a message that starts with the localized prefix, compared ordinally, counts as a
        // failure. Any other text, including an empty one, is returned as a success message.
        var message = trash.Undo(id, force);
        return message.StartsWith(Loc.L("Fehler: ", "Error: "), StringComparison.Ordinal)
            ? throw new InvalidOperationException(message)
            : Json(new { message });
    }

    private static string SetSecret(SecretService secrets, string name, string value, string[] tools, string[] hosts, string note)
    {
        // An invalid name is refused before anything is stored.
        if (!SecretService.ValidName(name))
            throw new InvalidOperationException(Loc.L("Ungültiger Name (Buchstaben, Ziffern, - . _, max. 64): ", "Invalid name (letters, digits, - . _, max. 64): ") + name);
        secrets.Set(name, value, tools, hosts, note);
        // The reply is read back from List, so it shows the stored metadata and its Len but never
        // the value. First throws if the name is not listed after Set.
        return Json(secrets.List().First(m => m.Name == name));
    }

    /// <summary>Validate first; an unknown operation or a handler's exception becomes a failed response.</summary>
    internal static async Task<PrivResponse> Privileged(Dictionary<string, PrivOperation> handlers, string operation, IReadOnlyDictionary<string, string> args)
    {
        // Validate returns a refusal text or null. A refusal ends the call before any handler
        // lookup.
        if (PrivOperations.Validate(operation, args) is { } refused) return PrivResponse.Failure(refused);
        // An operation that passes validation but has no handler in the dictionary still fails
        // here.
        if (!handlers.TryGetValue(operation, out var handler)) return PrivResponse.Failure(Loc.L("unbekannte Operation", "unknown operation"));
        // Handlers get no cancellation token. Any exception becomes a failed response carrying
        // only its message, so the privileged tool never throws from this point.
        try { return await handler(args, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { return PrivResponse.Failure(ex.Message); }
    }

    private static Dictionary<string, string> StrMap(JsonElement a, string name)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing property, a JSON null or a non-object argument root all give an empty map, so
        // operations without arguments need no args at all.
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return map;
        // Anything other than an object, such as an array or a string, is a parameter error.
        if (v.ValueKind != JsonValueKind.Object) throw new McpParamsException(Loc.L("Objekt erwartet: ", "Object expected: ") + name);
        // Every member must be a JSON string. A number or boolean rejects the whole call and names
        // the member, for example "args.value". With duplicate keys, the last one wins.
        foreach (var p in v.EnumerateObject())
            map[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()!
                : throw new McpParamsException(Loc.L("Zeichenkette erwartet: ", "String expected: ") + name + "." + p.Name);
        return map;
    }
}

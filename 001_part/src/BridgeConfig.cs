/*
 * Builds the bridge settings from command-line flags, environment variables, an .env file and
 * built-in defaults, in that order of priority. Resolve first scans the flags and returns at once
 * when help is asked for. Otherwise it reads the environment, loads at most one .env file into a
 * case-insensitive dictionary, and picks each value with FirstNonEmpty. The URL must be an
 * absolute http or https address and the timeout a positive number of seconds; any bad flag or
 * value ends in a ConfigException.
 */
using System;
using BelteVio.Helpers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// EnvFileUsed holds the path of the .env file chosen, or null when none was found; when ShowHelp
/// is true the other values are only placeholders.
/// </summary>
internal sealed record BridgeConfig(string McpUrl, string Token, TimeSpan Timeout, string EnvFileUsed, bool ShowHelp)
{
    public static BridgeConfig Resolve(string[] args)
    {
        string argUrl = null;
        string argToken = null;
        string argEnvFile = null;
        string argTimeout = null;
        bool showHelp = false;

        // Flags match exactly and case-sensitively; an unknown one throws, even when --help is
        // also given.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            switch (arg)
            {
                case "--help":
                case "-h":
                case "/?":
                    showHelp = true;
                    break;
                case "-u":
                case "--url":
                    // RequireValue also moves i past the value it takes, so the loop skips it.
                    argUrl = RequireValue(args, ref i, arg);
                    break;
                case "-t":
                case "--token":
                    argToken = RequireValue(args, ref i, arg);
                    break;
                case "-e":
                case "--env-file":
                    argEnvFile = RequireValue(args, ref i, arg);
                    break;
                case "--timeout":
                    argTimeout = RequireValue(args, ref i, arg);
                    break;
                default:
                    throw new ConfigException(Loc.L("Unbekanntes Argument '" + arg + "'. Nutze --help.", "Unknown argument '" + arg + "'. Use --help."));
            }
        }

        // Returning here skips the environment and any .env file, so bad settings there can never
        // block the help text.
        if (showHelp)
        {
            return new BridgeConfig("http://localhost:8390/mcp", "", TimeSpan.FromSeconds(30), null, true);
        }

        string envUrl = Environment.GetEnvironmentVariable("MCP_URL");
        string envToken = Environment.GetEnvironmentVariable("MCP_TOKEN");
        string envEnvFile = Environment.GetEnvironmentVariable("MCP_ENV_FILE");
        string envTimeout = Environment.GetEnvironmentVariable("MCP_TIMEOUT");

        // An explicit path, with the flag beating MCP_ENV_FILE, replaces the default search; if
        // that file is missing, only a warning is logged and no default location is tried.
        string envFilePath = argEnvFile ?? envEnvFile;
        string envFileUsed = null;
        var fileValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrEmpty(envFilePath))
        {
            if (File.Exists(envFilePath))
            {
                LoadEnvFile(envFilePath, fileValues);
                envFileUsed = envFilePath;
            }
            else
            {
                Log.Warn(Loc.L("Environment-Datei nicht gefunden: " + envFilePath + ". Fahre mit anderen Quellen fort.", "Environment file not found: " + envFilePath + ". Continuing with other sources."));
            }
        }
        else
        {
            // The .env beside the executable wins over the one in the roaming application data
            // folder; if neither exists, the file layer stays empty without a warning.
            string defaultPath = Path.Combine(AppContext.BaseDirectory, ".env");
            if (!File.Exists(defaultPath))
            {
                defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "beltevioWindows_full", ".env");
            }

            if (File.Exists(defaultPath))
            {
                LoadEnvFile(defaultPath, fileValues);
                envFileUsed = defaultPath;
            }
        }

        fileValues.TryGetValue("MCP_URL", out string fileUrl);
        // MCP_TOKEN wins over McpToken; both lookups ignore case because of the dictionary
        // comparer.
        if (!fileValues.TryGetValue("MCP_TOKEN", out string fileToken))
        {
            fileValues.TryGetValue("McpToken", out fileToken);
        }
        fileValues.TryGetValue("MCP_TIMEOUT", out string fileTimeout);

        if (string.IsNullOrEmpty(fileUrl) && fileValues.TryGetValue("McpPort", out string portText) && int.TryParse(portText, out int port))
        {
            fileUrl = $"http://localhost:{port}/mcp";
        }

        // Example: --url empty and MCP_URL set makes MCP_URL win, because empty strings are
        // skipped like nulls.
        string url = FirstNonEmpty(argUrl, envUrl, fileUrl, "http://localhost:8390/mcp");
        // FirstNonEmpty treats the "" default as empty and returns null, so the ?? turns a missing
        // token into "".
        string token = FirstNonEmpty(argToken, envToken, fileToken, "") ?? "";
        string timeoutText = FirstNonEmpty(argTimeout, envTimeout, fileTimeout, "30");

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ConfigException(Loc.L("Ungueltige MCP-URL '" + url + "'. Erwartet wird eine absolute http(s)-URL.", "Invalid MCP URL '" + url + "'. An absolute http(s) URL is expected."));
        }

        // Invariant culture means "2.5" gives 2.5 seconds, while "2,5", "0" and "-1" are rejected.
        if (!double.TryParse(timeoutText, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds <= 0)
        {
            throw new ConfigException(Loc.L("Ungueltiger Timeout-Wert '" + timeoutText + "'. Erwartet wird eine positive Zahl (Sekunden).", "Invalid timeout '" + timeoutText + "'. A positive number (seconds) is expected."));
        }

        return new BridgeConfig(url, token, TimeSpan.FromSeconds(seconds), envFileUsed, false);
    }

    private static string RequireValue(string[] args, ref int i, string flag)
    {
        // Example: "--url" as the last argument throws, while "--url --token" takes "--token" as
        // the URL.
        if (i + 1 >= args.Length)
        {
            throw new ConfigException(Loc.L("Option '" + flag + "' benoetigt einen Wert.", "Option '" + flag + "' requires a value."));
        }

        return args[++i];
    }

    private static string FirstNonEmpty(params string[] candidates)
    {
        foreach (string candidate in candidates)
        {
            if (!string.IsNullOrEmpty(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static void LoadEnvFile(string path, Dictionary<string, string> target)
    {
        try
        {
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }

                // A line with no '=' or with '=' first (an empty key) is skipped.
                int separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                // Only a pair of double quotes is stripped: MCP_TOKEN="abc" gives abc, and single
                // quotes stay.
                if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                {
                    value = value.Substring(1, value.Length - 2);
                }

                // A later line with the same key, in any casing, overwrites the earlier one.
                target[key] = value;
            }
        }
        catch (Exception ex)
        {
            // A read failure is logged and resolution carries on with the other sources.
            Log.Warn("Konnte Environment-Datei '" + path + "' nicht lesen: " + ex.Message);
        }
    }
}

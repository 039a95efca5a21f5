/*
 * Writes tagged messages to stderr, marking warnings and errors, so stdout stays free for the
 * replies Program forwards.
 */
using System;

internal static class Log
{
    public static void Info(string message)
    {
        Console.Error.WriteLine("[McpBridge] " + message);
    }

    public static void Warn(string message)
    {
        Console.Error.WriteLine("[McpBridge] WARNUNG: " + message);
    }

    public static void Error(string message)
    {
        Console.Error.WriteLine("[McpBridge] FEHLER: " + message);
    }
}

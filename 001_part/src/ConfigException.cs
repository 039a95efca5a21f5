/*
 * Carries a configuration error message that Main reports before exiting with code 2.
 */
using System;

internal sealed class ConfigException : Exception
{
    public ConfigException(string message) : base(message)
    {
    }
}

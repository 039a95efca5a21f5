/*
 * Immutable record pairing a model name with its size and SHA-256 checksum.
 */
namespace BelteVio.Services
{
    public sealed record WhisperModelInfo(string Name, long Size, string Sha256);
}

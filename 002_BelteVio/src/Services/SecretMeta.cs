namespace BelteVio.Services;

/// <summary>What may be shown of a stored secret: everything but its value.</summary>
public record SecretMeta(string Name, DateTimeOffset Created, string[] Tools, string[] Hosts, string Note, int Len);

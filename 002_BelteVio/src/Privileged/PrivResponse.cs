namespace BelteVio.Privileged;

/// <summary>Result of a privileged operation: success with its message, or failure with the reason.</summary>
public sealed record PrivResponse(bool Ok, string Message)
{
    public static PrivResponse Success(string message) => new(true, message);
    public static PrivResponse Failure(string message) => new(false, message);
}

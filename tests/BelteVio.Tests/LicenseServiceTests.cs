/*
 * Checks that LicenseService checks a subscription id locally before contacting the licence
 * server, and that it sends nothing when no subscription is stored. A refused activation becomes a
 * failed result and leaves no subscription behind.
 */
using BelteVio.Services;

namespace BelteVio.Tests;

public class LicenseServiceTests
{
    [Fact]
    public async Task RefusingService_MalformedIdAndMissingSubscriptionSendNothing()
    {
        // Answers as stubs/web does: every activation and release is refused as unknown.
        var web = new WebAnswers(_ => (403, """{"error":"unknown"}"""));
        using var license = new LicenseService(Path.Combine(McpHarness.TempDir(), "license.json"), new HttpClient(web),
            "not-a-key", "device-1", "https://licensing.example/mcp-abo/", () => DateTimeOffset.UtcNow, _ => { });

        // "ABC-123" fails the local format check, and deactivation and renewal have no stored
        // subscription, so none of the three sends a request.
        var malformed = await license.ActivateAsync("ABC-123");
        var removed = await license.DeactivateAsync();
        var renewed = await license.TryRenewAsync();
        Assert.Empty(web.Requests);

        // Surrounding spaces are trimmed and the id is upper-cased before it is posted to
        // activate.php under the base URL.
        var refused = await license.ActivateAsync(" i-abcd1234efgh ");
        var request = Assert.Single(web.Requests);
        Assert.Equal("https://licensing.example/mcp-abo/activate.php", request.Uri.AbsoluteUri);
        Assert.Equal("""{"sub":"I-ABCD1234EFGH","dev":"device-1"}""", request.Body);
        Assert.False(refused.Ok);
        Assert.Contains("PayPal", refused.Message);
        Assert.False(malformed.Ok);
        Assert.Contains("I-", malformed.Message);
        Assert.False(removed.Ok);
        Assert.Contains("PC", removed.Message);
        Assert.False(renewed);
        Assert.False(license.HasSubscription);
    }
}

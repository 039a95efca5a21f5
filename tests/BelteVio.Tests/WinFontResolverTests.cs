/*
 * Registers an Arial entry in the per-user Fonts registry key for each test's duration, then
 * checks that WinFontResolver maps requested families to that file and that PDFsharp embeds it in
 * a saved PDF.
 */
using System.Text;
using BelteVio.Helpers;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace BelteVio.Tests;

/// <summary>
/// The Windows font table is written into Mono's registry (per user, absolute paths), pointing at
/// DejaVu Sans from fonts-dejavu-core as "Arial".
/// </summary>
public class WinFontResolverTests
{
    private const string FontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
    private const string Sans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    private static void WithArial(Action<RegistryKey> body)
    {
        using var key = Registry.CurrentUser.CreateSubKey(FontsKey);
        key.SetValue("Arial (TrueType)", Sans);
        // The delete passes false so it does not throw when a test has already removed the value
        // itself.
        try { body(key); }
        finally { key.DeleteValue("Arial (TrueType)", false); }
    }

    [Fact]
    public void Pdf_EmbedsTheResolvedFont() => WithArial(_ =>
    {
        WinFontResolver.Ensure();
        var doc = new PdfDocument();
        using (var g = XGraphics.FromPdfPage(doc.AddPage()))
            g.DrawString("Hallo", new XFont("Arial", 12), XBrushes.Black, 50, 50);
        using var ms = new MemoryStream();
        doc.Save(ms);
        var pdf = Encoding.ASCII.GetString(ms.ToArray());
        // In PDF names "#20" encodes a space and the "+" follows a subset tag. /FontFile2 marks an
        // embedded TrueType font program.
        Assert.Contains("+DejaVu#20Sans", pdf);
        Assert.Contains("/FontFile2", pdf);
    });

    [Fact]
    public void Resolve_FallsBackToArial_AndReportsAMissingArial() => WithArial(key =>
    {
        var resolver = new WinFontResolver();
        // Helvetica, an unknown family and bold Arial all resolve to the registered Arial file.
        Assert.Equal(Sans, resolver.ResolveTypeface("Helvetica", false, false).FaceName);
        Assert.Equal(Sans, resolver.ResolveTypeface("No Such Family", false, false).FaceName);
        Assert.Equal(Sans, resolver.ResolveTypeface("Arial", true, false).FaceName);
        key.DeleteValue("Arial (TrueType)");
        // With Arial gone the fallback has nothing to use, and the error names the family that was
        // requested.
        var ex = Assert.Throws<InvalidOperationException>(() => resolver.ResolveTypeface("Helvetica", false, false));
        Assert.Contains("'Helvetica'", ex.Message);
    });
}

namespace BelteVio.Helpers;

public static class ClipboardHelper
{
    /// <summary>
    /// Puts text on the clipboard, retrying briefly while another process holds it open; returns
    /// whether it worked.
    /// </summary>
    public static bool TrySetText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or ThreadStateException)
            {
                Swallow.Log(ex);
                Thread.Sleep(50);
            }
        }
        return false;
    }
}

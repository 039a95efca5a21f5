using System.Drawing.Drawing2D;

namespace BelteVio.UI;

/// <summary>
/// Shape helpers for the rounded cards, badges and toasts.
/// </summary>
public static class Draw
{
    /// <summary>
    /// Outline of a rounded rectangle. The right and bottom edges lie on the last pixel inside
    /// the rectangle, so a 1 px pen drawn along the path stays visible. The caller disposes the path.
    /// </summary>
    public static GraphicsPath RoundedPath(Rectangle bounds, int radius)
        => Build(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1, radius);

    /// <summary>
    /// Clip region of a rounded rectangle covering the full bounds, for Control.Region.
    /// </summary>
    public static Region RoundedRegion(Rectangle bounds, int radius)
    {
        using var path = Build(bounds.X, bounds.Y, bounds.Width, bounds.Height, radius);
        return new Region(path);
    }

    private static GraphicsPath Build(int x, int y, int width, int height, int radius)
    {
        var path = new GraphicsPath();
        // The corner diameter is capped at the shorter side, so small shapes become pills instead
        // of self-intersecting arcs.
        var d = Math.Min(radius * 2, Math.Min(width, height));
        if (d <= 0)
        {
            path.AddRectangle(new Rectangle(x, y, Math.Max(0, width), Math.Max(0, height)));
            return path;
        }
        path.AddArc(x, y, d, d, 180, 90);
        path.AddArc(x + width - d, y, d, d, 270, 90);
        path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
        path.AddArc(x, y + height - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }
}

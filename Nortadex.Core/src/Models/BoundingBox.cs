namespace Nortadex.Core.Models;

/// <summary>
/// A rectangle on a page, normalised to 0..1 with the origin at the top left.
/// </summary>
public class BoundingBox
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

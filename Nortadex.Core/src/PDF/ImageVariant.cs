using SkiaSharp;

namespace Nortadex.Core.PDF;

/// <summary>
/// Une variante d'une page, prête pour l'OCR.
/// `AppliedSteps` trace ce qui a été fait pour la produire.
/// </summary>
public sealed class ImageVariant : IDisposable
{
    /// <summary>Identifiant de la variante.</summary>
    public VariantType VariantName { get; init; }

    /// <summary>Image de la variante, ou null.</summary>
    public SKBitmap? Bitmap { get; init; }

    /// <summary>Ce qui a réellement été fait, pour traçabilité.</summary>
    public string[] AppliedSteps { get; init; } = Array.Empty<string>();

    /// <summary>Durée de production de cette variante, en ms.</summary>
    public long ProcessingMs { get; init; }

    /// <summary>
    /// Disposing the variant releases its bitmap. Whoever holds the variant owns the image and must
    /// not use Bitmap afterwards.
    /// </summary>
    public void Dispose() => Bitmap?.Dispose();
}

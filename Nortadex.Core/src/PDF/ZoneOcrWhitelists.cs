/*
 * Maps each zone OCR profile to the set of characters accepted for it. Number, Date, InvoiceNumber
 * and TableCell each get their own set.
 */
namespace Nortadex.Core.PDF;

/// <summary>
/// Whitelists de caractères par profil métier pour l'OCR ciblé par zone.
/// </summary>
internal static class ZoneOcrWhitelists
{
    /// <summary>
    /// Contains the no-break space U+00A0 as well as the plain space.
    /// </summary>
    public const string Number = "0123456789,.+-/ \u00A0";
    public const string Date = "0123456789/.- ";
    public const string InvoiceNumber = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-/\\ ";
    public const string TableCell = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyzàâäéèêëîïôùûüç,.+-/ %€$";
    public const string Text = "";
    public const string Calcul = "";

    /// <summary>
    /// Calcul has no arm of its own, so it falls through to Text like any other profile.
    /// </summary>
    public static string For(ZoneOcrProfile profile) => profile switch
    {
        ZoneOcrProfile.Number => Number,
        ZoneOcrProfile.Date => Date,
        ZoneOcrProfile.InvoiceNumber => InvoiceNumber,
        ZoneOcrProfile.TableCell => TableCell,
        _ => Text,
    };
}

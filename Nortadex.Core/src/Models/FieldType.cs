/*
 * Kinds of values a field can hold, from amounts and dates to IBANs.
 */
namespace Nortadex.Core.Models;

public enum FieldType
{
    Amount,
    Date,
    InvoiceNumber,
    FreeText,
    Iban
}

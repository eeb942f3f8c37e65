/*
 * Defines the accepted fiscal payment-method codes and checks a value against them.
 */
namespace GalnoTec.Application.SalesDocuments;

public static class SalesFiscalPaymentMethods
{
    public const string Cash = "cash";
    public const string Card = "card";
    public const string Mobile = "mobile";
    public const string Mixed = "mixed";

    /// <summary>
    /// Case-sensitive; null returns false.
    /// </summary>
    public static bool IsSupported(string value) =>
        value is Cash or Card or Mobile or Mixed;
}

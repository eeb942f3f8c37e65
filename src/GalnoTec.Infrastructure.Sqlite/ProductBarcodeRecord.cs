/*
 * Immutable record holding one product barcode with its flags and package quantity.
 */
namespace GalnoTec.Infrastructure.Sqlite;

public sealed record ProductBarcodeRecord(
    Guid Id,
    Guid ProductId,
    string Barcode,
    bool IsPrimary,
    bool IsActive,
    decimal PackageQuantity);

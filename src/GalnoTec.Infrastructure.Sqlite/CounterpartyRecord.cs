/*
 * Holds one counterparty as an immutable positional record, grouping identity, tax, contact,
 * banking and trading-term values, with the optional sync and timestamp values placed last.
 */
namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// SyncVersion defaults to 1 and the three timestamps default to null, so callers can omit them,
/// and record equality compares every parameter by value.
/// </summary>
public sealed record CounterpartyRecord(
    string Id,
    string OrganizationId,
    string Type,
    string Status,
    string FullName,
    string ShortName,
    string? Bin,
    string? Iin,
    bool IsResident,
    string Country,
    bool IsSupplier,
    bool IsCustomer,
    bool IsOtherPartner,
    bool VatPayer,
    string? VatCertificateNumber,
    string? LegalAddress,
    string? ActualAddress,
    string? Phone,
    string? Email,
    string? ContactPerson,
    string? ContactPosition,
    string? BankName,
    string? Bik,
    string? Iik,
    string? DefaultContract,
    string? DefaultPriceType,
    int? PaymentTermDays,
    decimal? CreditLimit,
    string? Notes,
    int SyncVersion = 1,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? UpdatedAt = null,
    DateTimeOffset? DeletedAt = null);

/*
 * Immutable records carrying a checkout's context identifiers, its product lines and how the
 * payment is split into parts.
 */
using System;
using System.Collections.Generic;

namespace GalnoTec.Infrastructure.Sqlite;

public sealed record PosCheckoutContext(
    string OrganizationId,
    string UserId,
    string WarehouseId,
    string LocationId,
    string DeviceId,
    string ShiftId,
    int CashboxId);

/// <summary>
/// The last four members are optional, so a line can be built from the required members alone.
/// </summary>
public sealed record PosCheckoutLine(
    Guid ProductId,
    string Name,
    string Article,
    string Barcode,
    string Unit,
    decimal Quantity,
    decimal Price,
    string? NktCode = null,
    IReadOnlyList<string>? MarkingCodes = null,
    bool MarkingRequired = false,
    bool IsWeighted = false);

/// <summary>
/// ExternalId is optional and defaults to null.
/// </summary>
public sealed record PosPaymentPart(
    string Method,
    decimal Amount,
    string? ExternalId = null);

/*
 * Immutable records describe a point-of-sale checkout: the request bundles context, lines, payment
 * and customer details, and the result reports the sale and receipt identifiers, total, queued
 * operation count and status.
 */
using System;
using System.Collections.Generic;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Only Context and Lines are required; PaymentMethod defaults to "cash", ApplyInventoryMovements
/// defaults to true, and every other optional argument defaults to null.
/// </summary>
public sealed record PosCheckoutRequest(
    PosCheckoutContext Context,
    IReadOnlyList<PosCheckoutLine> Lines,
    string PaymentMethod = "cash",
    DateTimeOffset? OccurredAt = null,
    string? CustomerId = null,
    IReadOnlyList<PosPaymentPart>? Payments = null,
    string? CheckoutAttemptId = null,
    string? CustomerName = null,
    string? CustomerIin = null,
    bool ApplyInventoryMovements = true,
    string? ReceiptNumber = null);

public sealed record PosCheckoutResult(
    Guid SaleId,
    Guid FiscalReceiptId,
    string ReceiptNumber,
    decimal Total,
    int QueuedOperations,
    string Status);

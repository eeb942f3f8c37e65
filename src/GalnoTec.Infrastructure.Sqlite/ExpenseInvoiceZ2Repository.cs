/*
 * Builds the data for a printed З-2 form from a sales document, reading the database without
 * writing to it. ListPostedAsync supplies posted or completed documents in a date range as id and
 * label pairs to choose from. LoadAsync takes a chosen id and reads the header, then resolves the
 * recipient from the stored counterparty JSON snapshot or the counterparty table, then reads the
 * lines with a unit price and included tax for each. Missing parties, dates and text fall back to
 * names passed in by the caller or to defaults rather than failing.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>Загрузка данных печатной формы З-2 из продажи только чтением.</summary>
public sealed class ExpenseInvoiceZ2Repository
{
    /// <summary>
    /// Each public method opens and disposes its own connection from this factory, so the
    /// repository holds no connection between calls.
    /// </summary>
    private readonly LocalDatabaseConnectionFactory factory;
    public ExpenseInvoiceZ2Repository(LocalDatabaseConnectionFactory factory) => this.factory = factory;

    /// <summary>
    /// Returns each document's id with a label made of its number and the first ten characters of
    /// its stored date, newest first. The range covers whole days, from the start of the day of
    /// from up to, but not including, the start of the day after to.
    /// </summary>
    public async Task<IReadOnlyList<ReportOption>> ListPostedAsync(
        DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id,document_number || ' · ' || substr(document_date,1,10)
FROM sales_document
WHERE document_date >= $from AND document_date < $to
  AND status IN ('posted','completed')
ORDER BY document_date DESC;
""";
        // Both bounds are formatted as ISO-8601 round-trip strings in UTC and compared with
        // document_date as text. A DateTime of unspecified kind is treated as local time when it
        // is converted.
        command.Parameters.AddWithValue("$from", from.Date.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$to", to.Date.AddDays(1).ToUniversalTime().ToString("O"));
        var result = new List<ReportOption>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new ReportOption(reader.GetString(0), reader.GetString(1)));
        return result;
    }

    /// <summary>
    /// Throws when the id is blank, when no document has that id, or when its status is neither
    /// posted nor completed in any letter case.
    /// </summary>
    public async Task<ExpenseInvoiceZ2Document> LoadAsync(
        string documentId, string organizationId, string organizationName,
        string warehouseName, string responsibleName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        string number, dateText, status;
        string? customerId, warehouseId, contract, counterpartySnapshot, organizationSnapshot;
        // The braces dispose the header reader before the recipient and line queries run on the
        // same connection.
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT document_number,document_date,status,customer_id,warehouse_id,
       COALESCE(contract,''),counterparty_snapshot,organization_snapshot
FROM sales_document
WHERE id=$id
LIMIT 1;
""";
            command.Parameters.AddWithValue("$id", documentId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                throw new InvalidOperationException("Реализация для печати З-2 не найдена.");
            number = reader.GetString(0); dateText = reader.GetString(1); status = reader.GetString(2);
            customerId = reader.IsDBNull(3) ? null : reader.GetString(3);
            warehouseId = reader.IsDBNull(4) ? null : reader.GetString(4);
            contract = reader.IsDBNull(5) ? null : reader.GetString(5);
            counterpartySnapshot = reader.IsDBNull(6) ? null : reader.GetString(6);
            organizationSnapshot = reader.IsDBNull(7) ? null : reader.GetString(7);
        }
        if (!status.Equals("posted", StringComparison.OrdinalIgnoreCase)
            && !status.Equals("completed", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Форма З-2 доступна только для проведённой реализации. Текущий статус: " + status + ".");
        // The recipient comes from the document's counterparty snapshot. The counterparty table is
        // consulted only if that snapshot is empty, malformed or has no name.
        var recipient = PartyFromSnapshot(counterpartySnapshot)
            ?? await ReadRecipientAsync(connection, organizationId, customerId, cancellationToken).ConfigureAwait(false);
        var lines = await ReadLinesAsync(connection, documentId, cancellationToken).ConfigureAwait(false);
        // A stored date that cannot be parsed falls back to the current local time instead of
        // failing the print. Strings without an offset are read as UTC.
        var date = DateTimeOffset.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed : DateTimeOffset.Now;
        // Fallback seller: the supplied name, or the organization id when the name is blank, with
        // a tax id only if the id holds exactly 12 digits.
        var sellerName = string.IsNullOrWhiteSpace(organizationName) ? organizationId : organizationName;
        var seller = PartyFromSnapshot(organizationSnapshot)
            ?? new ExpenseInvoiceZ2Party(sellerName, TaxIdOrNull(organizationId), null);
        // The seller fills both the organization and the sender. Transport and authorization
        // fields stay null, and the responsible person's name fills the supply, release-authorized
        // and released-by names.
        return new ExpenseInvoiceZ2Document(
            SourceDocumentId: documentId,
            Number: number,
            DocumentDate: date,
            Organization: seller,
            Sender: seller,
            Recipient: recipient,
            Warehouse: string.IsNullOrWhiteSpace(warehouseName) ? warehouseId ?? string.Empty : warehouseName,
            Basis: string.IsNullOrWhiteSpace(contract) ? "Реализация запасов" : contract,
            SupplyResponsible: responsibleName,
            TransportOrganization: null, WaybillNumber: null, WaybillDate: null,
            AuthorizationNumber: null, AuthorizationDate: null, AuthorizationIssuer: null,
            ReleaseAuthorizedPosition: string.Empty, ReleaseAuthorizedName: responsibleName,
            ChiefAccountantName: string.Empty, ReleasedByName: responsibleName, ReceivedByName: string.Empty,
            Lines: lines);
    }

    /// <summary>
    /// Returns null for blank text, malformed JSON or a snapshot with no name key, so the caller
    /// falls through to its fallback. Name keys are tried in the order legalName, fullName,
    /// shortName, name.
    /// </summary>
    private static ExpenseInvoiceZ2Party? PartyFromSnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var name = First(root, "legalName", "fullName", "shortName", "name");
            if (string.IsNullOrWhiteSpace(name)) return null;
            return new ExpenseInvoiceZ2Party(
                name!, First(root, "bin", "iin", "taxId"),
                First(root, "legalAddress", "actualAddress", "address"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns the trimmed text of the first listed property that exists, is not null and is not
    /// blank. An element that is not an object yields null, and non-string values such as numbers
    /// give their raw JSON text.
    /// </summary>
    private static string? First(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        foreach (var name in names)
            if (value.TryGetProperty(name, out var item)
                && item.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
                && !string.IsNullOrWhiteSpace(item.ToString()))
                return item.ToString().Trim();
        return null;
    }

    /// <summary>
    /// With no customer id the recipient is blank. If the counterparty table does not exist, or has
    /// no row for this organization and customer, the customer id itself becomes the name, with a
    /// tax id only when it is 12 digits.
    /// </summary>
    private static async Task<ExpenseInvoiceZ2Party> ReadRecipientAsync(
        SqliteConnection connection, string organizationId, string? customerId, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(customerId))
            return new ExpenseInvoiceZ2Party(string.Empty, null, null);
        await using var exists = connection.CreateCommand();
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='counterparty';";
        var tableExists = Convert.ToInt32(await exists.ExecuteScalarAsync(token).ConfigureAwait(false), CultureInfo.InvariantCulture) != 0;
        if (!tableExists)
            return new ExpenseInvoiceZ2Party(customerId, TaxIdOrNull(customerId), null);
        await using var command = connection.CreateCommand();
        // Takes the first non-null of bin and iin, and of the legal and actual address. An empty
        // result is turned into null by EmptyToNull.
        command.CommandText = """
SELECT full_name,COALESCE(bin,iin,''),COALESCE(legal_address,actual_address,'')
FROM counterparty
WHERE organization_id=$organization AND id=$id
LIMIT 1;
""";
        command.Parameters.AddWithValue("$organization", organizationId);
        command.Parameters.AddWithValue("$id", customerId);
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        return await reader.ReadAsync(token).ConfigureAwait(false)
            ? new ExpenseInvoiceZ2Party(reader.GetString(0), EmptyToNull(reader.GetString(1)), EmptyToNull(reader.GetString(2)))
            : new ExpenseInvoiceZ2Party(customerId, TaxIdOrNull(customerId), null);
    }

    private static async Task<IReadOnlyList<ExpenseInvoiceZ2Line>> ReadLinesAsync(
        SqliteConnection connection, string documentId, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        // The left join keeps lines whose product is missing. The code column falls back from the
        // product article to the product id and then to an empty string, and a missing tax rate
        // reads as zero.
        command.CommandText = """
SELECT l.line_number,COALESCE(p.article,l.product_id,''),l.name,
       COALESCE(l.unit,''),l.quantity,l.price,l.line_amount,
       COALESCE(l.tax_rate,'0')
FROM sales_document_line l
LEFT JOIN product p ON p.id=l.product_id
WHERE l.document_id=$id
ORDER BY l.line_number;
""";
        command.Parameters.AddWithValue("$id", documentId);
        var result = new List<ExpenseInvoiceZ2Line>();
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            var quantity = Decimal(reader.GetValue(4));
            var price = Decimal(reader.GetValue(5));
            var amount = Decimal(reader.GetValue(6));
            var rate = Decimal(reader.GetValue(7));
            // The unit price is derived from the line amount: an amount of 1000 over a quantity of
            // 3 gives 333.3333. A zero quantity skips the division and uses the stored price.
            var unitPrice = quantity == 0 ? price : decimal.Round(amount / quantity, 4, MidpointRounding.AwayFromZero);
            // Tax is taken as the share already included in the amount: an amount of 1120 at rate
            // 12 gives 1120 × 12 / 112 = 120.00. A zero or negative rate gives no tax.
            var tax = rate <= 0 ? 0 : decimal.Round(amount * rate / (100 + rate), 2, MidpointRounding.AwayFromZero);
            // The same quantity is passed to both quantity positions of the line.
            result.Add(new ExpenseInvoiceZ2Line(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                quantity, quantity, unitPrice, amount, rate, tax));
        }
        return result;
    }

    /// <summary>
    /// Converts any stored value to decimal through its invariant-culture text, so a null column
    /// becomes 0 and text such as '12' parses as a number. Parsing throws on text that is not a
    /// number.
    /// </summary>
    private static decimal Decimal(object value) => decimal.Parse(value is DBNull ? "0" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0",
        NumberStyles.Number, CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps only the digits and returns them only when there are exactly 12. For example,
    /// "123-456-789-012" gives "123456789012", while an 11-digit value gives null.
    /// </summary>
    private static string? TaxIdOrNull(string value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length == 12 ? digits : null;
    }
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/*
 * Turns a raw sales-document or stock sync request into a SyncOperationV1 after checking it.
 * CreateOperation checks the table against a fixed set, parses the action, and parses the payload,
 * which must carry an id. For any action other than delete, ValidateEntity then checks each
 * table's required fields through RequireString and RequireNumber. Every failure is thrown as an
 * exception.
 */
using System.Text.Json;
using GalnoTec.Contracts;

namespace GalnoTec.ServerClient.SalesDocuments;

public static class SalesDocumentServerContract
{
    /// <summary>
    /// The ordinal comparer makes table names case-sensitive, so "SalesDocuments" is rejected.
    /// </summary>
    public static readonly IReadOnlySet<string> Tables = new HashSet<string>(StringComparer.Ordinal)
    {
        "salesDocuments",
        "salesDocumentItems",
        "salesDocumentStatusHistory",
        "warehouseStocks",
        "stockMovements"
    };

    public static SyncOperationV1 CreateOperation(
        string operationId,
        string table,
        string action,
        string payloadJson,
        DateTimeOffset createdAt,
        string businessKey)
    {
        if (!Tables.Contains(table))
        {
            throw new ArgumentOutOfRangeException(nameof(table), table, "Unsupported sales-document sync table.");
        }

        // Action text is matched case-insensitively, so "create" and "Create" both work. Numeric
        // strings also parse as enum values.
        if (!Enum.TryParse<SyncOperationKind>(action, ignoreCase: true, out var operation))
        {
            throw new ArgumentOutOfRangeException(nameof(action), action, "Unsupported sync operation.");
        }

        // Malformed JSON makes Parse throw JsonException before any field check runs.
        using var document = JsonDocument.Parse(payloadJson);
        // Clone keeps data usable after the using declaration disposes the document when the
        // method returns.
        var data = document.RootElement.Clone();
        // A root that is not an object, such as an array, makes TryGetProperty throw
        // InvalidOperationException instead of InvalidDataException.
        RequireString(data, "id");

        // A delete needs only the id, so {"id":"x"} is a complete delete payload.
        if (operation != SyncOperationKind.Delete)
        {
            ValidateEntity(table, data, operation);
        }

        return new SyncOperationV1(operationId, table, operation, data, createdAt, businessKey);
    }

    /// <summary>
    /// Checks only that each field is present and of the right JSON kind, not its value. Extra
    /// fields are not checked.
    /// </summary>
    private static void ValidateEntity(string table, JsonElement data, SyncOperationKind operation)
    {
        switch (table)
        {
            case "salesDocuments":
                RequireString(data, "organizationId");
                // The document type is required only on create, so updates may leave it out;
                // status is always required.
                if (operation == SyncOperationKind.Create)
                {
                    RequireString(data, "documentType");
                }
                RequireString(data, "status");
                break;
            case "salesDocumentItems":
                RequireString(data, "documentId");
                RequireNumber(data, "quantity");
                RequireNumber(data, "baseQuantity");
                break;
            case "salesDocumentStatusHistory":
                RequireString(data, "documentId");
                RequireString(data, "toStatus");
                break;
            case "warehouseStocks":
                RequireString(data, "warehouseId");
                RequireString(data, "productId");
                RequireNumber(data, "quantity");
                break;
            case "stockMovements":
                RequireString(data, "sourceDocType");
                RequireString(data, "sourceDocId");
                RequireString(data, "sourceLineId");
                RequireNumber(data, "qtyDelta");
                break;
        }
    }

    /// <summary>
    /// Missing, null, 42 and "  " all throw; only non-blank string text passes.
    /// </summary>
    private static void RequireString(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidDataException($"Sync payload field '{name}' is required.");
        }
    }

    private static void RequireNumber(JsonElement data, string name)
    {
        // A quoted "5" is rejected, while 0 and negative numbers pass.
        if (!data.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            throw new InvalidDataException($"Sync payload numeric field '{name}' is required.");
        }
    }
}

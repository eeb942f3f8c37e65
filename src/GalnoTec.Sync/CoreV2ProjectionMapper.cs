using System.Text.Json;
using GalnoTec.Contracts;

namespace GalnoTec.Sync;

/// <summary>
/// Turns Core V2 changes into the V1 change shape that ISyncDataSink applies.
/// </summary>
public static class CoreV2ProjectionMapper
{
    /// <summary>
    /// The table is the entity type and the action the operation. The projection becomes the data;
    /// a projection without an id (a delete may carry none) gets the entity id, so the sink can
    /// still find the row.
    /// </summary>
    public static IReadOnlyList<SyncChangeV1> ToV1(IReadOnlyList<CoreSyncV2Change> changes) =>
        changes.Select(change => new SyncChangeV1(
                change.EntityType,
                change.Operation,
                WithId(change.Projection, change.EntityId),
                change.Operation.Equals("delete", StringComparison.OrdinalIgnoreCase)))
            .ToArray();

    private static JsonElement WithId(JsonElement projection, string entityId)
    {
        if (projection.ValueKind == JsonValueKind.Object && projection.TryGetProperty("id", out _))
        {
            return projection;
        }

        var values = projection.ValueKind == JsonValueKind.Object
            ? projection.EnumerateObject().ToDictionary(property => property.Name, property => property.Value)
            : new Dictionary<string, JsonElement>();
        values["id"] = JsonSerializer.SerializeToElement(entityId);
        return JsonSerializer.SerializeToElement(values);
    }
}

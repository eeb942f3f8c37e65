using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

public static class SyncJson
{
    /// <summary>
    /// Each call builds a new options instance. Enums are written as camelCase strings, so Delete
    /// becomes "delete".
    /// </summary>
    public static JsonSerializerOptions CreateOptions() => new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}

/// <summary>
/// Renaming a member changes its JSON string.
/// </summary>
public enum SyncOperationKind
{
    Create,
    Update,
    Delete
}

/// <summary>
/// The former name of the operation kinds, kept for source compatibility.
/// The public v1 envelopes use <see cref="SyncOperationKind"/>.
/// </summary>
[Obsolete("Use SyncOperationKind. Kept for source compatibility.")]
public enum SyncAction
{
    Create,
    Update,
    Delete
}

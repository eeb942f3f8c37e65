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
/// Transitional compatibility alias for the old spike smoke-check terminology.
/// The public v1 envelopes use <see cref="SyncOperationKind"/>.
/// </summary>
[Obsolete("Use SyncOperationKind. Kept for source compatibility with the bootstrap smoke checks.")]
public enum SyncAction
{
    Create,
    Update,
    Delete
}

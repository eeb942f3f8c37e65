/*
 * Describes what a sync server reports it can do, as an immutable record that System.Text.Json
 * maps to camelCase JSON keys such as maxPushCommands and freshBootstrapSupported.
 */
using System;
using System.Text.Json.Serialization;

namespace GalnoTec.Contracts;

/// <summary>
/// FreshBootstrapBlocker is a plain string carried next to the FreshBootstrapSupported flag, and
/// ServerTime is read from a JSON date-time value.
/// </summary>
public sealed record CoreSyncV2Capabilities(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("authorityEnabled")] bool AuthorityEnabled,
    [property: JsonPropertyName("selectedProtocol")] int SelectedProtocol,
    [property: JsonPropertyName("maxPushCommands")] int MaxPushCommands,
    [property: JsonPropertyName("maxPullPageSize")] int MaxPullPageSize,
    [property: JsonPropertyName("freshBootstrapSupported")] bool FreshBootstrapSupported,
    [property: JsonPropertyName("freshBootstrapBlocker")] string FreshBootstrapBlocker,
    [property: JsonPropertyName("serverTime")] DateTimeOffset ServerTime);

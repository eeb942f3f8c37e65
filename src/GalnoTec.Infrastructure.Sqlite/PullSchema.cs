namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>Inbox row for an incoming sync change.</summary>
public sealed record InboxChange(long Revision,
                                  string Table,
                                  string EntityId,
                                  string Action,
                                  string PayloadHash,
                                  DateTimeOffset ReceivedAt,
                                  DateTimeOffset? AppliedAt = null);

/// <summary>Local conflict captured when a server change diverges from a local edit.</summary>
public sealed record SyncConflict(Guid ConflictId,
                                   Guid? OperationId,
                                   string EntityType,
                                   string EntityId,
                                   string Policy,
                                   string? BaseJson,
                                   string? LocalJson,
                                   string? ServerJson,
                                   string? ErrorCode,
                                   string State,
                                   DateTimeOffset CreatedAt,
                                   DateTimeOffset? ResolvedAt = null);

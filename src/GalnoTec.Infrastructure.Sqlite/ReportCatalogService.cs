/*
 * Two immutable records with value equality pair report identifiers or kinds with display text.
 */
using GalnoTec.Contracts;
using GalnoTec.Domain;

namespace GalnoTec.Infrastructure.Sqlite;

public sealed record ReportOption(string Id, string Label);

public sealed record ReportDescriptor(
    ReportKind Kind,
    string Title,
    bool NeedsDocument);

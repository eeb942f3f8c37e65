/*
 * Declares supplier catalog lookups: a single product by exact code, which may be null, or a list
 * of matches for a query.
 */
namespace GalnoTec.Hardware.Abstractions;

/// <summary>Supplier catalog resolution.</summary>
public interface INktCatalog
{
    Task<NktProduct?> FindByCodeAsync(string code, CancellationToken cancellationToken);

    Task<IReadOnlyList<NktProduct>> SearchAsync(string query, CancellationToken cancellationToken);
}

/*
 * Stores Product values in the SQLite product table with two static methods that take an open
 * connection and a transaction the caller owns. Neither method commits or rolls back, so the
 * caller decides when changes become durable. UpsertAsync binds one named parameter per column and
 * relies on ON CONFLICT(id), which SQLite accepts only when id has a primary-key or unique
 * constraint. Both methods write the Guid in the same text form, so an id that UpsertAsync wrote
 * is matched by DeleteAsync.
 */
using GalnoTec.Domain;
using Microsoft.Data.Sqlite;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// Writes products inside a caller's transaction, so a product and the rows that refer to it
/// commit together.
/// </summary>
public static class ProductRepository
{
    /// <summary>
    /// Inserts the product or overwrites every column of an existing row with the same id.
    /// </summary>
    public static async Task UpsertAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Product product,
        CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is given that transaction, so this assignment is required
        // as well as grouping the write.
        command.Transaction = transaction;
        // In the SET list, excluded.<column> means the value this INSERT tried to write. The id is
        // not updated, so a conflicting row keeps its key.
        command.CommandText = """
            INSERT INTO product(
                id, article, name, barcode, unit, price_amount, currency, available_quantity,
                is_weighted, nkt_code, updated_at, marking_required, cost_amount, minimum_stock,
                category_id, category_name, tax_rate, supplier_id, supplier_name, is_active,
                marking_category_id, marking_category_name)
            VALUES(
                $id, $article, $name, $barcode, $unit, $price, $currency, $available,
                $weighted, $nkt, $updated, $marking, $cost, $minimum,
                $categoryId, $categoryName, $tax, $supplierId, $supplierName, $active,
                $markingCategoryId, $markingCategoryName)
            ON CONFLICT(id) DO UPDATE SET
                article = excluded.article,
                name = excluded.name,
                barcode = excluded.barcode,
                unit = excluded.unit,
                price_amount = excluded.price_amount,
                currency = excluded.currency,
                available_quantity = excluded.available_quantity,
                is_weighted = excluded.is_weighted,
                nkt_code = excluded.nkt_code,
                updated_at = excluded.updated_at,
                marking_required = excluded.marking_required,
                cost_amount = excluded.cost_amount,
                minimum_stock = excluded.minimum_stock,
                category_id = excluded.category_id,
                category_name = excluded.category_name,
                tax_rate = excluded.tax_rate,
                supplier_id = excluded.supplier_id,
                supplier_name = excluded.supplier_name,
                is_active = excluded.is_active,
                marking_category_id = excluded.marking_category_id,
                marking_category_name = excluded.marking_category_name;
            """;
        // "D" gives the 36-character lowercase hyphenated form. SQLite compares text byte by byte
        // by default, so any other code that looks up products must use the same format.
        command.Parameters.AddWithValue("$id", product.Id.ToString("D"));
        command.Parameters.AddWithValue("$article", product.Article);
        command.Parameters.AddWithValue("$name", product.Name);
        command.Parameters.AddWithValue("$barcode", product.Barcode);
        command.Parameters.AddWithValue("$unit", product.Unit);
        command.Parameters.AddWithValue("$price", SqliteValues.Decimal(product.Price.Amount));
        command.Parameters.AddWithValue("$currency", product.Price.Currency);
        command.Parameters.AddWithValue("$available", SqliteValues.Decimal(product.AvailableQuantity));
        // Flags are stored as integers 1 and 0, so readers should compare these columns with 1.
        command.Parameters.AddWithValue("$weighted", product.IsWeighted ? 1 : 0);
        // The cast to object? lets the null fallback be DBNull.Value, which the provider binds as
        // SQL NULL for optional values.
        command.Parameters.AddWithValue("$nkt", (object?)product.NktCode ?? DBNull.Value);
        // updated_at is the time of this write, not a value from the product. An upsert that
        // changes nothing still moves it forward.
        command.Parameters.AddWithValue("$updated", SqliteValues.Time(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$marking", product.MarkingRequired ? 1 : 0);
        command.Parameters.AddWithValue("$cost", SqliteValues.Decimal(product.CostPrice));
        command.Parameters.AddWithValue("$minimum", SqliteValues.Decimal(product.MinimumStock));
        command.Parameters.AddWithValue("$categoryId", (object?)product.CategoryId ?? DBNull.Value);
        command.Parameters.AddWithValue("$categoryName", (object?)product.CategoryName ?? DBNull.Value);
        command.Parameters.AddWithValue("$tax", SqliteValues.Decimal(product.TaxRate));
        command.Parameters.AddWithValue("$supplierId", (object?)product.DefaultSupplierId ?? DBNull.Value);
        command.Parameters.AddWithValue("$supplierName", (object?)product.DefaultSupplierName ?? DBNull.Value);
        command.Parameters.AddWithValue("$active", product.IsActive ? 1 : 0);
        command.Parameters.AddWithValue("$markingCategoryId", (object?)product.MarkingCategoryId ?? DBNull.Value);
        command.Parameters.AddWithValue("$markingCategoryName", (object?)product.MarkingCategoryName ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting an id that has no row affects zero rows, and the method still returns normally
    /// because the row count is ignored.
    /// </summary>
    public static async Task DeleteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid productId,
        CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM product WHERE id = $id;";
        command.Parameters.AddWithValue("$id", productId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

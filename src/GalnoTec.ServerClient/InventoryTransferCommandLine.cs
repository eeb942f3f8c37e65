namespace GalnoTec.ServerClient;

/// <summary>Single product line of an inventory transfer command.</summary>
public sealed record InventoryTransferCommandLine
{
    /// <summary>Initializes a new instance of the <see cref="T:GalnoTec.ServerClient.InventoryTransferCommandLine" /> class.</summary>
    /// <param name="ProductId">Product identifier.</param>
    /// <param name="Quantity">Quantity value.</param>
    /// <param name="LineId">Line identifier.</param>
    public InventoryTransferCommandLine(string ProductId, decimal Quantity, string? LineId = null)
    {
        // Parameters share the property names, so this. is needed; without it each parameter would
        // be assigned to itself and the properties left at their defaults.
        this.ProductId = ProductId;
        this.Quantity = Quantity;
        this.LineId = LineId;
    }

    /// <summary>Product ID.</summary>
    public string ProductId { get; init; }

    /// <summary>Transfer quantity.</summary>
    public decimal Quantity { get; init; }

    /// <summary>Optional client line ID.</summary>
    public string? LineId { get; init; }

    /// <summary>Deconstructs the line into its components.</summary>
    public void Deconstruct(out string ProductId, out decimal Quantity, out string? LineId)
    {
        // Output order matches the constructor, so var (id, qty, line) = x mirrors construction.
        ProductId = this.ProductId;
        Quantity = this.Quantity;
        LineId = this.LineId;
    }
}

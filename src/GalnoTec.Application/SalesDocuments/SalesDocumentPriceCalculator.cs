/*
 * Picks a line's unit price by price type, falling back to the retail price when the wholesale or
 * cost price is null or zero.
 */
using System;

namespace GalnoTec.Application.SalesDocuments;

public static class SalesDocumentPriceCalculator
{
    public static decimal Resolve(
        string priceType,
        decimal retailPrice,
        decimal? wholesalePrice,
        decimal costPrice)
    {
        if (retailPrice < 0m) throw new ArgumentOutOfRangeException(nameof(retailPrice));
        if (wholesalePrice < 0m) throw new ArgumentOutOfRangeException(nameof(wholesalePrice));
        if (costPrice < 0m) throw new ArgumentOutOfRangeException(nameof(costPrice));

        // Matching is exact and case-sensitive; e.g. "cost" with cost 0 and retail 12.50 returns
        // 12.50, and "Cost" throws.
        return priceType switch
        {
            "wholesale" => wholesalePrice is > 0m ? wholesalePrice.Value : retailPrice,
            "cost" => costPrice > 0m ? costPrice : retailPrice,
            "retail" => retailPrice,
            _ => throw new ArgumentOutOfRangeException(nameof(priceType), priceType, "Unknown sales price type.")
        };
    }
}

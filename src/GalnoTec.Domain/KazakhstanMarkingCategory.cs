namespace GalnoTec.Domain;

/// <summary>
/// A product group under mandatory marking in Kazakhstan, with the date marking became mandatory and
/// how that date reads in the legal source.
/// </summary>
public sealed record KazakhstanMarkingCategory(
    int Id,
    string Code,
    string Name,
    DateOnly MandatoryFrom,
    string MandatoryFromText,
    string? Note = null);

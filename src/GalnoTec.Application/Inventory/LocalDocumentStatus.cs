namespace GalnoTec.Application.Inventory;

/// <summary>
/// Status of a locally edited inventory document; a new receipt or revision starts as Draft.
/// </summary>
public enum LocalDocumentStatus
{
    Draft,
    Posted
}

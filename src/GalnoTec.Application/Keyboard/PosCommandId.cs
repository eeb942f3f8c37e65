namespace GalnoTec.Application.Keyboard;

/// <summary>
/// Commands of the POS keyboard map; each one has exactly one definition in PosCommandRegistry.All.
/// </summary>
public enum PosCommandId
{
    Help,
    FocusSearch,
    ProductPicker,
    ChangeQuantity,
    Discount,
    Customer,
    SuspendSale,
    SuspendedSales,
    Payment,
    CashOperations,
    ShiftActions,
    ReprintLastReceipt,
    RemoveLine,
    Confirm,
    Cancel
}

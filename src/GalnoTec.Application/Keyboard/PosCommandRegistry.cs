/*
 * Holds the fixed set of point-of-sale keyboard commands, each tying a command id to its key text,
 * a short label and a description. Get looks up one command's entry by its id by scanning that
 * set.
 */
namespace GalnoTec.Application.Keyboard;

public static class PosCommandRegistry
{
    /// <summary>
    /// Built once when the class is first used, in the order written here rather than by key. The
    /// key strings are plain text: nothing here parses them or checks that two commands share a
    /// key.
    /// </summary>
    public static IReadOnlyList<PosCommandDefinition> All { get; } =
    [
        new(PosCommandId.Help, "F1", "Помощь", "Показать карту клавиш"),
        new(PosCommandId.FocusSearch, "Ctrl+F", "Поиск", "Фокус поиска товара или штрихкода"),
        new(PosCommandId.ProductPicker, "F3", "Подбор", "Открыть полный подбор товаров"),
        new(PosCommandId.ChangeQuantity, "F2", "Количество", "Изменить количество выбранной строки"),
        new(PosCommandId.Discount, "F5", "Скидка", "Назначить скидку"),
        new(PosCommandId.Customer, "F6", "Покупатель", "Выбрать покупателя"),
        new(PosCommandId.SuspendSale, "F7", "Отложить", "Сохранить текущий чек"),
        new(PosCommandId.SuspendedSales, "F8", "Отложенные", "Открыть отложенные чеки"),
        new(PosCommandId.Payment, "F9", "Наличные", "Выбрать оплату наличными"),
        new(PosCommandId.CashOperations, "F10", "Кассовые операции", "Внесение и изъятие наличных"),
        new(PosCommandId.ShiftActions, "F11", "Смена", "Открыть или закрыть смену"),
        new(PosCommandId.ReprintLastReceipt, "F12", "Повтор чека", "Повторно напечатать последний чек"),
        new(PosCommandId.RemoveLine, "Delete", "Удалить", "Удалить выбранную строку"),
        new(PosCommandId.Confirm, "Ctrl+Enter", "Подтвердить", "Подтвердить критическое действие"),
        new(PosCommandId.Cancel, "Escape", "Назад", "Закрыть окно без потери корзины")
    ];

    /// <summary>
    /// Scans All one entry at a time. Single throws InvalidOperationException if no entry or more
    /// than one entry matches, so each id passed in must appear exactly once in All.
    /// </summary>
    public static PosCommandDefinition Get(PosCommandId id)
        => All.Single(command => command.Id == id);
}

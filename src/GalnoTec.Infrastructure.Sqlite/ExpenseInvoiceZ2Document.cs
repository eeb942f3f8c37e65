/*
 * Holds a Z-2 expense invoice: its three parties, the warehouse, optional waybill, authorization
 * and signer fields, and the item lines. Its totals are derived by summing the lines. Validate
 * checks the invoice and returns Russian messages, and an empty list means nothing was found
 * wrong.
 */
namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>The form-specific application-to-application model for Expense Invoice No. Z-2.</summary>
public sealed record ExpenseInvoiceZ2Document(
    string SourceDocumentId,
    string Number,
    DateTimeOffset DocumentDate,
    ExpenseInvoiceZ2Party Organization,
    ExpenseInvoiceZ2Party Sender,
    ExpenseInvoiceZ2Party Recipient,
    string Warehouse,
    string? Basis,
    string? SupplyResponsible,
    string? TransportOrganization,
    string? WaybillNumber,
    DateTimeOffset? WaybillDate,
    string? AuthorizationNumber,
    DateTimeOffset? AuthorizationDate,
    string? AuthorizationIssuer,
    string? ReleaseAuthorizedPosition,
    string? ReleaseAuthorizedName,
    string? ChiefAccountantName,
    string? ReleasedByName,
    string? ReceivedByName,
    IReadOnlyList<ExpenseInvoiceZ2Line> Lines
)
{
    /// <summary>
    /// Each total is recomputed from Lines on every read and never stored, so it is 0 when there
    /// are no lines. For example, lines of 100 and 50 without VAT give 150.
    /// </summary>
    public decimal TotalWithoutVat => Lines.Sum(value => value.AmountWithoutVat);
    public decimal TotalVat => Lines.Sum(value => value.VatAmount);
    public decimal TotalWithVat => Lines.Sum(value => value.AmountWithVat);
    public decimal TotalQuantity => Lines.Sum(value => value.ReleasedQuantity);

    /// <summary>
    /// Collects every problem rather than stopping at the first one. Header fields are checked in a
    /// fixed order, then the line rules, and each line rule adds at most one message however many
    /// lines break it.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        Required(Organization.Name, "организация, составившая документ", issues);
        Required(Sender.Name, "отправитель", issues);
        Required(Recipient.Name, "получатель (выберите контрагента в реализации)", issues);
        Required(Organization.TaxId, "ИИН/БИН организации (заполните реквизиты организации)", issues);
        Required(Sender.TaxId, "ИИН/БИН отправителя (заполните реквизиты организации)", issues);
        Required(Recipient.TaxId, "ИИН/БИН получателя (заполните карточку контрагента)", issues);
        Required(Number, "номер документа", issues);
        Required(Warehouse, "склад / место отпуска", issues);
        // An empty Lines list passes every Any check below, so this is the only message it
        // produces.
        if (Lines.Count == 0)
        {
            issues.Add("В проведённой реализации нет товарных строк.");
        }
        if (Lines.Any(value => string.IsNullOrWhiteSpace(value.Name)))
        {
            issues.Add("У одной или нескольких строк отсутствует наименование товара.");
        }
        if (Lines.Any(value => value.ReleasedQuantity <= 0m))
        {
            issues.Add("Количество фактически отпущенного товара должно быть больше нуля.");
        }
        if (Lines.Any(value => value.UnitPrice < 0m || value.AmountWithVat < 0m || value.VatAmount < 0m))
        {
            issues.Add("Цена, сумма и НДС не могут быть отрицательными.");
        }
        // For example, a line with VatAmount 20 and AmountWithVat 15 adds this message.
        if (Lines.Any(value => value.VatAmount > value.AmountWithVat))
        {
            issues.Add("Сумма НДС не может превышать сумму строки с НДС.");
        }
        return issues;
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as missing, and the label is placed inside
    /// the message.
    /// </summary>
    private static void Required(string? value, string label, ICollection<string> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            issues.Add($"Не заполнено обязательное поле: {label}.");
        }
    }
}

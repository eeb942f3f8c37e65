/*
 * Builds reports and related documents from the local database: every report kind on an empty
 * file, stock and sales reports after a synced sale page is applied, the Z-2 expense invoice built
 * from a posted sale, and recovery of failed fiscal obligations. Report data enters through
 * SqliteSyncDataSink as a bootstrap page, so these results depend on how the sink stores that
 * page.
 */
using GalnoTec.Infrastructure.Sqlite;
using GalnoTec.Sync;

namespace GalnoTec.Tests;

public class ReportingTests
{
    [Fact]
    public async Task Every_report_kind_runs_on_an_empty_database()
    {
        var reports = new ReportingRepository(await TestDatabase.CreateAsync());
        // Enum.GetValues covers every ReportKind, so any kind that is added must also run on an
        // empty file with no rows, a row-count total of 0, and no options.
        foreach (var kind in Enum.GetValues<ReportKind>())
        {
            var document = await reports.GenerateAsync(kind, DateTime.Today.AddDays(-7), DateTime.Today);
            Assert.Empty(document.Rows);
            Assert.Equal("0", document.Totals["Строк"]);
            Assert.Empty(await reports.ListOptionsAsync(kind, DateTime.Today.AddDays(-7), DateTime.Today));
        }

        // A period whose start lies after its end is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => reports.GenerateAsync(ReportKind.StockBalances, DateTime.Today, DateTime.Today.AddDays(-1)));
    }

    [Fact]
    public async Task Stock_and_sales_reports_show_synced_rows_and_totals()
    {
        var factory = await TestDatabase.CreateAsync();
        await new SqliteSyncDataSink(factory).ApplyBootstrapPageAsync(SyncStorageTests.SalePage());
        var reports = new ReportingRepository(factory);

        var stock = await reports.GenerateAsync(ReportKind.StockBalances, DateTime.Today, DateTime.Today, warehouseId: "wh-1");
        var row = Assert.Single(stock.Rows);
        // Of these numbers, 7 is 10 − 3 and 4000 is 10 × 400.
        Assert.Equal(["wh-1", "A-1", "Мука", "кг", 10m, 3m, 7m, 400m, 4000m], row);
        // Totals are formatted with N2 in the current culture, so the expected text is formatted
        // the same way rather than written out.
        Assert.Equal(4000m.ToString("N2"), stock.Totals["Итого · Стоимость"]);
        // Filtering by a warehouse that holds no stock yields no rows.
        Assert.Empty((await reports.GenerateAsync(ReportKind.StockBalances, DateTime.Today, DateTime.Today, warehouseId: "wh-2")).Rows);

        var options = await reports.ListOptionsAsync(ReportKind.SalesInvoice, DateTime.Today, DateTime.Today);
        var option = Assert.Single(options);
        // The sales invoice is generated for one document, chosen by the id taken from the options
        // list.
        var invoice = await reports.GenerateAsync(ReportKind.SalesInvoice, DateTime.Today, DateTime.Today, option.Id);
        Assert.Equal(1120m.ToString("N2"), invoice.Totals["Итого · Сумма"]);
    }

    [Fact]
    public async Task Expense_invoice_z2_loads_a_posted_sale_with_vat_and_unit_price()
    {
        var factory = await TestDatabase.CreateAsync();
        await new SqliteSyncDataSink(factory).ApplyBootstrapPageAsync(SyncStorageTests.SalePage());
        var repository = new ExpenseInvoiceZ2Repository(factory);

        var option = Assert.Single(await repository.ListPostedAsync(DateTime.Today, DateTime.Today));
        // The organization's name, the warehouse and the responsible person come in as arguments,
        // while the number, the recipient and the lines come from the synced sale.
        var document = await repository.LoadAsync(option.Id, "org-1", "ТОО Продавец", "Основной склад", "Иванов И.");

        Assert.Equal(("sd-1", "РН-1", "Основной склад", "Реализация запасов"), (document.SourceDocumentId, document.Number, document.Warehouse, document.Basis));
        Assert.Equal(("ТОО Покупатель", "123456789012"), (document.Recipient.Name, document.Recipient.TaxId));
        Assert.Equal(("ТОО Продавец", "Иванов И."), (document.Organization.Name, document.SupplyResponsible));
        var line = Assert.Single(document.Lines);
        // The line holds 1120 with VAT, of which 120 is VAT and 1000 the net amount; the unit
        // price is 1120 / 3 = 373.333…, kept to four places as 373.3333.
        Assert.Equal((3m, 373.3333m, 1120m, 120m, 1000m), (line.ReleasedQuantity, line.UnitPrice, line.AmountWithVat, line.VatAmount, line.AmountWithoutVat));
        // No tax ID of the organization is passed to LoadAsync, so Validate reports it missing
        // both for the organization and for the sender.
        Assert.Equal(["Не заполнено обязательное поле: ИИН/БИН организации (заполните реквизиты организации).",
                      "Не заполнено обязательное поле: ИИН/БИН отправителя (заполните реквизиты организации)."], document.Validate());
        // A document without lines gets a validation message of its own.
        Assert.Contains("В проведённой реализации нет товарных строк.", (document with { Lines = [] }).Validate());
    }

    [Fact]
    public async Task Expense_invoice_z2_is_refused_for_a_draft_or_missing_sale()
    {
        var factory = await TestDatabase.CreateAsync();
        await new SqliteSyncDataSink(factory).ApplyBootstrapPageAsync(SyncStorageTests.SalePage(status: "draft"));
        var repository = new ExpenseInvoiceZ2Repository(factory);

        Assert.Empty(await repository.ListPostedAsync(DateTime.Today, DateTime.Today));
        // A draft sale is neither listed nor loadable, and an unknown id is refused in the same
        // way.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.LoadAsync("sd-1", "org-1", "ТОО", "Склад", "Иванов"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.LoadAsync("missing", "org-1", "ТОО", "Склад", "Иванов"));
    }

    [Fact]
    public async Task Fiscal_recovery_requeues_only_failed_sales_whose_queue_entry_was_acknowledged()
    {
        var factory = await TestDatabase.CreateAsync();
        const string Now = "2026-12-01T10:00:00.0000000+00:00";
        // Sale s1 gets three fiscal obligations: f1 a failed sale, f2 a declined sale, and f3 a
        // failed return, all with the same fixed timestamp.
        await factory.ExecuteAsync("""
            INSERT INTO pos_sale(id, receipt_number, status, warehouse_id, device_id, cashier_id, total_amount, paid_amount, payment_status, fiscal_status, created_at, updated_at)
            VALUES ('s1', 'R-1', 'paid', 'wh-1', 'dev', 'cashier', '100', '100', 'paid', 'failed', $now, $now);
            INSERT INTO fiscal_obligation(id, sale_id, operation_id, operation_type, status, payload_json, payload_hash, error_code, next_attempt_at, created_at, updated_at)
            VALUES ('f1', 's1', 'op-acked', 'sale', 'failed', '{}', 'h', 'E1', $now, $now, $now),
                   ('f2', 's1', 'op-unsent', 'sale', 'declined', '{}', 'h', 'E2', $now, $now, $now),
                   ('f3', 's1', 'op-return', 'return', 'failed', '{}', 'h', 'E3', $now, $now, $now);
            """, ("$now", Now));
        var outbox = new OutboxRepository(factory);
        // Queue entries are written and acknowledged only for op-acked and op-return, so op-unsent
        // has none. Each entry is committed in its own transaction before it is marked
        // acknowledged.
        foreach (var operationId in new[] { "op-acked", "op-return" })
        {
            var operation = OutboxOperation.Create("fiscalQueue", "create", operationId, "sale:s1", "{}", "fiscal:" + operationId, null);
            await using (var connection = await factory.OpenAsync())
            await using (var transaction = connection.BeginTransaction())
            {
                await AtomicOutboxWriter.EnqueueAsync(connection, transaction, operation);
                transaction.Commit();
            }

            await outbox.MarkAcknowledgedAsync(operation.OperationId);
        }

        // Only f1 qualifies, since f2 has no acknowledged entry and f3 is a return. f1 is set to
        // queued with its error code cleared, while f2 and f3 keep their status and code.
        Assert.Equal(1, await new FiscalObligationRecoveryRepository(factory).RetryTerminalAsync());
        // The inner query is ordered by id so the joined text lists f1, f2 and f3 in that order.
        Assert.Equal("f1:queued:;f2:declined:E2;f3:failed:E3", await factory.ScalarAsync(
            "SELECT group_concat(id || ':' || status || ':' || COALESCE(error_code, ''), ';') FROM (SELECT * FROM fiscal_obligation ORDER BY id);"));
    }
}

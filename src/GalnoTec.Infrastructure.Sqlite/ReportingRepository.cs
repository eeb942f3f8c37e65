/*
 * Builds report data from the local SQLite database: each report kind maps to a fixed SQL query,
 * column layout and title, and a shared runner turns the result rows into a ReportDocument with a
 * row count and column totals. ListOptionsAsync returns the records a document-style report can be
 * narrowed to, and GenerateAsync dispatches a kind to its builder, optionally passing the chosen
 * record id or a warehouse filter. Every query opens its own connection from the injected factory
 * and filters on a half-open UTC period that BindPeriod derives from whole calendar days.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace GalnoTec.Infrastructure.Sqlite;

/// <summary>
/// The factory is the only state and is used to open a fresh connection for each call.
/// </summary>
public sealed class ReportingRepository{LocalDatabaseConnectionFactory factory;
public ReportingRepository(LocalDatabaseConnectionFactory factory)=>this.factory=factory;

/// <summary>
/// Returns id and display-label pairs for the records of one document-style kind within the period,
/// newest first, so a caller can pick one and pass its id to GenerateAsync as entityId.
/// </summary>
public async Task<IReadOnlyList<ReportOption>> ListOptionsAsync(ReportKind kind, DateTime from, DateTime to, CancellationToken cancellationToken=default)
{
 // Each label joins a number with a truncated ISO timestamp: substr(...,1,10) keeps only the date,
 // and substr(...,1,16) keeps the date plus hours and minutes. The two shift kinds share one table
 // and differ only in the bound $status value, OPEN or CLOSED.
 ValidatePeriod(from,to);(string sql,string? status)=kind switch{
 ReportKind.ReceivingInvoice=>("SELECT id, document_number || ' · ' || substr(created_at,1,10) FROM receipt_document WHERE created_at >= $from AND created_at < $to ORDER BY created_at DESC;",null),
 ReportKind.SalesInvoice=>("SELECT id, document_number || ' · ' || substr(document_date,1,10) FROM sales_document WHERE document_date >= $from AND document_date < $to ORDER BY document_date DESC;",null),
 ReportKind.TransferAct=>("SELECT id, document_number || ' · ' || substr(created_at,1,16) FROM inventory_transfer WHERE created_at >= $from AND created_at < $to ORDER BY created_at DESC;",null),
 ReportKind.RevisionAct=>("SELECT id, revision_number || ' · ' || substr(started_at,1,10) FROM revision_session WHERE started_at >= $from AND started_at < $to ORDER BY started_at DESC;",null),
 ReportKind.PosReceipt=>("SELECT id, receipt_number || ' · ' || substr(created_at,1,16) FROM pos_sale WHERE created_at >= $from AND created_at < $to ORDER BY created_at DESC;",null),
 ReportKind.ShiftX=>("SELECT id, substr(opened_at,1,16) || ' · ' || cashier_id FROM pos_shift WHERE status=$status AND opened_at >= $from AND opened_at < $to ORDER BY opened_at DESC;","OPEN"),
 ReportKind.ShiftZ=>("SELECT id, substr(opened_at,1,16) || ' — ' || COALESCE(substr(closed_at,1,16),'') FROM pos_shift WHERE status=$status AND opened_at >= $from AND opened_at < $to ORDER BY opened_at DESC;","CLOSED"),
 _=>(string.Empty,null)};
 // Kinds without a list query, such as the aggregate reports, return an empty list before any
 // connection is opened.
 if(string.IsNullOrWhiteSpace(sql))return[];
 // $status is bound only for the shift kinds, because the other queries do not reference it.
 await using var connection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText=sql;BindPeriod(command,from,to);if(status is not null)command.Parameters.AddWithValue("$status",status);
 // Column 0 is the id and column 1 is the label, both read as strings.
 var result=new List<ReportOption>();await using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
 while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))result.Add(new(reader.GetString(0),reader.GetString(1)));
 return result;
}

/// <summary>
/// Document-style kinds take entityId to limit output to one record, where null or empty means all
/// records in the period. Register-style kinds take warehouseId instead, and the sync-error log
/// takes neither. Any kind not listed throws ArgumentOutOfRangeException.
/// </summary>
public Task<ReportDocument> GenerateAsync(ReportKind kind,DateTime from,DateTime to,string? entityId=null,CancellationToken cancellationToken=default,string? warehouseId=null)
{
 ValidatePeriod(from,to);
 // Each branch returns its builder's task directly. The period check above therefore throws
 // synchronously, before any task exists.
 return kind switch{
  ReportKind.ReceivingInvoice=>ReceivingAsync(from,to,entityId,cancellationToken),
  ReportKind.SalesInvoice=>SalesInvoiceAsync(from,to,entityId,cancellationToken),
  ReportKind.TransferAct=>TransferActAsync(from,to,entityId,cancellationToken),
  ReportKind.RevisionAct=>RevisionActAsync(from,to,entityId,cancellationToken),
  ReportKind.PosReceipt=>PosReceiptAsync(from,to,entityId,cancellationToken),
  ReportKind.ShiftX=>ShiftAsync(false,from,to,entityId,cancellationToken),
  ReportKind.ShiftZ=>ShiftAsync(true,from,to,entityId,cancellationToken),
  ReportKind.StockBalances=>StockBalancesAsync(from,to,warehouseId,cancellationToken),
  ReportKind.StockMovements=>StockMovementsAsync(from,to,warehouseId,cancellationToken),
  ReportKind.SalesProfit=>SalesProfitAsync(from,to,warehouseId,cancellationToken),
  ReportKind.RevisionDifferences=>RevisionDifferencesAsync(from,to,warehouseId,cancellationToken),
  ReportKind.FiscalReconciliation=>FiscalAsync(from,to,warehouseId,cancellationToken),
  ReportKind.SyncErrors=>SyncErrorsAsync(from,to,cancellationToken),
  _=>throw new ArgumentOutOfRangeException(nameof(kind))};
}

/// <summary>
/// The third argument is true exactly for the seven kinds that ListOptionsAsync has queries for,
/// and false for the aggregate reports.
/// </summary>
public static IReadOnlyList<ReportDescriptor> Descriptors{get;}=[
new(ReportKind.TransferAct,"Акт перемещения между складами",true),new(ReportKind.ReceivingInvoice,"Накладная оприходования",true),new(ReportKind.SalesInvoice,"Накладная реализации",true),new(ReportKind.RevisionAct,"Акт ревизии",true),new(ReportKind.PosReceipt,"Товарный / нефискальный POS-чек",true),new(ReportKind.ShiftX,"X-отчёт текущей смены",true),new(ReportKind.ShiftZ,"Z-отчёт закрытой смены",true),new(ReportKind.StockBalances,"Остатки товаров",false),new(ReportKind.StockMovements,"Движение товаров",false),new(ReportKind.SalesProfit,"Продажи, себестоимость и валовая прибыль",false),new(ReportKind.RevisionDifferences,"Расхождения ревизии",false),new(ReportKind.FiscalReconciliation,"Сверка WelvaNia",false),new(ReportKind.SyncErrors,"Журнал ошибок синхронизации",false)];

/// <summary>
/// Indices in the numeric list are zero-based SELECT positions and must line up with the column
/// list. Here 5 is line_number and 9 is quantity, while 10 is the reason text, which stays a
/// string.
/// </summary>
Task<ReportDocument> TransferActAsync(DateTime from,DateTime to,string? id,CancellationToken token)=>QueryAsync("Акт перемещения товаров",PeriodSubtitle(from,to),[new("Документ"),new("Дата"),new("Со склада"),new("На склад"),new("Статус"),new("№",true),new("Артикул"),new("Товар"),new("Ед."),new("Количество",true,true),new("Основание")],
"SELECT d.document_number, substr(d.created_at,1,16),\n       d.source_warehouse_id, d.target_warehouse_id, d.status,\n       l.line_number, COALESCE(l.article,''), l.product_name, l.unit,\n       CAST(l.quantity AS REAL), COALESCE(d.reason,'')\nFROM inventory_transfer d\nJOIN inventory_transfer_line l ON l.transfer_id=d.id\nWHERE d.created_at >= $from AND d.created_at < $to\n  AND ($id='' OR d.id=$id)\nORDER BY d.created_at,l.line_number;",from,to,id,[5,9],token);

/// <summary>
/// Numeric positions 8, 9 and 10 are quantity, price and amount. line_number at position 4 is not
/// in the list, so it is returned as a culture-formatted string.
/// </summary>
Task<ReportDocument> ReceivingAsync(DateTime from,DateTime to,string? id,CancellationToken token)=>QueryAsync("Накладная оприходования",PeriodSubtitle(from,to),[new("Документ"),new("Дата"),new("Поставщик"),new("Статус"),new("№",true),new("Артикул"),new("Товар"),new("Ед."),new("Количество",true,true),new("Цена закупки",true),new("Сумма",true,true)],
"SELECT d.document_number, substr(d.created_at,1,16), d.supplier_id, d.status,\n       l.line_number, COALESCE(l.sku,''), l.product_name, l.unit,\n       CAST(l.quantity AS REAL), CAST(l.purchase_price AS REAL),\n       CAST(l.purchase_amount AS REAL)\nFROM receipt_document d\nJOIN receipt_document_line l ON l.document_id=d.id\nWHERE d.created_at >= $from AND d.created_at < $to\n  AND ($id='' OR d.id=$id)\nORDER BY d.created_at, l.line_number;",from,to,id,[8,9,10],token);

/// <summary>
/// The date filter uses document_date rather than created_at, so invoices are placed in the period
/// by their document date.
/// </summary>
Task<ReportDocument> SalesInvoiceAsync(DateTime from,DateTime to,string? id,CancellationToken token)=>QueryAsync("Накладная реализации",PeriodSubtitle(from,to),[new("Документ"),new("Дата"),new("Покупатель"),new("Статус"),new("№",true),new("Товар"),new("Ед."),new("Количество",true,true),new("Цена",true),new("Сумма",true,true)],
"SELECT d.document_number, substr(d.document_date,1,16),\n       COALESCE(d.customer_id,''), d.status, l.line_number, l.name,\n       COALESCE(l.unit,''), CAST(l.quantity AS REAL), CAST(l.price AS REAL),\n       CAST(l.line_amount AS REAL)\nFROM sales_document d\nJOIN sales_document_line l ON l.document_id=d.id\nWHERE d.document_date >= $from AND d.document_date < $to\n  AND ($id='' OR d.id=$id)\nORDER BY d.document_date, l.line_number;",from,to,id,[7,8,9],token);

/// <summary>
/// A NULL counted_quantity is reported as 0. The difference column is read as stored rather than
/// recomputed from the two quantities.
/// </summary>
Task<ReportDocument> RevisionActAsync(DateTime from,DateTime to,string? id,CancellationToken token)=>QueryAsync("Акт ревизии",PeriodSubtitle(from,to),[new("Ревизия"),new("Начало"),new("Статус"),new("№",true),new("Товар"),new("Ед."),new("Учёт",true,true),new("Факт",true,true),new("Отклонение",true,true),new("Состояние")],
"SELECT s.revision_number, substr(s.started_at,1,16), s.status, l.line_number,\n       l.product_name, l.unit, CAST(l.system_quantity AS REAL),\n       CAST(COALESCE(l.counted_quantity,'0') AS REAL),\n       CAST(l.difference AS REAL), l.status\nFROM revision_session s\nJOIN revision_line l ON l.session_id=s.id\nWHERE s.started_at >= $from AND s.started_at < $to\n  AND ($id='' OR s.id=$id)\nORDER BY s.started_at, l.line_number;",from,to,id,[6,7,8],token);

/// <summary>
/// The filter and ordering use the sale creation time. Discount and line amount are separate
/// numeric columns at positions 9 and 10.
/// </summary>
Task<ReportDocument> PosReceiptAsync(DateTime from,DateTime to,string? id,CancellationToken token)=>QueryAsync("Товарный чек (не является фискальным чеком)",PeriodSubtitle(from,to),[new("Чек"),new("Дата"),new("Кассир"),new("Статус"),new("№",true),new("Товар"),new("Ед."),new("Количество",true,true),new("Цена",true),new("Скидка",true,true),new("Сумма",true,true)],
"SELECT s.receipt_number, substr(s.created_at,1,16), s.cashier_id, s.fiscal_status,\n       l.line_number, l.name, COALESCE(l.unit,''), CAST(l.quantity AS REAL),\n       CAST(l.price AS REAL), CAST(l.discount_amount AS REAL),\n       CAST(l.line_amount AS REAL)\nFROM pos_sale s\nJOIN pos_sale_line l ON l.sale_id=s.id\nWHERE s.created_at >= $from AND s.created_at < $to\n  AND ($id='' OR s.id=$id)\nORDER BY s.created_at, l.line_number;",from,to,id,[7,8,9,10],token);

/// <summary>
/// The LEFT JOIN counts only sales with status 'paid'. A shift with no such sales still yields one
/// row, with COUNT 0, and its sums become 0 through COALESCE. $shiftStatus picks CLOSED or OPEN
/// shifts to match the report kind.
/// </summary>
Task<ReportDocument> ShiftAsync(bool closed,DateTime from,DateTime to,string? id,CancellationToken token)=>QueryAsync(closed?"Z-отчёт закрытой смены":"X-отчёт текущей смены",PeriodSubtitle(from,to),[new("Смена"),new("Открыта"),new("Закрыта"),new("Кассир"),new("Начальный остаток",true),new("Конечный остаток",true),new("Чеков",true,true),new("Продажи",true,true),new("Оплачено",true,true)],
"SELECT sh.id, substr(sh.opened_at,1,16), COALESCE(substr(sh.closed_at,1,16),''),\n       sh.cashier_id, CAST(sh.opening_balance AS REAL),\n       CAST(COALESCE(sh.closing_balance,'0') AS REAL),\n       COUNT(s.id), COALESCE(SUM(CAST(s.total_amount AS REAL)),0),\n       COALESCE(SUM(CAST(s.paid_amount AS REAL)),0)\nFROM pos_shift sh\nLEFT JOIN pos_sale s ON s.shift_id=sh.id AND s.status='paid'\nWHERE sh.opened_at >= $from AND sh.opened_at < $to\n  AND sh.status=$shiftStatus AND ($id='' OR sh.id=$id)\nGROUP BY sh.id\nORDER BY sh.opened_at DESC;",from,to,id,[4,5,6,7,8],token,("$shiftStatus",closed?"CLOSED":"OPEN"));

/// <summary>
/// Rebuilds each balance as of the end of the period by subtracting all posted movements dated at
/// or after $to from the current warehouse_stock quantity. For example, current stock 10 with later
/// movements of +3 and -1 gives a delta of 2 and a reported balance of 8. Available quantity gets
/// the same correction, while reserve and price stay current, as the subtitle states.
/// </summary>
Task<ReportDocument> StockBalancesAsync(DateTime from,DateTime to,string? warehouseId,CancellationToken token)=>QueryAsync("Остатки товаров",$"Состояние на {to:dd.MM.yyyy} · остаток восстановлен по движениям; резерв и цена — текущие",[new("Склад"),new("Артикул"),new("Товар"),new("Ед."),new("Количество",true,true),new("Резерв",true,true),new("Доступно",true,true),new("Цена",true),new("Стоимость",true,true)],
"WITH future_movement AS (\n    SELECT warehouse_id, product_id, SUM(CAST(qty_delta AS REAL)) AS qty_delta\n    FROM stock_movement\n    WHERE status='posted' AND created_at >= $to\n    GROUP BY warehouse_id, product_id\n)\nSELECT s.warehouse_id, p.article, p.name, p.unit,\n       CAST(s.quantity AS REAL)-COALESCE(f.qty_delta,0),\n       CAST(s.reserved_quantity AS REAL),\n       CAST(s.available_quantity AS REAL)-COALESCE(f.qty_delta,0),\n       CAST(p.price_amount AS REAL),\n       (CAST(s.quantity AS REAL)-COALESCE(f.qty_delta,0))*CAST(p.price_amount AS REAL)\nFROM warehouse_stock s\nJOIN product p ON p.id=s.product_id\nLEFT JOIN future_movement f\n  ON f.warehouse_id=s.warehouse_id AND f.product_id=s.product_id\nWHERE ($warehouse='' OR s.warehouse_id=$warehouse)\nORDER BY p.name;",from,to,null,[4,5,6,7,8],token,("$warehouse",warehouseId??string.Empty));

/// <summary>
/// Only posted movements are listed. The document column falls back to source_doc_id when
/// reference_number is NULL. A movement whose product row is missing still appears because of the
/// LEFT JOIN, with null article and name.
/// </summary>
Task<ReportDocument> StockMovementsAsync(DateTime from,DateTime to,string? warehouseId,CancellationToken token)=>QueryAsync("Движение товаров",PeriodSubtitle(from,to),[new("Дата"),new("Склад"),new("Артикул"),new("Товар"),new("Тип"),new("Количество",true,true),new("Документ"),new("Статус")],
"SELECT substr(m.created_at,1,16), m.warehouse_id, p.article, p.name,\n       m.movement_type, CAST(m.qty_delta AS REAL),\n       COALESCE(m.reference_number,m.source_doc_id), m.status\nFROM stock_movement m\nLEFT JOIN product p ON p.id=m.product_id\nWHERE m.created_at >= $from AND m.created_at < $to\n  AND m.status='posted'\n  AND ($warehouse='' OR m.warehouse_id=$warehouse)\nORDER BY m.created_at;",from,to,null,[5],token,("$warehouse",warehouseId??string.Empty));

/// <summary>
/// Cost is a weighted average over all posted or completed receipts before the period end, not only
/// those inside it. NULLIF makes a zero received quantity yield NULL, which COALESCE then treats as
/// zero cost. Sold quantities combine invoices, POS sales (including refunded ones) and completed
/// returns entered as negatives. For example, 10 units received for 500 gives a cost of 50, so 4
/// sold for 320 gives cost 200, profit 120 and a margin of 37.5.
/// </summary>
Task<ReportDocument> SalesProfitAsync(DateTime from,DateTime to,string? warehouseId,CancellationToken token)=>QueryAsync("Продажи, себестоимость и валовая прибыль",PeriodSubtitle(from,to)+" · себестоимость по средневзвешенной цене оприходований",[new("Артикул"),new("Товар"),new("Количество",true,true),new("Выручка",true,true),new("Себестоимость",true,true),new("Валовая прибыль",true,true),new("Маржа, %",true)],
"WITH avg_cost AS (\n    SELECT l.product_id,\n           SUM(CAST(l.purchase_amount AS REAL)) /\n           NULLIF(SUM(CAST(l.quantity AS REAL)),0) AS cost\n    FROM receipt_document_line l\n    JOIN receipt_document d ON d.id=l.document_id\n    WHERE d.status IN ('posted','completed')\n      AND COALESCE(d.posted_at,d.updated_at,d.created_at) < $to\n    GROUP BY l.product_id\n),\nsold AS (\n    SELECT l.product_id, l.name, SUM(CAST(l.quantity AS REAL)) qty,\n           SUM(CAST(l.line_amount AS REAL)) revenue\n    FROM sales_document_line l\n    JOIN sales_document d ON d.id=l.document_id\n    WHERE d.status IN ('posted','completed')\n      AND d.document_date >= $from AND d.document_date < $to\n      AND ($warehouse='' OR d.warehouse_id=$warehouse)\n    GROUP BY l.product_id,l.name\n    UNION ALL\n    SELECT l.product_id, l.name, SUM(CAST(l.quantity AS REAL)),\n           SUM(CAST(l.line_amount AS REAL))\n    FROM pos_sale_line l\n    JOIN pos_sale s ON s.id=l.sale_id\n    WHERE s.status IN ('paid','partially_refunded','refunded')\n      AND s.created_at >= $from AND s.created_at < $to\n      AND ($warehouse='' OR s.warehouse_id=$warehouse)\n    GROUP BY l.product_id,l.name\n    UNION ALL\n    SELECT rl.product_id, rl.name, -SUM(CAST(rl.quantity AS REAL)),\n           -SUM(CAST(rl.line_amount AS REAL))\n    FROM pos_return_line rl\n    JOIN pos_return r ON r.id=rl.return_id\n    JOIN pos_sale s ON s.id=r.original_sale_id\n    WHERE r.status='completed'\n      AND COALESCE(r.completed_at,r.updated_at,r.created_at) >= $from\n      AND COALESCE(r.completed_at,r.updated_at,r.created_at) < $to\n      AND ($warehouse='' OR s.warehouse_id=$warehouse)\n    GROUP BY rl.product_id,rl.name\n)\nSELECT COALESCE(p.article,''), sold.name, SUM(sold.qty), SUM(sold.revenue),\n       SUM(sold.qty*COALESCE(avg_cost.cost,0)),\n       SUM(sold.revenue)-SUM(sold.qty*COALESCE(avg_cost.cost,0)),\n       CASE WHEN SUM(sold.revenue)=0 THEN 0 ELSE\n         (SUM(sold.revenue)-SUM(sold.qty*COALESCE(avg_cost.cost,0)))*100/SUM(sold.revenue)\n       END\nFROM sold\nLEFT JOIN product p ON p.id=sold.product_id\nLEFT JOIN avg_cost ON avg_cost.product_id=sold.product_id\nGROUP BY sold.product_id,sold.name,p.article\nORDER BY sold.name;",from,to,null,[2,3,4,5,6],token,("$warehouse",warehouseId??string.Empty));

/// <summary>
/// Only lines with a non-zero difference are listed. The adjustment number is empty when a line has
/// no linked adjustment.
/// </summary>
Task<ReportDocument> RevisionDifferencesAsync(DateTime from,DateTime to,string? warehouseId,CancellationToken token)=>QueryAsync("Расхождения ревизии",PeriodSubtitle(from,to),[new("Ревизия"),new("Дата"),new("Товар"),new("Ед."),new("Учёт",true,true),new("Факт",true,true),new("Отклонение",true,true),new("Корректировка"),new("Статус")],
"SELECT s.revision_number, substr(s.started_at,1,16), l.product_name, l.unit,\n       CAST(l.system_quantity AS REAL),\n       CAST(COALESCE(l.counted_quantity,'0') AS REAL),\n       CAST(l.difference AS REAL), COALESCE(a.adjustment_number,''), l.status\nFROM revision_line l\nJOIN revision_session s ON s.id=l.session_id\nLEFT JOIN inventory_adjustment a ON a.id=l.adjustment_id\nWHERE s.started_at >= $from AND s.started_at < $to\n  AND CAST(l.difference AS REAL) <> 0\n  AND ($warehouse='' OR s.warehouse_id=$warehouse)\nORDER BY s.started_at,l.line_number;",from,to,null,[4,5,6],token,("$warehouse",warehouseId??string.Empty));

/// <summary>
/// Every sale in the period appears because of the LEFT JOIN. When no fiscal obligation row exists,
/// the fiscal columns are empty or null, and the null attempt count counts as 0 in totals. trim
/// removes the separator space when only one of error code and message is present.
/// </summary>
Task<ReportDocument> FiscalAsync(DateTime from,DateTime to,string? warehouseId,CancellationToken token)=>QueryAsync("Сверка WelvaNia",PeriodSubtitle(from,to),[new("Дата"),new("Чек"),new("Сумма",true,true),new("POS-статус"),new("Фискальный статус"),new("ID провайдера"),new("Фискальный признак"),new("Попыток",true),new("Ошибка")],
"SELECT substr(s.created_at,1,16), s.receipt_number, CAST(s.total_amount AS REAL),\n       s.payment_status, f.status, COALESCE(f.provider_receipt_id,''),\n       COALESCE(f.fiscal_sign,''), f.attempt_count,\n       trim(COALESCE(f.error_code,'') || ' ' || COALESCE(f.error_message,''))\nFROM pos_sale s\nLEFT JOIN fiscal_obligation f ON f.sale_id=s.id\nWHERE s.created_at >= $from AND s.created_at < $to\n  AND ($warehouse='' OR s.warehouse_id=$warehouse)\nORDER BY s.created_at;",from,to,null,[2,7],token,("$warehouse",warehouseId??string.Empty));

/// <summary>
/// Merges outbox operations in Failed, Blocked or Suspended state with unresolved sync conflicts.
/// Conflict rows use attempt count 0 and an empty HTTP status. substr(...,1,19) keeps seconds, and
/// ORDER BY 1 DESC sorts the merged rows newest first on that text.
/// </summary>
Task<ReportDocument> SyncErrorsAsync(DateTime from,DateTime to,CancellationToken token)=>QueryAsync("Журнал ошибок синхронизации",PeriodSubtitle(from,to),[new("Дата"),new("Источник"),new("Таблица/тип"),new("Объект"),new("Состояние"),new("Попыток",true),new("HTTP"),new("Код ошибки")],
"SELECT substr(created_at,1,19), 'outbox', table_name, entity_id, state,\n       attempt_count, COALESCE(CAST(last_http_status AS TEXT),''),\n       COALESCE(last_error_code,'')\nFROM outbox_operation\nWHERE created_at >= $from AND created_at < $to\n  AND state IN ('Failed','Blocked','Suspended')\nUNION ALL\nSELECT substr(created_at,1,19), 'conflict', entity_type, entity_id, state,\n       0, '', COALESCE(error_code,'')\nFROM sync_conflict\nWHERE created_at >= $from AND created_at < $to AND state <> 'Resolved'\nORDER BY 1 DESC;",from,to,null,[5],token);

/// <summary>
/// Shared runner for all GenerateAsync reports. It executes the SQL, turns each row into an array
/// sized to the column list, and builds the summary. The SELECT must return at least as many
/// columns as the column list has, because every index up to columns.Count - 1 is read.
/// </summary>
async Task<ReportDocument> QueryAsync(string title,string subtitle,IReadOnlyList<ReportColumn>columns,string sql,DateTime from,DateTime to,string? id,IReadOnlyCollection<int>numericColumns,CancellationToken cancellationToken,params (string Name,object? Value)[] extraParameters)
{
 // $id is always bound, with null mapped to an empty string. This lets the `$id=''` test in the
 // document queries mean no record filter, and queries that never use $id still get it bound.
 await using var connection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);await using var command=connection.CreateCommand();command.CommandText=sql;BindPeriod(command,from,to);command.Parameters.AddWithValue("$id",id??string.Empty);
 // Extra parameters are added after the common ones and carry report-specific values such as the
 // warehouse filter or shift status.
 foreach(var parameter in extraParameters)command.Parameters.AddWithValue(parameter.Name,parameter.Value);
 var rows=new List<object?[]>();await using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
 // SQL NULL stays null. Listed numeric positions are converted to decimal with invariant culture,
 // and every other value becomes a string in the current culture, so a REAL in a non-listed
 // position arrives as formatted text.
 while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false)){var values=new object?[columns.Count];for(var i=0;i<columns.Count;i++)values[i]=reader.IsDBNull(i)?null:numericColumns.Contains(i)?Convert.ToDecimal(reader.GetValue(i),CultureInfo.InvariantCulture):Convert.ToString(reader.GetValue(i),CultureInfo.CurrentCulture)??string.Empty;rows.Add(values);}
 // The summary always has at least the row count, which is 0 for an empty result.
 var summary=new Dictionary<string,string>{["Строк"]=rows.Count.ToString(CultureInfo.CurrentCulture)};
 // A total is added for each column marked IncludeInTotals. Only decimal cells are summed, so null
 // cells, or a flagged column not listed as numeric, contribute 0. The indexer assignment means
 // two flagged columns with the same header leave only the last total.
 foreach(var(column,index)in columns.Select((column,index)=>(column,index)).Where(item=>item.column.IncludeInTotals))
  summary["Итого · "+column.Header]=rows.Sum(row=>row[index]is decimal number?number:0m).ToString("N2",CultureInfo.CurrentCulture);
 return new(title,subtitle,columns,rows,summary);
}

/// <summary>
/// Turns the inclusive day range into a half-open instant range: $from is the start of the from
/// day, and $to is the start of the day after to. For example, from and to both set to 15 March
/// cover 15 March 00:00 up to 16 March 00:00, converted to UTC and written in round-trip "O"
/// format. The queries compare these strings as text against the stored timestamps.
/// </summary>
static void BindPeriod(SqliteCommand command,DateTime from,DateTime to)
{
 command.Parameters.AddWithValue("$from",from.Date.ToUniversalTime().ToString("O"));command.Parameters.AddWithValue("$to",to.Date.AddDays(1).ToUniversalTime().ToString("O"));
}
static string PeriodSubtitle(DateTime from,DateTime to)=>$"Период: {from:dd.MM.yyyy} — {to:dd.MM.yyyy}";
/// <summary>
/// Only the date parts are compared, so a single-day period with equal dates is accepted.
/// Time-of-day is discarded here as it is in BindPeriod.
/// </summary>
static void ValidatePeriod(DateTime from,DateTime to){if(from.Date>to.Date)throw new ArgumentException("Дата начала периода не может быть позже даты окончания.");}
}

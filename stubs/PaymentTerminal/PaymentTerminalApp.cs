// Stand-in for a card terminal's local HTTP API, the one GalnoTec.Hardware.Windows'
// HttpPaymentTerminal calls: POST purchase, POST refund, GET operations/{operationId}, GET health.
// Started with --token, it answers 401 to a request without that bearer token. Every operation is
// kept by id: a repeated id gets its first answer back, so a purchase is never charged twice.
using System.Globalization;

namespace GalnoTec.Stubs;

public static class PaymentTerminalApp
{
    public sealed record TerminalRequest(string? OperationId, decimal Amount, string? Currency, string? PaymentMethod, string? OriginalExternalId);

    public sealed record TerminalAnswer(string OperationId, string Status, string? ExternalId, string VendorCode, string Message);

    /// <summary>Options: --urls, --token.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var token = app.Configuration["token"];
        var ledger = new Ledger();

        app.Use(async (context, next) =>
        {
            if (!string.IsNullOrEmpty(token) && context.Request.Headers.Authorization != "Bearer " + token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { message = "unauthorized" });
                return;
            }

            await next(context);
        });
        app.MapGet("/health", () => Results.Json(new { status = "ready" }));
        app.MapPost("/purchase", (TerminalRequest request) => ledger.Purchase(request));
        app.MapPost("/refund", (TerminalRequest request) => ledger.Refund(request));
        app.MapGet("/operations/{operationId}", (string operationId) =>
            ledger.Find(operationId) is { } answer ? Results.Json(answer) : Results.Json(new { message = "operation_not_found" }, statusCode: 404));
        return app;
    }

    private sealed class Ledger
    {
        private readonly Lock gate = new();
        private readonly Dictionary<string, TerminalAnswer> answers = [];
        private readonly Dictionary<string, decimal> purchases = [];
        private readonly Dictionary<string, decimal> refunded = [];
        private int sequence;

        public TerminalAnswer? Find(string operationId)
        {
            lock (gate) return answers.GetValueOrDefault(operationId);
        }

        public IResult Purchase(TerminalRequest request) => Operate(request, operationId =>
        {
            var externalId = "TRM-" + (++sequence).ToString("D6", CultureInfo.InvariantCulture);
            purchases[externalId] = request.Amount;
            return new TerminalAnswer(operationId, "approved", externalId, "00", "approved");
        });

        /// <summary>A refund needs a known purchase and may not exceed what is left of it.</summary>
        public IResult Refund(TerminalRequest request) => Operate(request, operationId =>
        {
            if (request.OriginalExternalId is null || !purchases.TryGetValue(request.OriginalExternalId, out var original))
            {
                return new TerminalAnswer(operationId, "declined", null, "25", "original_not_found");
            }

            var refundedBefore = refunded.GetValueOrDefault(request.OriginalExternalId);
            if (request.Amount > original - refundedBefore)
            {
                return new TerminalAnswer(operationId, "declined", null, "13", "refund_exceeds_original");
            }

            refunded[request.OriginalExternalId] = refundedBefore + request.Amount;
            return new TerminalAnswer(operationId, "approved", "TRM-" + (++sequence).ToString("D6", CultureInfo.InvariantCulture), "00", "approved");
        });

        private IResult Operate(TerminalRequest request, Func<string, TerminalAnswer> perform)
        {
            if (string.IsNullOrWhiteSpace(request.OperationId) || request.Amount <= 0)
            {
                return Results.Json(new { message = "operation_id_and_positive_amount_required" }, statusCode: 400);
            }

            lock (gate)
            {
                if (!answers.TryGetValue(request.OperationId, out var answer))
                {
                    answer = perform(request.OperationId);
                    answers[request.OperationId] = answer;
                }

                return Results.Json(answer);
            }
        }
    }
}

/*
 * Checks the server client without a network: building and checking sales document sync
 * operations, and the retry policy against a handler that answers every request with one fixed
 * status.
 */
using System.Net;
using GalnoTec.Contracts;
using GalnoTec.ServerClient;
using GalnoTec.ServerClient.SalesDocuments;

namespace GalnoTec.Tests;

public class ServerClientTests
{
    [Fact]
    public void Sales_document_operation_is_checked_and_packaged()
    {
        // The action is given as Create and comes out as SyncOperationKind.Create, and the data
        // keeps the document id.
        var operation = SalesDocumentServerContract.CreateOperation("op-1", "salesDocuments", "Create",
            """{"id":"d1","organizationId":"org","documentType":"sale","status":"draft"}""", DateTimeOffset.UnixEpoch, "key");
        Assert.Equal((SyncOperationKind.Create, "d1"), (operation.Operation, operation.Data!.Value.GetProperty("id").GetString()));

        // The document type may be left out of an update but not of a create; a delete needs only the id.
        SalesDocumentServerContract.CreateOperation("op-2", "salesDocuments", "update", """{"id":"d1","organizationId":"org","status":"posted"}""", DateTimeOffset.UnixEpoch, "key");
        // A stock movement delete carries only the id and is accepted.
        SalesDocumentServerContract.CreateOperation("op-3", "stockMovements", "delete", """{"id":"m1"}""", DateTimeOffset.UnixEpoch, "key");
        Assert.Throws<InvalidDataException>(() => SalesDocumentServerContract.CreateOperation("op-4", "salesDocuments", "create",
            """{"id":"d1","organizationId":"org","status":"draft"}""", DateTimeOffset.UnixEpoch, "key"));
        // An item create with this body is refused as invalid data, like the create above that
        // leaves out the document type.
        Assert.Throws<InvalidDataException>(() => SalesDocumentServerContract.CreateOperation("op-5", "salesDocumentItems", "create",
            """{"id":"l1","documentId":"d1","quantity":"1","baseQuantity":1}""", DateTimeOffset.UnixEpoch, "key"));
    }

    [Fact]
    public void Sales_document_operation_rejects_unknown_tables_and_actions()
    {
        // A table outside the sales set, such as products, and an action such as insert are both
        // out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => SalesDocumentServerContract.CreateOperation("op", "products", "create", """{"id":"p"}""", DateTimeOffset.UnixEpoch, "key"));
        Assert.Throws<ArgumentOutOfRangeException>(() => SalesDocumentServerContract.CreateOperation("op", "salesDocuments", "insert", """{"id":"d"}""", DateTimeOffset.UnixEpoch, "key"));
    }

    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, 3)]
    [InlineData(HttpStatusCode.TooManyRequests, 3)]
    [InlineData(HttpStatusCode.BadRequest, 1)]
    public async Task Retry_policy_repeats_only_transient_failures(HttpStatusCode status, int expectedCalls)
    {
        var handler = new CountingHandler(status);
        using var client = new HttpClient(handler) { BaseAddress = new Uri("http://localhost/api/") };
        // With three attempts allowed, a 503 or a 429 is sent three times and a 400 once; the 1 ms
        // and 5 ms delays keep the waits short.
        var policy = new RetryPolicy(3, TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(5));

        // The policy takes a factory so each attempt gets a new request message, since HttpClient
        // will not send the same message twice.
        using var response = await policy.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "sync/pull"), client);

        // The response returned is the last one, still carrying the failing status.
        Assert.Equal((status, expectedCalls), (response.StatusCode, handler.Calls));
    }

    /// <summary>
    /// Answers every request with the same status and counts the calls, so the test sees how many
    /// attempts the policy made.
    /// </summary>
    private sealed class CountingHandler(HttpStatusCode status) : HttpMessageHandler
    {
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(status));
        }
    }
}

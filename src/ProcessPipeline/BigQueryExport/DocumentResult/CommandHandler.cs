/*
 * Turns the request's container into one BigQuery row and writes it to the document processing
 * results table. The row is wrapped in an async sequence, batched and passed to a bulk table sink,
 * and that pipeline is awaited. The dataset and table names are read from the injected options on
 * each call.
 */
using Core.Contracts.Receipt;
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.DocumentResult;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private BigQueryClient _client;
    private IOptions<Options> _options;

    public CommandHandler(BigQueryClient client, IOptions<Options> options)
    {
        _client = client;
        _options = options;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var container = request.Container;

        // Document and Retailer may be null, and then their columns are written as null. Request,
        // Publisher and ReceivingInfo are dereferenced directly, so they must be set. Guids use
        // the "N" format, which is 32 hex digits with no hyphens.
        var row = new BigQueryInsertRow
        {
            { "request_id", container.ReceivingInfo.RequestId.ToString("N") },
            { "document_id", container.Document?.Id.ToString("N") },
            { "publisher_id", container.Publisher.Id.ToString("N") },
            { "publisher_name", container.Publisher.Name },
            { "customer_id", container.Request.CustomerId },
            { "scan_id", container.Request.ScanId },
            { "created_at", container.ReceivingInfo.ReceivedAt },
            { "processed_at", DateTimeOffset.UtcNow },
            { "processing_status", container.ReceiptStatus.ToString() },
            { "processing_reason", container.CalculationReason },
            { "original_request_id", container.ReceivingInfo.OriginalRequestId?.ToString("N") },
            { "locality_id", container.Document?.Localization.LocalityId },
            { "language_id", container.Document?.Localization.LanguageId },
            { "document_currency", container.Document?.Currency },
            { "document_total", container.Document?.Total },
            { "document_properties", container.Document == null ? null : JsonConvert.SerializeObject(container.Document.Properties) },
            { "document_created_at", container.Document?.CreatedAt },
            { "retailer_id", container.Retailer?.Id.ToString("N") },
            { "retailer_name", container.Retailer?.Name }
        };

        // Because there is only one row, each handled command yields a single one-row batch.
        await ToAsyncEnumerable([row])
            .Batch(1000)
            .SinkInto(new BigQueryBulkTableSink(_client, _options.Value.Dataset, _options.Value.DocumentProcessingResults, false))
            .Run(CancellationToken.None);
    }

    /// <summary>
    /// Adapts a synchronous sequence to IAsyncEnumerable for Batch and yields items lazily in
    /// source order.
    /// </summary>
    private static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(IEnumerable<T> enumerable)
    {
        foreach (var item in enumerable)
        {
            // Task.FromResult returns an already-completed task, so this await finishes
            // synchronously.
            yield return await Task.FromResult(item);
        }
    }
}

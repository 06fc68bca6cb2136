/*
 * Exports a processed container's declined campaigns to BigQuery. Rows are built lazily from
 * DiscardedPromo, each carrying the same request, document and publisher values from the
 * container, and are grouped into batches of 1000. Each batch goes to a bulk table sink aimed at
 * the dataset and table given by the bound options.
 */
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.ProcessingResultDiscardedCampaigns;

/// <summary>
/// Writes one warehouse row per discarded campaign, with its decline reasons, into the table named
/// by the options.
/// </summary>
public sealed class CommandHandler(BigQueryClient client, IOptions<Options> options) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var container = request.Container;

        // ToString("N") writes each Guid as 32 hex digits with no hyphens. DiscardedPromo must not
        // be null, since Select on null throws before any row is written.
        await container.DiscardedPromo
            .Select(campaign => new BigQueryInsertRow
            {
                { "request_id", container.ReceivingInfo.RequestId.ToString("N") },
                { "document_id", container.Document.Id.ToString("N") },
                { "publisher_id", container.Publisher.Id.ToString("N") },
                { "publisher_name", container.Publisher.Name },
                { "campaign_id", campaign.CampaignId.ToString("N") },
                { "campaign_code", campaign.CampaignCode },
                { "decline_reasons", campaign.DeclineReasons }
            })
            .ToAsyncEnumerable()
            .Batch(1000)
            .SinkInto(new BigQueryBulkTableSink(client, options.Value.Dataset,
                options.Value.ProcessingResultDiscardedCampaigns))
            .Run();
    }
}

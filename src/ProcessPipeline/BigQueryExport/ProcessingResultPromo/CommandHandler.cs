/*
 * Exports a processed container's awarded promo to BigQuery. It works like the discarded-campaign
 * export: it builds one row per AwardedPromo with the container's ids, groups the rows into
 * batches of 1000, and runs them into the options' ProcessingResultPromo table.
 */
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.ProcessingResultPromo;

/// <summary>
/// Writes one warehouse row per awarded promo position into the table named by the options.
/// </summary>
public sealed class CommandHandler(BigQueryClient client, IOptions<Options> options) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var container = request.Container;

        // position is the awarded item's position from AwardedPromo, so a campaign awarded on
        // three positions yields three rows that differ only in this column.
        await container.Promo
            .Select(promo => new BigQueryInsertRow
            {
                { "request_id", container.ReceivingInfo.RequestId.ToString("N") },
                { "document_id", container.Document.Id.ToString("N") },
                { "publisher_id", container.Publisher.Id.ToString("N") },
                { "publisher_name", container.Publisher.Name },
                { "campaign_id", promo.CampaignId.ToString("N") },
                { "campaign_code", promo.CampaignCode },
                { "position", promo.Position }
            })
            .ToAsyncEnumerable()
            .Batch(1000)
            .SinkInto(new BigQueryBulkTableSink(client, options.Value.Dataset, options.Value.ProcessingResultPromo))
            .Run();
    }
}

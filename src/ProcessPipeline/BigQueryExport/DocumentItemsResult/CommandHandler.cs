/*
 * Exports every item of a processed document as one BigQuery row. Each item is paired by its
 * zero-based position with exactly one facet match and at most one classifier record. The pair is
 * combined with document, publisher, request and retailer data into a column-keyed row. The rows
 * are streamed through an async adapter, batched by 1000, and written to the document items table
 * of the dataset named in the options.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Cloud.BigQuery.V2;
using Khaos.Avalanche;
using Khaos.Avalanche.BigQuery;
using MediatR;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Platform.Products.Contracts;
using ItemInfo = Platform.ReceiptPipeline.Primitives.Processing.ItemInfo;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.DocumentItemsResult;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    /// <summary>
    /// BigQuery client handed to the table sink on every export.
    /// </summary>
    private readonly BigQueryClient _client;
    /// <summary>
    /// Read at handle time for the dataset and the document items table name.
    /// </summary>
    private readonly IOptions<Options> _options;

    public CommandHandler(BigQueryClient client, IOptions<Options> options)
    {
        _client = client;
        _options = options;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The container supplies the shared per-document columns repeated on every row, together
        // with the items themselves.
        var container = request.Container;

        // Select is lazy, so rows are built only as the pipeline pulls them, and any lookup
        // exception surfaces while Run is awaited.
        await ToAsyncEnumerable(container.Document.Items
            .Select((item, position) =>
            {
                // Single throws when a position has no facet match or has several, which aborts
                // the export. Every item therefore needs exactly one match at its index.
                var facetMatch = request.FacetMatches.Single(x => x.Position == position);
                // Classifier info is optional. When it is missing, the cuts, features and words
                // columns become empty arrays and the markup and class columns become null.
                // Duplicates at one position still throw.
                var itemClassesInfo = request.ItemsClasses.SingleOrDefault(x => x.Position == position);

                // Guids are written in "N" format, as 32 hex digits without hyphens. facet_id is
                // derived from the locality, the language, the preprocessed name and the GTIN,
                // while facet_id_legacy copies the matched facet's own id. A present quantity is
                // narrowed to float. Properties are stored as a JSON string. A null retailer
                // leaves both retailer columns null.
                return new BigQueryInsertRow
                {
                    { "request_id", container.ReceivingInfo.RequestId.ToString("N") },
                    { "document_id", container.Document.Id.ToString("N") },
                    { "publisher_id", container.Publisher.Id.ToString("N") },
                    { "publisher_name", container.Publisher.Name },
                    { "customer_id", container.Request.CustomerId },
                    { "scan_id", container.Request.ScanId },
                    {
                        "facet_id",
                        FacetId.GetFacetId(container.Document.Localization.LocalityId,
                            container.Document.Localization.LanguageId, facetMatch.PreprocessedName,
                            facetMatch.Gtin).ToString("N")
                    },
                    { "locality_id", container.Document.Localization.LocalityId },
                    { "language_id", container.Document.Localization.LanguageId },
                    { "position", position },
                    { "name", facetMatch.PreprocessedName },
                    { "gtin", facetMatch.Gtin },
                    { "properties", JsonConvert.SerializeObject(item.Properties) },
                    { "price", item.Price },
                    { "quantity", item.Quantity.HasValue ? (float)item.Quantity.Value : null },
                    { "total", item.Total },
                    { "classifier_cuts", itemClassesInfo?.Cuts ?? new string[] { } },
                    { "classifier_features", itemClassesInfo?.Features ?? new string[] { } },
                    { "classifier_words", itemClassesInfo?.Words ?? new string[] { } },
                    { "classifier_cuts_markup_percent", itemClassesInfo?.MarkedUpByCutsPercent },
                    {
                        "classifier_class_expertly_predicted_first_id",
                        itemClassesInfo?.ClassesInfo.ExpertlyPredictedFirst?.Id.ToString("N")
                    },
                    {
                        "classifier_class_expertly_predicted_first_name",
                        itemClassesInfo?.ClassesInfo.ExpertlyPredictedFirst?.Name
                    },
                    {
                        "classifier_class_expertly_predicted_second_id",
                        itemClassesInfo?.ClassesInfo.ExpertlyPredictedSecond?.Id.ToString("N")
                    },
                    {
                        "classifier_class_expertly_predicted_second_name",
                        itemClassesInfo?.ClassesInfo.ExpertlyPredictedSecond?.Name
                    },
                    {
                        "classifier_class_expertly_assigned_id",
                        itemClassesInfo?.ClassesInfo.ExpertlyAssigned?.Id.ToString("N")
                    },
                    {
                        "classifier_class_expertly_assigned_name", itemClassesInfo?.ClassesInfo.ExpertlyAssigned?.Name
                    },
                    { "classifier_class_final_id", itemClassesInfo?.ClassesInfo.Final?.Id.ToString("N") },
                    { "classifier_class_final_name", itemClassesInfo?.ClassesInfo.Final?.Name },
                    { "retailer_id", container.Retailer?.Id.ToString("N") },
                    { "retailer_name", container.Retailer?.Name },
                    // потому что documend_processing_result_items только их загружает
                    { "facet_id_legacy", facetMatch.MatchedFacet.Id.ToString("N") }
                };
            }))
            .Batch(1000)
            .SinkInto(new BigQueryBulkTableSink(_client, _options.Value.Dataset,
                _options.Value.DocumentProcessingResultItems))
            .Run();
    }

    /// <summary>
    /// Adapts a synchronous sequence to IAsyncEnumerable for the async pipeline. Each item passes
    /// through an already-completed task, so it stays lazy and never truly yields asynchronously.
    /// </summary>
    private static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(IEnumerable<T> enumerable)
    {
        foreach (var item in enumerable)
        {
            yield return await Task.FromResult(item);
        }
    }
}

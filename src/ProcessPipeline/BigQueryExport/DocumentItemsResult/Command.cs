/*
 * Wraps a processing container, its facet matches and its item classifications as a MediatR
 * request that returns no value.
 */
using MediatR;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.DocumentItemsResult;

public record Command(
    Container Container,
    IReadOnlyCollection<FacetMatch> FacetMatches,
    IReadOnlyCollection<ItemInfo> ItemsClasses) : IRequest;

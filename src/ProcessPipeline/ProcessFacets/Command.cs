/*
 * Defines the request that carries a publisher, a receipt document and a retailer, and is answered
 * with facet matches.
 */
using Core.Contracts.Receipt;
using MediatR;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.Receipts.Primitives.Documents;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessFacets;

public record Command(PublisherInfo Publisher, Document Document, Retailer Retailer) : IRequest<IReadOnlyCollection<FacetMatch>>;

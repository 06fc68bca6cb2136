/*
 * Defines two immutable records: a MediatR request that is answered with a Result and carries a
 * processing container, facet matches, facet-class matches and external data, and a similar bundle
 * that holds request info instead of a container.
 */
using MediatR;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.Receipts.Primitives.Documents;
using ExternalData = Platform.Campaigns.Contracts.ProcessCampaigns.ExternalData;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessCampaigns;

public record CampaignRequestInfo(
	RequestInfo RequestInfo,
	IReadOnlyCollection<FacetMatch> FacetMatches,
	IReadOnlyCollection<FacetClassMatch> FacetClassMatches,
	ExternalData ExternalData
);

public record Command(
	ReceiptPipeline.Primitives.Processing.Container Container,
	IReadOnlyCollection<FacetMatch> FacetMatches,
	IReadOnlyCollection<FacetClassMatch> FacetClassMatches,
	Contracts.ExternalData ExternalData
) : IRequest<Result>;

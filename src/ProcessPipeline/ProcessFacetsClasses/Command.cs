/*
 * MediatR request that carries a processing container with its facet matches and is answered with
 * a read-only collection of facet class matches.
 */
using MediatR;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessFacetsClasses;

public record Command(Container Container, IReadOnlyCollection<FacetMatch> FacetMatches): IRequest<IReadOnlyCollection<FacetClassMatch>>;

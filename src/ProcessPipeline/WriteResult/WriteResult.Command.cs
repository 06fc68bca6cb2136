/*
 * Requests writing a container's result. FacetMatches is null when credentials were invalid and no
 * matching ran.
 */
using MediatR;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult;

public record Command(Container Container, IReadOnlyCollection<FacetMatch>? FacetMatches) : IRequest;

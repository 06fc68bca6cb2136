/*
 * Request that carries one processed container and its facet matches to CommandHandler for export.
 */
using System.Collections.Generic;
using MediatR;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport;

public record Command(Container Container, IReadOnlyCollection<FacetMatch> FacetMatches) : IRequest;

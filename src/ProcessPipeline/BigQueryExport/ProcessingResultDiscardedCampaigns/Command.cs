/*
 * Asks for the container's discarded campaigns to be exported to the warehouse.
 */
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.ProcessingResultDiscardedCampaigns;

public record Command(Container Container) : IRequest;

/*
 * MediatR request carrying one Container; its handler returns no response value.
 */
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.DocumentResult;

public record Command(Container Container) : IRequest;

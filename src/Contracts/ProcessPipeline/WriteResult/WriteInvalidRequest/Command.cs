using Core.Contracts.Receipt;
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.Contracts.ProcessPipeline.WriteResult.WriteInvalidRequest;

/// <summary>
/// A request that cannot be processed, to be answered as a bad image.
/// </summary>
public record Command(PublisherInfo Publisher, ReceivingInfo ReceivingInfo, ReceiptRequest Request) : IRequest;

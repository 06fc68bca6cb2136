/*
 * Carries a container to the retailer dispatcher that routes by document type.
 */
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetRetailer;

public record Command(Container Container) : IRequest;

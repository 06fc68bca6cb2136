/*
 * Carries a container whose Universal document needs a retailer lookup.
 */
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetRetailer.Universal;

public record Command(Container Container) : IRequest;

/*
 * Carries a container whose RussianFns document needs a retailer lookup.
 */
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetRetailer.RussianFns;

public record Command(Container Container) : IRequest;

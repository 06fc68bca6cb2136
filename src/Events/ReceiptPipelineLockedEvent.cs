/*
 * Declares a MediatR notification that carries a request id and its external data.
 */
using MediatR;
using Platform.ReceiptPipeline.Conveyor.Contracts;

namespace Platform.ReceiptPipeline.Conveyor.Events;

public sealed record ReceiptPipelineLockedEvent(Guid RequestId, ExternalData ExternalData) : INotification;

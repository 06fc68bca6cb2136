/*
 * Declares an unsealed MediatR notification that carries a request id and its external data.
 */
using MediatR;
using Platform.ReceiptPipeline.Conveyor.Contracts;

namespace Platform.ReceiptPipeline.Conveyor.Events;

public record ReceiptUnhandledExceptionEvent(Guid RequestId, ExternalData ExternalData) : INotification;

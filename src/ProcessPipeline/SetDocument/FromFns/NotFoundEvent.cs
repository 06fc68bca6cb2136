/*
 * Notification published when a QR receipt is not found, carrying its container, first-processing
 * time and try count.
 */
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.FromFns;

public record NotFoundEvent(
    Container Container,
    DateTimeOffset InitiallyProcessedAt,
    ulong TriedToProcessTimes) : INotification;

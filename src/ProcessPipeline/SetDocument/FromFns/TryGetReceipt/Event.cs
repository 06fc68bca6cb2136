/*
 * Notification holding a container, the time it was first processed and how many times processing
 * was tried.
 */
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

// ReSharper disable once CheckNamespace
namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.FromFns.TryGetReceipt;

public record Event(
    Container Container,
    DateTimeOffset InitiallyProcessedAt,
    ulong TriedToProcessTimes) : INotification;

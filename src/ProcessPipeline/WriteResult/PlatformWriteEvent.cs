/*
 * Notification carrying a container, published after it has been sent to the publisher.
 */
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult;

public record PlatformWriteEvent(Container Container) : INotification;

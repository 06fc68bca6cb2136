/*
 * Notification that hands a finished container to the platform result writer.
 */
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.ToPlatform;

public record Event(Container Container) : PlatformWriteEvent(Container), INotification;

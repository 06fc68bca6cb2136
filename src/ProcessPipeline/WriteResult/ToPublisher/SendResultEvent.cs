using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.ToPublisher;

/// <summary> Результат выполнения задачи </summary>
public class SendResultEvent : Container, INotification;

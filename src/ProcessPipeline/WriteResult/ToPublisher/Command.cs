using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.ToPublisher;

/// <summary> Сообщение на отправку результатов </summary>
public record Command(Container Container) : IRequest;

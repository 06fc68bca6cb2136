/*
 * Handles the contracts-level WriteInvalidRequest command by building a minimal container from the
 * request and sending it out as a bad-image result. Unlike the general WriteResult handler, it
 * skips the BigQuery export and does not touch PipelineContext, so no audit level is cleared.
 */
using Core.Contracts.Receipt;
using MediatR;
using Platform.ReceiptPipeline.Conveyor.Contracts.ProcessPipeline.WriteResult.WriteInvalidRequest;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.ToPublisher;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.WriteInvalidRequest;

public sealed class CommandHandler : AsyncRequestHandler<Platform.ReceiptPipeline.Conveyor.Contracts.ProcessPipeline.WriteResult.WriteInvalidRequest.Command>
{
    private readonly IMediator _mediator;

    public CommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    protected override async Task Handle(Platform.ReceiptPipeline.Conveyor.Contracts.ProcessPipeline.WriteResult.WriteInvalidRequest.Command request, CancellationToken cancellationToken)
    {
        // Only the version, status, publisher, receiving info and request are set, so all other
        // container fields keep their defaults.
        var container = new Primitives.Processing.Container {
            Version = ReceiptProcessingContainerVersion.ReceiptV6_6,
            ReceiptStatus = ReceiptProcessingStatus.BadImage,
            Publisher = request.Publisher,
            ReceivingInfo = request.ReceivingInfo,
            Request = request.Request
        };

        // CancellationToken.None lets delivery proceed even if the incoming token is cancelled.
        // The publisher send runs before the notification.
        await _mediator.Send(new ToPublisher.Command(container), CancellationToken.None);

        await _mediator.Publish(new PlatformWriteEvent(container), CancellationToken.None);
    }
}

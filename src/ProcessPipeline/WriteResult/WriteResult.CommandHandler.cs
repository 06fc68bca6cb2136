/*
 * Writes a finished container in order: export it with its facet matches to BigQuery, send it to
 * the publisher, publish PlatformWriteEvent, then clear the request's audit level through the
 * shared PipelineContext.
 */
using Core.Contracts.Receipt;
using MediatR;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.ToPublisher;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IMediator _mediator;
    private readonly PipelineContext _context;

    public CommandHandler(IMediator mediator, PipelineContext context)
    {
        _mediator = mediator;
        _context = context;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Each step ignores the incoming token, so a cancelled request still completes all four.
        await _mediator.Send(new BigQueryExport.Command(request.Container, request.FacetMatches), CancellationToken.None);

        await _mediator.Send(new ToPublisher.Command(request.Container), CancellationToken.None);

        await _mediator.Publish(new PlatformWriteEvent(request.Container), CancellationToken.None);
        
        // Runs only if every earlier step succeeded. An exception leaves the cached level in
        // place.
        await _context.CompleteConveyor();
    }
}

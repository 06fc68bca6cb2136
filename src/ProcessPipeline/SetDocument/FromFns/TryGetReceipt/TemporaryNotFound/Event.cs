/*
 * Sends a not-found receipt back into the fetch step. The handler builds a new TryGetReceipt
 * handler from its own mediator, context and options, then re-runs it with the same container, the
 * same first-processing time and the try count that the publisher has already raised by one.
 */
using MediatR;
using Microsoft.Extensions.Options;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.FromFns.TryGetReceipt.TemporaryNotFound;

public record Event(Container Container, DateTimeOffset InitiallyProcessedAt, ulong TriedToProcessTimes): INotification;

public sealed class EventHandler : INotificationHandler<Event>
{
    private readonly IMediator _mediator;
    private readonly PipelineContext _context;
    private readonly IOptions<Options> _options;

    public EventHandler(IMediator mediator, PipelineContext context, IOptions<Options> options)
    {
        _mediator = mediator;
        _context = context;
        _options = options;
    }

    public async Task Handle(Event notification, CancellationToken cancellationToken)
    {
        // Constructed directly rather than published, so the retry shares this handler's
        // PipelineContext and its audit records.
        var eventHandler = new Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.FromFns.TryGetReceipt.EventHandler(_mediator, _context, _options);
        await eventHandler.Handle(
            new Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.FromFns.TryGetReceipt.Event(
                notification.Container,
                notification.InitiallyProcessedAt,
                notification.TriedToProcessTimes
                ), 
            cancellationToken);
    }
}

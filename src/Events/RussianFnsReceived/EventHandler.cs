/*
 * Turns each RussianFnsReceived notification into a ProcessPipeline Command with the same request
 * id and external data, and awaits its dispatch through the mediator.
 */
using MediatR;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline;

namespace Platform.ReceiptPipeline.Conveyor.Events.RussianFnsReceived;

public sealed class EventHandler(IMediator mediator) : INotificationHandler<Event>
{
    private readonly IMediator _mediator = mediator;

    public async Task Handle(Event notification, CancellationToken cancellationToken)
    {
        await _mediator.Send(new Command(notification.RequestId, notification.ExternalData), cancellationToken);
    }
}

/*
 * Maps the container to a SendResultEvent and publishes it to notification handlers.
 */
using MediatR;
using AutoMapper;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.ToPublisher;

public sealed class CommandHandler(IMediator mediator, IMapper mapper) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var evnt = mapper.Map<SendResultEvent>(request.Container);

        // CancellationToken.None means the request's token cannot cancel the publish.
        await mediator.Publish(evnt, CancellationToken.None);
    }
}

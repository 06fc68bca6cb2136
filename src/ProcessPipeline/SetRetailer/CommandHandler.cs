/*
 * Routes a retailer lookup to the handler for the document's type. RussianFns documents go to the
 * RussianFns command and Universal documents go to the Universal command; any other type matches
 * neither check, so nothing is sent and the container keeps whatever retailer it already had. Each
 * sub-handler checks the type again and returns early on a mismatch.
 */
using MediatR;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetRetailer.RussianFns;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetRetailer.Universal;
using Platform.Receipts.Primitives.Documents;
using Type = Platform.Receipts.Primitives.Documents.Type;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetRetailer;

public sealed class CommandHandler(IMediator mediator) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var document = request.Container.Document;
            
        if (document.Type == Type.RussianFns)
            await mediator.Send(new RussianFns.Command(request.Container), cancellationToken);

        if (document.Type == Type.Universal)
            await mediator.Send(new Universal.Command(request.Container), cancellationToken);
    }
}

/*
 * Runs a receipt request through the conveyor by sending a fixed sequence of MediatR requests:
 * build the container, set its document, resolve the retailer, match facets and facet classes,
 * validate, process campaigns and write the result. Early exits cut the sequence short. A
 * not-found result raises the audit level and writes nothing. Invalid credentials write the
 * container without facet matches. Failed validation writes it marked as a bad image. An
 * unprocessed campaign result writes nothing. Any exception is logged, recorded as a failed audit
 * event and announced as an unhandled-receipt event, and the collected audit records are published
 * in every case.
 */
using Microsoft.Extensions.Logging;
using Platform.ReceiptPipeline.Audit.Contracts;
using AuditRecordsSaveEvent = Platform.ReceiptPipeline.Audit.Contracts.AuditRecordsSaveEvent;
using Platform.ReceiptPipeline.Conveyor.Events;
using MediatR;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetUniversalContainer;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessCampaigns;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessFacets;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessFacetsClasses;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetRetailer;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults;
using ResultStatus = Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.ResultStatus;
using Core.Contracts.Receipt;
using System.Collections.Immutable;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline;

public record Command(Guid RequestId, Contracts.ExternalData ExternalData) : IRequest;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IMediator _mediator;
    private readonly PipelineContext _context;
    private readonly ILogger<CommandHandler> _logger;

    public CommandHandler(IMediator mediator, PipelineContext context, ILogger<CommandHandler> logger)
    {
        _mediator = mediator;
        _context = context;
        _logger = logger;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // Set first, because audit records and level-cache keys read this id.
        _context.SetRequestId(request.RequestId);

        try
        {
            await Process(request, cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);

            // Adds a Failed record under EventType.Undefined, except for PipelineBreakException,
            // which adds nothing. The unhandled event below is published in both cases.
            await _context.AddExceptionEvent(exception);

            await _mediator.Publish(new ReceiptUnhandledExceptionEvent(request.RequestId, request.ExternalData));
        }
        finally
        {
            // Runs on success and on failure, so records gathered by any step are saved once per
            // request.
            await _mediator.Publish(new AuditRecordsSaveEvent.AuditRecordSaveEvent(_context.AuditRecords));
        }
    }

    private async Task Process(Command request, CancellationToken cancellationToken)
    {
        var (container, specifier) =
            await _mediator.Send(new GetUniversalContainer.Query(request.RequestId, request.ExternalData), cancellationToken);

        var resultStatus = await _mediator.Send(new SetDocument.Command(container, specifier), cancellationToken);

        if (resultStatus == ResultStatus.SendToNotFoundQueue)
        {
            // Only stores the raised level. WriteResult is not sent, so CompleteConveyor does not
            // run and the level stays cached.
            await _context.SetConveyorBrake();

            return;
        }

        if (resultStatus == ResultStatus.InvalidCredentials)
        {
            await _mediator.Send(new Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.Command(container, null), CancellationToken.None);

            return;
        }

        await _mediator.Send(new SetRetailer.Command(container), cancellationToken);

        // From facet matching onward, every request gets CancellationToken.None, so a cancelled
        // request still runs the remaining steps.
        var facetMatches = await _mediator.Send(
            new ProcessFacets.Command(container.Publisher, container.Document, container.Retailer), CancellationToken.None);

        // Stores each matched position paired with its matched facet id on the container.
        container.ProcessingInfo.PositionsToFacets = facetMatches
            .Select(fm => (fm.Position, fm.MatchedFacet.Id))
            .ToImmutableArray();

        var facetClassMatches = await _mediator.Send(new ProcessFacetsClasses.Command(container, facetMatches), CancellationToken.None);

        var validationResults = await _mediator.Send(new GetValidationResults.Query(container), CancellationToken.None);

        if (!validationResults.IsValid)
        {
            container.ReceiptStatus = ReceiptProcessingStatus.BadImage;

            await _mediator.Send(new Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.Command(container, facetMatches), CancellationToken.None);
            return;
        }

        var result = await _mediator.Send(
            new ProcessCampaigns.Command(container, facetMatches, facetClassMatches, request.ExternalData),
                CancellationToken.None);

        // Returns without writing a result, so the cached audit level is not cleared.
        if (result.IsProcessed == false)
        {
            return;
        }

        await _mediator.Send(new Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.Command(container, facetMatches), CancellationToken.None);
    }
}

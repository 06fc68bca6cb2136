/*
 * Handles one attempt to fetch a receipt document by publisher id and QR text. On success it
 * forwards the request id; on not-found it either finalizes the container or republishes a retry
 * with the try count raised by one; any other status finalizes the container as failed. Each
 * outcome adds an audit event to the shared PipelineContext, and the collected records are
 * published once, in the finally block. Retries come back through the TemporaryNotFound handler,
 * so the first-processing time and try count travel inside the event.
 */
using Core.Contracts.Receipt;
using MediatR;
using Microsoft.Extensions.Options;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.ReceiptFullBodyReceiver.Contracts.Pipeline.ProcessRequestId;
using Platform.ReceiptPipeline.Audit.Contracts;
using Platform.ReceiptPipeline.Audit.Contracts.AuditRecordsSaveEvent;
using Platform.Receipts.Contracts.Qr.GetDocument;
using ProcessRequestIdCommand = Platform.ReceiptFullBodyReceiver.Contracts.Pipeline.ProcessRequestId.Command;
using Status = Platform.Receipts.Contracts.Qr.GetDocument.Status;
using AuditStatus = Platform.ReceiptPipeline.Audit.Contracts.Status;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.FromFns.TryGetReceipt;

using Command = Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.Command;

public sealed class EventHandler : INotificationHandler<Event>
{
    private readonly IMediator _mediator;
    private readonly PipelineContext _context;
    private readonly Options _options;

    public EventHandler(IMediator mediator, PipelineContext context, IOptions<Options> options)
    {
        _mediator = mediator;
        _context = context;
        _options = options.Value;
    }

    public async Task Handle(Event notification, CancellationToken cancellationToken)
    {
        // Set first so the request id is attached to every audit and exception event recorded
        // below.
        _context.SetRequestId(notification.Container.ReceivingInfo.RequestId);
        try
        {
            await Process(notification, cancellationToken);
        }
        catch (Exception e)
        {
            // Records the exception in the audit trail, then rethrows so the caller still sees the
            // failure.
            await _context.AddExceptionEvent(e, EventType.ReceiptStage);
            throw;
        }
        finally
        {
            // Runs on success and failure alike, with CancellationToken.None so the save still
            // runs when the caller's token is cancelled.
            await _mediator.Publish(new AuditRecordSaveEvent(_context.AuditRecords), CancellationToken.None);
        }
    }

    private async Task Process(Event notification, CancellationToken cancellationToken)
    {
        var container = notification.Container;
        var getDocumentResult = await _mediator.Send(new Query(container.Publisher.Id, container.Request.QrText), cancellationToken);
        switch (getDocumentResult.Status)
        {
            case Status.Success:
                await _mediator.Send(new ProcessRequestIdCommand(notification.Container.ReceivingInfo.RequestId, null), CancellationToken.None);
                await _context.AddAuditEvent(EventType.ReceiptStage, AuditStatus.Success,
                    new AuditRecordInfo("InitiallyProcessedAt", notification.InitiallyProcessedAt.ToString()),
                    new AuditRecordInfo("TriedToProcessTimes", notification.TriedToProcessTimes.ToString()));
                // Returns early, so the failure audit at the end of Process is skipped for a found
                // document.
                return;
            case Status.NotFound:
                container.ReceiptStatus = ReceiptProcessingStatus.Pending;
                
                // Finalizes when the time to live has elapsed or the try count has reached the
                // limit; with MaximumTries 3, an event at try 3 finalizes, while one at try 2 is
                // republished as try 3.
                if (notification.InitiallyProcessedAt + _options.MaximumTimeToLive <= DateTimeOffset.UtcNow || notification.TriedToProcessTimes == _options.MaximumTries)
                {
                    await _mediator.Send(new Command(container, null), CancellationToken.None);
                }
                else
                {
                    await _mediator.Publish(new TemporaryNotFound.Event(container, notification.InitiallyProcessedAt, notification.TriedToProcessTimes + 1), CancellationToken.None);
                }
                break;
            default:
                // Any status other than Success or NotFound is treated as a final failure.
                container.ReceiptStatus = ReceiptProcessingStatus.Failed;
                await _mediator.Send(new Command(container, null), CancellationToken.None);
                break;
        }

        await AddAuditEvent(notification, getDocumentResult);
    }

    private async Task AddAuditEvent(Event notification, Response result)
    {
        // Success never reaches this method. Every other outcome, a pending retry included, is
        // audited as Failed, and only the event type varies.
        var type = result.Status switch
        {
            Status.NotFound => EventType.ReceiptStage,
            Status.Failed => EventType.Failed,
            Status.NotSupported => EventType.NotSupported,
            _ => EventType.NotProcessed
        };
        await _context.AddAuditEvent(type, AuditStatus.Failed,
            new AuditRecordInfo("InitiallyProcessedAt", notification.InitiallyProcessedAt.ToString()),
            new AuditRecordInfo("TriedToProcessTimes", notification.TriedToProcessTimes.ToString()),
            new AuditRecordInfo("ErrorMessage", result.ErrorMessage));
    }
}

/// <summary>
/// Retry limits read by this handler and, through the same options, by the TemporaryNotFound
/// handler.
/// </summary>
public record Options
{
    public TimeSpan MaximumTimeToLive { get; init; }
    public ulong MaximumTries { get; init; }
}

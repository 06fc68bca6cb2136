/*
 * Saves a processing result to the platform. It first unlocks the document, then sends the save
 * command, and records audit events for every call on the shared PipelineContext.
 */
using MediatR;
using Core.Contracts.Receipt;
using Platform.ReceiptPipeline.Audit.Contracts;
using Platform.ReceiptPipeline.Audit.Contracts.AuditRecordsSaveEvent;
using Platform.ReceiptPipeline.Locking;
using Platform.ReceiptRequests.Contracts.SaveReceiptProcessingResult;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.ToPlatform;

using Command = Platform.ReceiptRequests.Contracts.SaveReceiptProcessingResult.Command;

public sealed class EventHandler(
    IMediator mediator,
    IDocumentLocker documentLocker,
    PipelineContext context) : INotificationHandler<Event>
{
    public async Task Handle(Event notification, CancellationToken cancellationToken)
    {
        // Set first so that all audit events below carry this container's request id.
        context.SetRequestId(notification.Container.ReceivingInfo.RequestId);

        try
        {
            await Process(notification, cancellationToken);
        }
        catch (Exception e)
        {
            // The failure is recorded in the audit. After a 2 second pause the original exception
            // is rethrown to the caller.
            await context.AddExceptionEvent(e, EventType.ResultSaving);
            await Task.Delay(2000, cancellationToken);

            throw;
        }
        finally
        {
            // Runs on success and on failure, so the collected audit records are always published.
            await mediator.Publish(new AuditRecordSaveEvent(context.AuditRecords));
        }
    }

    private async Task Process(Event notification, CancellationToken cancellationToken)
    {
        // Unlocking is attempted only when the document and its Id exist. It happens before the
        // save command.
        if (notification.Container.Document?.Id != null)
            await documentLocker.TryUnlockDocument(notification.Container.Document.Id);

        await mediator.Send(new Command(notification.Container), cancellationToken);

        // Reached only if the save command returned without throwing.
        await context.AddAuditEvent(EventType.ResultSaving, Status.Success);
    }
}

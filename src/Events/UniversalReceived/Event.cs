/*
 * Makes the Universal contract record publishable as a MediatR notification, forwarding the
 * request id and external data to the base record.
 */
using MediatR;
using Platform.ReceiptPipeline.Conveyor.Contracts;
using Platform.ReceiptPipeline.Conveyor.Contracts.Events;

namespace Platform.ReceiptPipeline.Conveyor.Events.UniversalReceived;

public record Event : Universal, INotification
{
    public Event(Guid requestId, ExternalData externalData) : base(requestId, externalData)
    {
    }
}

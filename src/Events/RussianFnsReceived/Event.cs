/*
 * Makes the RussianFns contract record publishable as a MediatR notification, forwarding the
 * request id and external data to the base record.
 */
using MediatR;
using Platform.ReceiptPipeline.Conveyor.Contracts;
using Platform.ReceiptPipeline.Conveyor.Contracts.Events;

namespace Platform.ReceiptPipeline.Conveyor.Events.RussianFnsReceived;

public record Event : RussianFns, INotification
{
    public Event(Guid requestId, ExternalData externalData) : base(requestId, externalData)
    {
    }
}

/*
 * Looks up a retailer for a Universal document by the retail name stored in its properties, sets
 * the retailer and group ids on the container, and records an audit event. The RussianFns handler
 * also writes the retailer name into the document, but this one does not.
 */
using MediatR;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts.Receipt;
using Core.Exceptions;
using Newtonsoft.Json.Linq;
using Platform.ReceiptPipeline.Audit.Contracts;
using Platform.Receipts.Primitives.Documents;
using Platform.Retailers.Internal.Client;
using Type = Platform.Receipts.Primitives.Documents.Type;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetRetailer.Universal;

public sealed class CommandHandler(RetailersClient client, PipelineContext context) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var document = request.Container.Document;

        if (document.Type != Type.Universal)
            return;
            
        // The name is trimmed before it is audited and before the lookup, so " Shop " is searched
        // as "Shop".
        var retailerName = (string)document.Properties[PropertyNames.UniversalInline.RetailName];

        var infos = new List<AuditRecordInfo>
        {
            new("Поиск по имени", retailerName!.Trim())
        };

        try
        {
            // Only NotFoundException is caught; other failures propagate and skip the audit event.
            var retailer = await client.GetByRetailerNamesListAsync(new()
            {
                Name = retailerName!.Trim()
            }, cancellationToken);

            var container = request.Container;

            container.Retailer = new()
            {
                Id = retailer.Id,
                Name = retailer.Name
            };
                 
            infos.Add(new("Status", $"найден id: {retailer.Id}; name: {retailer.Name}"));

            // Group ids are overwritten only when at least one group is returned.
            if (retailer.RetailerGroupsIds?.Count > 0)
            {
                container.RetailerGroupsIds = retailer.RetailerGroupsIds.Select(x => x.Id).ToArray();
                
                infos.Add(new("RetailerGroups",
                    string.Join("; ", container.RetailerGroupsIds)));
            }
        }
        catch (NotFoundException)
        {
            // When no retailer is found, the container is unchanged and the audit still reports
            // Success.
            infos.Add(new("Status", "не найден"));
        }

        await context.AddAuditEvent(EventType.RetailerSearch, Status.Success, infos.ToArray());
    }
}

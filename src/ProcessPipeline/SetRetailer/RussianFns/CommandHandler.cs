/*
 * Looks up a retailer for a RussianFns document by its INN and KKT registration id, writes it into
 * the container, and records an audit event with the outcome.
 */
using MediatR;
using System.Threading;
using System.Threading.Tasks;
using Core.Contracts.Receipt;
using Core.Exceptions;
using Newtonsoft.Json.Linq;
using Platform.ReceiptPipeline.Audit.Contracts;
using Platform.ReceiptPipeline.Processing.Extensions;
using Platform.Receipts.Primitives.Documents;
using Platform.Retailers.Internal.Client;
using Type = Platform.Receipts.Primitives.Documents.Type;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetRetailer.RussianFns;

public sealed class CommandHandler(RetailersClient client, PipelineContext context) : AsyncRequestHandler<Command>
{
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        var document = request.Container.Document;

        // Guard so the handler does nothing if it is sent a document of another type.
        if (document.Type != Type.RussianFns)
            return;
           
        var inn = (string)document.Properties[PropertyNames.RussianFns.UserInn];
        var kktRegId = (string)document.Properties[PropertyNames.RussianFns.KktRegId];

        var infos = new List<AuditRecordInfo>
        {
            new ("inn", inn),
            new ("kkt", kktRegId)
        };
            
        // Идентифицируется ритейлер по INN и KKT

        try
        {
            // A NotFoundException from this lookup is the only failure handled below; any other
            // exception escapes, so no container changes and no audit event are written.
            var retailer = await client.GetByInnAndKktAsync(new()
            {
                Inns = [inn],
                KktRegIds = [kktRegId]
            }, cancellationToken);

            var container = request.Container;

            container.Retailer = new()
            {
                Id = retailer.Id,
                Name = retailer.Name
            };

            // AddRetailName's result is assigned back, so the container holds the document that
            // carries the retailer name.
            container.Document = container.Document.AddRetailName(retailer.Name);
            
            infos.Add(new ("Status", $"найден id: {retailer.Id}; name: {retailer.Name}"));

            // RetailerGroupsIds is replaced only when the retailer has at least one group; with
            // null or empty groups the container keeps its previous value. For example, group ids
            // 3 and 7 are audited as "3; 7".
            if (retailer.RetailerGroupsIds?.Count > 0)
            {
                container.RetailerGroupsIds = retailer.RetailerGroupsIds.Select(x => x.Id).ToArray();
                
                infos.Add(new ("RetailerGroups",
                    string.Join("; ", container.RetailerGroupsIds)));
            }
        }
        catch (NotFoundException)
        {
            // A missing retailer is not an error here: the container is left unchanged and the
            // audit below still reports Success, with "не найден" as the status.
            infos.Add(new ("Status", "не найден"));
        }

        // Written for both the found and not-found outcomes.
        await context.AddAuditEvent(EventType.RetailerSearch, Status.Success, infos.ToArray());
    }
}

/*
 * Fetches a document by QR text for the Qr specifier and fills the container with the document,
 * the receipt and a processing status. It first asks for the QR info, then times a document
 * request made by publisher id and QR text. On success it stores the document and, for Russian QR
 * codes, also fetches the receipt. On any other status it builds a fallback document from the QR
 * data. It then returns ReceiptNotFound for Failed, or InvalidReceiptCredentials for every other
 * status.
 */
using System.Diagnostics;
using Core.Contracts.Receipt;
using MediatR;
using Platform.ReceiptPipeline.Audit.Contracts;
using Platform.ReceiptPipeline.Primitives.Processing;
using Platform.Receipts.Contracts.Qr.GetDocumentInfo;
using GetDocument = Platform.Receipts.Contracts.Qr.GetDocument;
using SpecifierType = Platform.ReceiptPipeline.Primitives.SpecifierType;
using Status = Platform.ReceiptPipeline.Audit.Contracts.Status;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.FromFns;

public record Command(
    Container Container) : IRequest<RetrievalStatus>;

public sealed class CommandHandler(
    IMediator mediator,
    PipelineContext context)
    : IRequestHandler<Command, RetrievalStatus>
{
    public async Task<RetrievalStatus> Handle(
        Command request,
        CancellationToken cancellationToken)
    {
        var container = request.Container;

        // QR info is requested before the timer starts, so the metrics cover only the document
        // request. Its QR type chooses the branches below.
        var documentInfo = await mediator.Send(
            new Receipts.Contracts.Qr.GetDocumentInfo.Query(
                container.Request.QrText),
            cancellationToken);

        var timer = new Stopwatch();

        timer.Start();

        var getDocumentResult = await mediator.Send(
            new GetDocument.Query(
                container.Publisher.Id,
                container.Request.QrText),
            cancellationToken);

        timer.Stop();

        // This record list is shared by the success, invalid-data and error paths. The Failed path
        // writes its own list instead, without the metrics.
        var recordInfos = new[]
        {
            new AuditRecordInfo("DocumentSpecifier", SpecifierType.Qr.ToString()),
            new AuditRecordInfo("QrText", container.Request.QrText),
            new AuditRecordInfo("QrType", documentInfo.QrType.ToString()),
            new AuditRecordInfo("PublisherId", container.Publisher.Id.ToString()),
            new AuditRecordInfo(
                "SetDocumentMetrics",
                Newtonsoft.Json.Linq.JToken.Parse(
                    Newtonsoft.Json.JsonConvert.SerializeObject(
                        new Primitives.Audit.PerformanceMetrics(timer.Elapsed))))
        };

        if (getDocumentResult.Status == GetDocument.Status.Succeeded)
        {
            container.Document = getDocumentResult.Document;
            container.ReceiptStatus = ReceiptProcessingStatus.ReceiptRetrieved;

            await context.AddAuditEvent(EventType.Info, Status.Succeeded, recordInfos);

            // For a Russian QR code, the receipt is fetched by the receiving info's receipt id.
            // For other types, no receipt is set, and a RussianFnsInvalidReceiptData event is
            // written with Succeeded status.
            if (documentInfo.QrType == QrType.Russian)
            {
                var receipt = await mediator.Send(
                    new Receipts.Contracts.RussianFns.GetById.Query(container.ReceivingInfo.ReceiptId),
                    cancellationToken);

                container.Receipt = receipt;
            }
            else
            {
                await context.AddAuditEvent(EventType.RussianFnsInvalidReceiptData, Status.Succeeded);
            }

            return RetrievalStatus.Ok;
        }

        // Every non-success status reaches this point, so the container still gets a document. For
        // Russian codes it is built from credentials parsed from the QR text. Otherwise it comes
        // from the QR info's requisites, with no items and an empty dictionary.
        if (documentInfo.QrType == QrType.Russian)
        {
            var receiptCredentials = ReceiptCredentials
                .FromQrString(container.Request.QrText);

            container.Receipt = new Receipt(receiptCredentials);

            container.Document = Receipts.Primitives.Documents.Document
                .FromFaultyRussianFnsReceipt(container.Receipt);
        }
        else
        {
            container.Document = new Receipts.Primitives.Documents.Document(
                container.ReceivingInfo.ReceiptId,
                Receipts.Primitives.Documents.Type.OtherProvider,
                documentInfo.Localization,
                documentInfo.Requisites.CreatedAt,
                documentInfo.Currency,
                null,
                documentInfo.Requisites.Total,
                System.Collections.Immutable.ImmutableArray<Receipts.Primitives.Documents.DocumentItem>.Empty,
                new Dictionary<string, object>());
        }

        // Failed marks the receipt Incomplete and publishes NotFoundEvent with the current UTC
        // time and a try count of 1. It returns before the NotRetrieved assignment below.
        if (getDocumentResult.Status == GetDocument.Status.Failed)
        {
            container.ReceiptStatus = ReceiptProcessingStatus.Incomplete;

            // Because CancellationToken.None is passed, cancelling this request does not cancel
            // the publish.
            await mediator.Publish(
                new NotFoundEvent(container, DateTimeOffset.UtcNow, 1),
                CancellationToken.None);

            await context.AddAuditEvent(
                EventType.Info,
                Status.Failed,
                new AuditRecordInfo("Status", "ReceiptNotFound"),
                new AuditRecordInfo("DocumentSpecifier", SpecifierType.Qr.ToString()),
                new AuditRecordInfo("QrText", container.Request.QrText),
                new AuditRecordInfo("QrType", documentInfo.QrType.ToString()),
                new AuditRecordInfo("PublisherId", container.Publisher.Id.ToString()),
                new AuditRecordInfo("ErrorMessage", getDocumentResult.ErrorMessage));

            return RetrievalStatus.ReceiptNotFound;
        }

        // InvalidReceiptData and Error each write the shared record plus a failed event of their
        // own type. Any other status writes no audit event and falls through.
        if (getDocumentResult.Status == GetDocument.Status.InvalidReceiptData)
        {
            await context.AddAuditEvent(EventType.Info, Status.Succeeded, recordInfos);

            await context.AddAuditEvent(
                EventType.RussianFnsInvalidReceiptData,
                Status.Failed,
                new AuditRecordInfo("ErrorMessage", getDocumentResult.ErrorMessage));
        }

        if (getDocumentResult.Status == GetDocument.Status.Error)
        {
            await context.AddAuditEvent(EventType.Info, Status.Succeeded, recordInfos);

            await context.AddAuditEvent(
                EventType.RussianFnsError,
                Status.Failed,
                new AuditRecordInfo("ErrorMessage", getDocumentResult.ErrorMessage));
        }

        // Every status other than Succeeded and Failed ends here. The caller maps the returned
        // value to InvalidCredentials.
        container.ReceiptStatus = ReceiptProcessingStatus.NotRetrieved;

        return RetrievalStatus.InvalidReceiptCredentials;
    }
}

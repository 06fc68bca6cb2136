/*
 * Loads the document into a pipeline container in the way the command's specifier chooses, and
 * records an audit event for it. A Document specifier fetches a universal document by the
 * receiving info's id. A Receipt specifier fetches a Russian FNS receipt by the same id, builds
 * the document from it and fills a missing QR text. A Qr specifier hands the work to the FromFns
 * handler and maps its retrieval status to the pipeline result.
 */
using System.Diagnostics;
using MediatR;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument;

using Audit.Contracts;
using Primitives;
using Receipts.Contracts.RussianFns.GetById;
using Universal = Receipts.Contracts.Universal.GetById;
using SpecifierType = Platform.ReceiptPipeline.Primitives.SpecifierType;

public record Command(
    Container Container,
    Primitives.SpecifierType DocumentSpecifier) : IRequest<ResultStatus>;

public sealed class CommandHandler(
    IMediator mediator,
    PipelineContext context)
    : IRequestHandler<Command, ResultStatus>
{
    public async Task<ResultStatus> Handle(
        Command request,
        CancellationToken cancellationToken)
    {
        var (container, documentSpecifier) = request;

        // Each case returns its own status. Any specifier value without a case throws, so a new
        // specifier value needs a case here.
        switch (documentSpecifier)
        {
            case SpecifierType.Document:
            {
                // Universal сервису hr-documents-rub запрос идет по document_id. Поэтому в ReceivingInfo.ReceiptId засовываем document_id.

                var timer = new Stopwatch();
                // The timer covers only the mediator call, so the audited metrics leave out the
                // time spent writing the audit event.
                timer.Start();

                container.Document = await mediator.Send(
                    new Universal.Query(container.ReceivingInfo.ReceiptId),
                    cancellationToken);

                timer.Stop();

                // The metrics object is serialized to JSON and parsed back into a JToken, so the
                // audit record holds a structured object rather than a string.
                await context.AddAuditEvent(
                    EventType.Info,
                    Status.Succeeded,
                    new AuditRecordInfo("DocumentSpecifier", request.DocumentSpecifier.ToString()),
                    new AuditRecordInfo(
                        "SetDocumentMetrics",
                        Newtonsoft.Json.Linq.JToken.Parse(
                            Newtonsoft.Json.JsonConvert.SerializeObject(
                                new Primitives.Audit.PerformanceMetrics(timer.Elapsed)))));

                return ResultStatus.Ok;
            }
            case SpecifierType.Receipt:
            {
                var timer = new Stopwatch();
                timer.Start();

                var receipt = await mediator.Send(
                    new Query(container.ReceivingInfo.ReceiptId),
                    cancellationToken);

                timer.Stop();

                // The document and the stored receipt both come from the same fetched receipt.
                container.Document = Receipts.Primitives.Documents.Document.FromRussianFnsReceipt(receipt);
                container.Receipt = receipt;

                // An existing QR text is kept. Only a null, empty or whitespace one is replaced by
                // the QR string built from the receipt, and the audit below logs whichever value
                // remains.
                if (string.IsNullOrWhiteSpace(container.Request.QrText))
                {
                    container.Request.QrText = receipt.ToQrString();
                }

                await context.AddAuditEvent(
                    EventType.Info,
                    Status.Succeeded,
                    new AuditRecordInfo("DocumentSpecifier", request.DocumentSpecifier.ToString()),
                    new AuditRecordInfo("QrText", container.Request.QrText),
                    new AuditRecordInfo(
                        "SetDocumentMetrics",
                        Newtonsoft.Json.Linq.JToken.Parse(
                            Newtonsoft.Json.JsonConvert.SerializeObject(
                                new Primitives.Audit.PerformanceMetrics(timer.Elapsed)))));

                return ResultStatus.Ok;
            }
            case SpecifierType.Qr:
            {
                var result = await mediator.Send(
                    new FromFns.Command(container),
                    cancellationToken);

                // Only the two failure statuses get their own mapping. Any other retrieval status,
                // including Ok, yields Ok. This case writes no audit event itself.
                return result switch
                {
                    FromFns.RetrievalStatus.ReceiptNotFound =>
                        ResultStatus.SendToNotFoundQueue,
                    FromFns.RetrievalStatus.InvalidReceiptCredentials =>
                        ResultStatus.InvalidCredentials,
                    _ => ResultStatus.Ok
                };
            }
            default:
                throw new ArgumentOutOfRangeException(request.DocumentSpecifier.ToString());
        }
    }
}

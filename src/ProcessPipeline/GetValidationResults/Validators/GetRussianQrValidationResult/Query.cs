/*
 * MediatR request carrying a publisher id, QR text and document, answered with a Result.
 */
using MediatR;
using Platform.Receipts.Primitives.Documents;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult;

public record Query(Guid PublisherId, string QrText, Document Document) : IRequest<Result>;

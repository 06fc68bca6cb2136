/*
 * Pairs credentials read from the QR text with those read from the document, for comparison.
 */
using Core.Contracts.Receipt;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult.Validators;

public record Model(
    ReceiptCredentials FromQr,
    ReceiptCredentials FromDocument);

/*
 * FluentValidation rule named FiscalDocumentNumberValidator that passes only when the document's
 * FiscalDocumentNumber equals the one taken from the QR text.
 */
using FluentValidation;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult.Validators;

public sealed class FiscalDocumentNumberValidator : AbstractValidator<Model>, INamedValidator<Model>
{
    public string Name => nameof(FiscalDocumentNumberValidator);

    public FiscalDocumentNumberValidator() =>
        RuleFor(x => x)
            .Must(model => model.FromDocument.FiscalDocumentNumber == model.FromQr.FiscalDocumentNumber);
}

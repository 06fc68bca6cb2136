/*
 * FluentValidation rule named FiscalSignValidator that passes only when the document's FiscalSign
 * equals the one taken from the QR text.
 */
using FluentValidation;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult.Validators;

public sealed class FiscalSignValidator : AbstractValidator<Model>, INamedValidator<Model>
{
    public string Name => nameof(FiscalSignValidator);

    public FiscalSignValidator() =>
        RuleFor(x => x)
            .Must(model => model.FromDocument.FiscalSign == model.FromQr.FiscalSign);
}

/*
 * FluentValidation rule named FiscalDriveNumberValidator that passes only when the document's
 * FiscalDriveNumber equals the one taken from the QR text.
 */
using FluentValidation;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult.Validators;

public sealed class FiscalDriveNumberValidator : AbstractValidator<Model>, INamedValidator<Model>
{
    public string Name => nameof(FiscalDriveNumberValidator);

    public FiscalDriveNumberValidator() =>
        RuleFor(x => x)
            .Must(model => model.FromDocument.FiscalDriveNumber == model.FromQr.FiscalDriveNumber);
}

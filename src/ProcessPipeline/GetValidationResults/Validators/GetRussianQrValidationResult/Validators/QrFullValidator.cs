/*
 * Single rule named QrFullValidator that passes when IsEquivalent, called on the document
 * credentials with the QR credentials, returns true.
 */
using FluentValidation;
using Platform.Receipts.Primitives.Legacy;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult.Validators;

public sealed class QrFullValidator : AbstractValidator<Model>, INamedValidator<Model>
{
    public string Name => nameof(QrFullValidator);

    public QrFullValidator() =>
        RuleFor(x => x)
            .Must(model => model.FromDocument.IsEquivalent(model.FromQr));
}

/*
 * FluentValidation rule named TotalSumValidator that passes only when the document's TotalSum
 * equals the QR's TotalSum.
 */
using FluentValidation;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult.Validators;

public sealed class TotalSumValidator : AbstractValidator<Model>, INamedValidator<Model>
{
    public string Name => nameof(TotalSumValidator);

    public TotalSumValidator() =>
        RuleFor(x => x)
            .Must(model => model.FromDocument.TotalSum == model.FromQr.TotalSum);
}

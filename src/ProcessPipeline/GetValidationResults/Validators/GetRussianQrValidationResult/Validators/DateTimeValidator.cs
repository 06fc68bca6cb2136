/*
 * FluentValidation rule named DateTimeValidator that passes only when the document's DateTime
 * equals the QR's DateTime.
 */
using FluentValidation;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult.Validators;

public sealed class DateTimeValidator : AbstractValidator<Model>, INamedValidator<Model>
{
    public string Name => nameof(DateTimeValidator);

    public DateTimeValidator() =>
        RuleFor(x => x)
            .Must(model => model.FromDocument.DateTime == model.FromQr.DateTime);
}

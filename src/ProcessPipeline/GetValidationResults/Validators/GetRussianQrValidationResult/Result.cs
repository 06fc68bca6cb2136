/*
 * Outcome records: overall validity, plus each validator's name paired with its FluentValidation
 * result.
 */
using FluentValidation.Results;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult;

public record Result(
    bool IsValid,
    ICollection<NameValidationResult> ValidationResults);

public record NameValidationResult(
    string Name,
    ValidationResult ValidationResult);

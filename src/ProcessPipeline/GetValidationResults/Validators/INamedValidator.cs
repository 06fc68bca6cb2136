using FluentValidation;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators;

/// <summary>
/// A validator whose name keys its result in the audit.
/// </summary>
public interface INamedValidator<in T> : IValidator<T>
{
    string Name { get; }
}

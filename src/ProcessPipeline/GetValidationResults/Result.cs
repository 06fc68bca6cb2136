/*
 * Validation outcome: true only when all container checks passed.
 */
namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults;

public record Result(bool IsValid);

namespace Platform.ReceiptPipeline.Conveyor.Contracts;

/// <summary>
/// Data that comes with a receipt from outside the conveyor: the results of external checks, by
/// check name.
/// </summary>
public record ExternalData(IReadOnlyDictionary<string, bool>? ValidationResults);

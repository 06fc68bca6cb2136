namespace Platform.ReceiptPipeline.Conveyor.Contracts.Events;

/// <summary>
/// A Russian FNS receipt request was received.
/// </summary>
public record RussianFns(Guid RequestId, ExternalData ExternalData);

/// <summary>
/// A universal-source receipt request was received.
/// </summary>
public record Universal(Guid RequestId, ExternalData ExternalData);

/// <summary>
/// An Uzbekistan FNS receipt request was received.
/// </summary>
public record UzbekistanFns(Guid RequestId, ExternalData ExternalData);

using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.Contracts.Events;

public record MatchedFacet(Guid Id, string? BrandName, string[] TagNames);

public record FacetMatch(int Position, string PreprocessedName, string? Gtin, MatchedFacet MatchedFacet);

public record FacetClassMatch(int Position, Guid ClassId, IReadOnlyCollection<Guid> ParentIdsChain);

/// <summary>
/// A receipt with its facet and class matches, as the external check receives it.
/// </summary>
public record ReceiptValidatedEvent(
    Container Container,
    IReadOnlyCollection<FacetMatch> FacetMatches,
    IReadOnlyCollection<FacetClassMatch> FacetClassMatches);

/// <summary>
/// Asks an external service to check a receipt before its campaigns are processed.
/// </summary>
public record ExternalValidationRequiredEvent(ReceiptValidatedEvent Receipt);

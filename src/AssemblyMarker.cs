/*
 * Declares an empty sealed record, excluded from code coverage, with no data or behavior.
 */
using System.Diagnostics.CodeAnalysis;

namespace Platform.ReceiptPipeline.Conveyor;

[ExcludeFromCodeCoverage]
public sealed record AssemblyMarker;

using System;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport;

/// <param name="Id"><see cref="Platform.Products.Contracts.GlobalFacet.Facet.Id"/></param>
/// <param name="PreprocessedName"><see cref="Platform.Products.Contracts.GlobalFacet.Facet.Preprocessing"/></param>
public record FacetInfo(Guid Id, string PreprocessedName);

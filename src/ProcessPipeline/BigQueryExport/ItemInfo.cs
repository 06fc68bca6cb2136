using System.Collections.Generic;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport;

/// <param name="Cuts"><see cref="ItemOutput.Cuts"/></param>
/// <param name="Features"><see cref="ItemOutput.Features"/></param>
/// <param name="MarkedUpByCutsPercent"><see cref="ItemOutput.MarkedUpByCutsPercent"/></param>
public record ItemInfo(int Position, ClassesInfo ClassesInfo, FacetInfo FacetInfo,
	uint MarkedUpByCutsPercent, IReadOnlyCollection<string> Cuts, IReadOnlyCollection<string> Features,
	IReadOnlyCollection<string> Words);

using Core.Contracts;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport;

/// <param name="ExpertlyAssigned"><see cref="ItemClasses.ExpertlyAssigned"/></param>
/// <param name="ExpertlyPredictedFirst"><see cref="ItemClasses.ExpertlyPredictedFirst"/></param>
/// <param name="ExpertlyPredictedSecond"><see cref="ItemClasses.ExpertlyPredictedSecond"/></param>
/// <param name="AutomaticPredicted"><see cref="ItemClasses.AutomaticPredicted"/></param>
/// <param name="Final">Final predicted class</param>
public record ClassesInfo(IdName ExpertlyAssigned, IdName ExpertlyPredictedFirst,
	IdName ExpertlyPredictedSecond, IdName AutomaticPredicted, IdName Final);

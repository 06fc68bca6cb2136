/*
 * Options holding a collection of publisher ids for RussianQr validation settings.
 */
namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult;

public class ConfigurationOptions
{
    public IReadOnlyCollection<Guid> PublishersIds { get; set; }
}

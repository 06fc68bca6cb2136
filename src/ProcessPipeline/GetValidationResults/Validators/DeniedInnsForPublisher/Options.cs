/*
 * Configuration list pairing each publisher id with an optional collection of DeniedInns strings.
 */
namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.DeniedInnsForPublisher;

public class Options : List<Options.Element>
{
    public record Element
    {
        public Guid PublisherId { get; init; }

        public IReadOnlyCollection<string>? DeniedInns { get; init; }
    }
}

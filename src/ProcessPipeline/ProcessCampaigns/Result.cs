/*
 * Campaign step outcome: true only for an accepted result.
 */
namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessCampaigns;

public record Result(bool IsProcessed);

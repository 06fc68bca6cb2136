namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument;

/// <summary>
/// What the pipeline does after the document step.
/// </summary>
public enum ResultStatus
{
    Ok,
    SendToNotFoundQueue,
    InvalidCredentials
}

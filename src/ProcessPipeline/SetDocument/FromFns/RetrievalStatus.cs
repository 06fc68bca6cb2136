namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.FromFns;

/// <summary>
/// How the tax service answered for a QR text.
/// </summary>
public enum RetrievalStatus
{
    Ok,
    ReceiptNotFound,
    InvalidReceiptCredentials
}

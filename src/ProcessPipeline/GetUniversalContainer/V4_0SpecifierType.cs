namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetUniversalContainer;

/// <summary>
/// The conveyor's copy of the 4.0 document specifier types, stored as their numbers.
/// </summary>
public enum V4_0SpecifierType
{
    UniversalInline,
    RussianFnsInline,
    RussianFnsQr,
    KazakhstanQrKofd,
    KazakhstanQrOfd1,
    KazakhstanQrOofdKz,
    UzbekistanQrSoliq
}

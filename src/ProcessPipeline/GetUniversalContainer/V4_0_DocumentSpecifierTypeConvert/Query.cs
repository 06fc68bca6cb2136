using MediatR;
using Platform.ReceiptPipeline.Primitives;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetUniversalContainer.V4_0_DocumentSpecifierTypeConvert;

public record Query(V4_0SpecifierType SpecifierType) : IRequest<SpecifierType>;

/// <summary>
/// В версии v4.0 этот словарик находился в FullBodyReceiver, её классы были доступны в ReceiptPipeline.Conveyor
/// В 4.1 он уехал в ReceiptPipeline.Primitives, чтобы обходить эту ситуацию нужно сделать копию этого словарика в конвейере, что и произошло
///
/// </summary>
public sealed class QueryHandler : IRequestHandler<Query, SpecifierType>
{
    /// <summary>
    /// The mapping is many-to-one: every Kazakhstan and Uzbekistan QR variant becomes RussianFnsQr,
    /// so the caller takes the raw specifier as QR text for them. Any 4.0 value not listed,
    /// including one added later, falls through to PromoCode instead of throwing.
    /// </summary>
    public Task<SpecifierType> Handle(Query request, CancellationToken cancellationToken)
    {
        var type = request.SpecifierType switch
        {
            V4_0SpecifierType.UniversalInline => SpecifierType.UniversalInline,
            V4_0SpecifierType.RussianFnsInline => SpecifierType.RussianFnsInline,
            V4_0SpecifierType.RussianFnsQr => SpecifierType.RussianFnsQr,
            V4_0SpecifierType.KazakhstanQrKofd => SpecifierType.RussianFnsQr,
            V4_0SpecifierType.KazakhstanQrOfd1 => SpecifierType.RussianFnsQr,
            V4_0SpecifierType.KazakhstanQrOofdKz => SpecifierType.RussianFnsQr,
            V4_0SpecifierType.UzbekistanQrSoliq => SpecifierType.RussianFnsQr,
            _ => SpecifierType.PromoCode
        };

        return Task.FromResult(type);
    }
}

/*
 * Rebuilds a version 4.1 processing container from a receipt registration request that was stored
 * under a request id. The handler loads the stored record through the mediator and parses its JSON
 * body as the 4.1 create command. It then resolves the document specifier type, sending older 4.0
 * codes to a separate converter query. Finally it copies the request fields, the receiving
 * metadata and any caller-supplied validation results into a new container, and returns the
 * container together with the resolved type.
 */
using MediatR;
using Newtonsoft.Json;
using Platform.ReceiptPipeline.Conveyor.Contracts;
using Platform.ReceiptPipeline.Primitives;
using Platform.ReceiptPipeline.Primitives.Processing;
using Platform.ReceiptFullBodyReceiver.Contracts;
using Create = Platform.ReceiptFullBodyReceiver.Contracts.V4_1.DocumentRequests.Create;
using GetReceiptProcessingRequestContainerById = Platform.ReceiptRequests.Contracts.GetReceiptProcessingRequestContainerById;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetUniversalContainer;

/// <summary>
/// ExternalData may be null; in that case the container's ValidationResults stay null.
/// </summary>
public record Query(Guid RequestId, ExternalData ExternalData) : IRequest<Result>;

/// <summary>
/// DocumentSpecifier holds the resolved type in the 4.1 enumeration, even when the stored request
/// was version 4.0.
/// </summary>
public record Result(Container Container, SpecifierType DocumentSpecifier);

public sealed class QueryHandler : IRequestHandler<Query, Result>
{
    private readonly IMediator _mediator;

    public QueryHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<Result> Handle(Query request, CancellationToken cancellationToken)
    {
        GetReceiptProcessingRequestContainerById.Response receiptProcessingRequestContainer = await _mediator.Send(new GetReceiptProcessingRequestContainerById.Query(request.RequestId), cancellationToken);

        // The stored body is always parsed with the 4.1 command shape; for other versions only the
        // numeric specifier type is reinterpreted below.
        Create.Command receiptRegistrationRequestWithVersion = JsonConvert.DeserializeObject<Create.Command>(receiptProcessingRequestContainer.Container);

        // Only 4.1 records use the type as it is. Any other version has its value cast to the 4.0
        // enumeration and mapped by the converter query; for example, a 4.0 Kazakhstan QR code
        // becomes RussianFnsQr.
        SpecifierType docSpecifierType = receiptProcessingRequestContainer.ContainerVersion == Core.Contracts.Receipt.ReceiptProcessingContainerVersion._4_1
            ? receiptRegistrationRequestWithVersion.DocumentSpecifier.Type
            : await _mediator.Send(new V4_0_DocumentSpecifierTypeConvert.Query((V4_0SpecifierType)receiptRegistrationRequestWithVersion.DocumentSpecifier.Type), cancellationToken);
        // QR documents take their QR text from the specifier itself, inline Russian documents take
        // it from the additional properties, and every other type gets null.
        var qrText = docSpecifierType switch
        {
            SpecifierType.RussianFnsQr => receiptRegistrationRequestWithVersion.DocumentSpecifier.Specifier.ToString(),
            SpecifierType.RussianFnsInline => receiptRegistrationRequestWithVersion.AdditionalProperties?.QrText,
            SpecifierType.UniversalInline => null,
            _ => null
        };

        // Document and Receipt start as null and the body source is marked untrusted. A
        // forced-campaign list that is missing or empty becomes null rather than an empty array.
        var container = new Container
        {
            Version = Core.Contracts.Receipt.ReceiptProcessingContainerVersion._4_1,
            Request = new()
            {
                CustomerId = receiptRegistrationRequestWithVersion.CustomerId,
                ScanId = receiptRegistrationRequestWithVersion.ScanId,
                Promo = receiptRegistrationRequestWithVersion.Promo,
                QrText = qrText,
                DocumentSpecifier = receiptRegistrationRequestWithVersion.AdditionalProperties?.DocumentSpecifier,
                ScannedAt = receiptRegistrationRequestWithVersion.ScannedAt
            },
            Document = null,
            Receipt = null,
            Publisher = receiptProcessingRequestContainer.Publisher,
            ReceivingInfo = new()
            {
                ReceiptId = receiptProcessingRequestContainer.ReceiptId,
                RequestId = receiptProcessingRequestContainer.Id,
                ReceivedAt = receiptProcessingRequestContainer.ReceivedAt,
                OriginalRequestId = receiptProcessingRequestContainer.OriginalRequestId
            },
            ProcessingInfo = new()
            {
                IsBodySourceTrusted = false,
                BodyFetchedBy = "V4_1Universal",
                PossibleCampaigns = new()
            },
            PositionsToForceCampaigns = receiptRegistrationRequestWithVersion.PositionsToForceCampaigns is null or { Count: 0 }
                ? null
                : receiptRegistrationRequestWithVersion.PositionsToForceCampaigns.Select(x => (x.Position, x.CampaignsCodes)).ToArray(),
            CalculationReason = receiptRegistrationRequestWithVersion.CalculationReason,
            ValidationResults = request.ExternalData?.ValidationResults
        };

        return new Result(container, docSpecifierType);
    }
}

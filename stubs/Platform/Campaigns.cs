// Stand-in for the campaigns service (Platform.Campaigns.Contracts): a publisher's campaigns, read
// from campaigns.json in Stubs:DataPath, are matched against the document's items by keyword.
using Core.Exceptions;
using Core.RedisStorage;
using MediatR;
using Platform.ReceiptPipeline.Locking;
using Platform.ReceiptPipeline.Primitives.Processing;
using Platform.Receipts.Primitives.Documents;
using StackExchange.Redis;
using Stubs;

namespace Platform.Campaigns.Contracts.ProcessCampaigns;

public record MatchedFacet(Guid Id, string BrandName, IReadOnlyCollection<string> TagNames);

public record FacetMatch(int Position, string PreprocessedName, string Gtin, MatchedFacet MatchedFacet);

public record FacetClassMatch(int Position, Guid ClassId, string ClassName, IReadOnlyCollection<Guid> ParentIdsChain);

public record ExternalData(IReadOnlyDictionary<string, bool> ValidationResults);

public record RequestInfo(
    Guid RequestId,
    DateTimeOffset ScannedAt,
    Guid PublisherId,
    Guid? RetailerId,
    string CustomerId,
    (int Position, string[] CampaignsCodes)[] PositionsToForceCampaigns,
    Guid[] RetailerGroupsIds);

public enum ResultStatus
{
    Accepted,
    Declined,
    DeliveryCheckRequired,
    CustomerVerificationRequired
}

public record CampaignResult(Guid Id, string Code, int? Position, IReadOnlyCollection<string> DeclineReasons);

public record CampaignsProcessingInfo(IReadOnlyCollection<CampaignResult> Campaigns);

public record PromoOutput(
    IReadOnlyCollection<AwardedPromo> Promo,
    IReadOnlyCollection<string> Tracks,
    IReadOnlyCollection<DiscardedCampaign> DiscardedPromo,
    IReadOnlyCollection<string> ArbitrageConflicts);

public record Result(
    ResultStatus Status,
    PromoOutput PromoOutput,
    CampaignsProcessingInfo ProcessingInfo,
    IReadOnlyDictionary<string, bool> ValidationResults);

public record Command(
    Document Document,
    RequestInfo RequestInfo,
    IReadOnlyCollection<FacetMatch> FacetMatches,
    IReadOnlyCollection<FacetClassMatch> FacetClassMatches,
    ExternalData ExternalData) : IRequest<Result>;

/// <summary>
/// A campaign of campaigns.json; Check, when set, is DeliveryCheck or CustomerVerification.
/// </summary>
public record Campaign(Guid Id, string Code, Guid PublisherId, string Keyword, string Check);

/// <summary>
/// A campaign whose keyword an item's name holds is awarded on that position, and one that no item
/// names is discarded. A campaign with a check needs the check's result in ExternalData: while there
/// is none the check's status is returned, and a failed check discards the campaign. An accepted
/// document is locked in Redis until the conveyor unlocks it; one already locked throws.
/// </summary>
public sealed class CommandHandler(StubData data, IRedisDatabaseProvider redis) : IRequestHandler<Command, Result>
{
    public async Task<Result> Handle(Command request, CancellationToken cancellationToken)
    {
        var checks = request.ExternalData?.ValidationResults ?? new Dictionary<string, bool>();
        var awarded = new List<AwardedPromo>();
        var discarded = new List<DiscardedCampaign>();
        var results = new List<CampaignResult>();

        foreach (var campaign in data.Read<List<Campaign>>("campaigns.json").Where(x => x.PublisherId == request.RequestInfo.PublisherId))
        {
            var positions = request.Document.Items
                .Select((item, position) => (item, position))
                .Where(x => x.item.Name?.Contains(campaign.Keyword, StringComparison.OrdinalIgnoreCase) == true)
                .Select(x => x.position)
                .ToArray();

            string reason = null;
            if (positions.Length == 0)
            {
                reason = "NoMatchingPositions";
            }
            else if (campaign.Check is not null)
            {
                if (!checks.TryGetValue(campaign.Check, out var passed))
                {
                    return new Result(Enum.Parse<ResultStatus>(campaign.Check + "Required"), null, null, checks);
                }

                reason = passed ? null : campaign.Check + "Failed";
            }

            if (reason is not null)
            {
                discarded.Add(new DiscardedCampaign(campaign.Id, campaign.Code, [reason]));
                results.Add(new CampaignResult(campaign.Id, campaign.Code, null, [reason]));
                continue;
            }

            foreach (var position in positions)
            {
                awarded.Add(new AwardedPromo(campaign.Id, campaign.Code, position));
                results.Add(new CampaignResult(campaign.Id, campaign.Code, position, []));
            }
        }

        if (!await redis.GetDatabase().StringSetAsync(DocumentLocker.Key(request.Document.Id),
                request.RequestInfo.RequestId.ToString("N"), TimeSpan.FromHours(1), When.NotExists))
        {
            throw new LockedExeption($"Document {request.Document.Id} is locked");
        }

        return new Result(ResultStatus.Accepted, new PromoOutput(awarded, [], discarded, []),
            new CampaignsProcessingInfo(results), checks);
    }
}

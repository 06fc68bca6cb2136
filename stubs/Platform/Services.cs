// Stand-in for the other platform services that the conveyor calls (Platform.Retailers,
// Platform.Publishers, Platform.ReceiptRequests, Platform.ReceiptFullBodyReceiver): queries are
// answered from the Stubs:DataPath files, and commands meant for a service go out on the bus.
using Core.Contracts.Receipt;
using Core.RabbitMqTransport;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.ReceiptPipeline.Primitives;
using Platform.ReceiptPipeline.Primitives.Processing;
using Stubs;

namespace Platform.Retailers.Internal.Client
{
    public record RetailerGroup(Guid Id);

    /// <summary>
    /// A retailer of retailers.json.
    /// </summary>
    public record RetailerInfo(Guid Id, string Name, string[] Inns, string[] KktRegIds, IReadOnlyCollection<RetailerGroup> RetailerGroupsIds);

    public class GetByInnAndKktRequest
    {
        public string[] Inns { get; set; }

        public string[] KktRegIds { get; set; }
    }

    public class GetByNameRequest
    {
        public string Name { get; set; }
    }

    public class RetailersClient(StubData data)
    {
        public Task<RetailerInfo> GetByInnAndKktAsync(GetByInnAndKktRequest request, CancellationToken cancellationToken) =>
            Find(x => x.Inns?.Intersect(request.Inns).Any() == true && x.KktRegIds?.Intersect(request.KktRegIds).Any() == true,
                $"INN {string.Join(",", request.Inns)} and KKT {string.Join(",", request.KktRegIds)}");

        public Task<RetailerInfo> GetByRetailerNamesListAsync(GetByNameRequest request, CancellationToken cancellationToken) =>
            Find(x => string.Equals(x.Name, request.Name, StringComparison.OrdinalIgnoreCase), $"name {request.Name}");

        private Task<RetailerInfo> Find(Func<RetailerInfo, bool> match, string what) =>
            Task.FromResult(data.Read<List<RetailerInfo>>("retailers.json").FirstOrDefault(match)
                            ?? throw new Core.Exceptions.NotFoundException($"No retailer with {what}"));
    }
}

namespace Platform.Publishers.Contracts.PublishersConfigurations.GetProperties
{
    public record Query(Guid PublisherId, IReadOnlyCollection<string> Keys) : IRequest<IReadOnlyDictionary<string, string>>;

    /// <summary>
    /// The requested keys that publishers.json holds for the publisher.
    /// </summary>
    public sealed class QueryHandler(StubData data) : IRequestHandler<Query, IReadOnlyDictionary<string, string>>
    {
        public Task<IReadOnlyDictionary<string, string>> Handle(Query request, CancellationToken cancellationToken)
        {
            var settings = data.Read<Dictionary<Guid, Dictionary<string, string>>>("publishers.json")
                .GetValueOrDefault(request.PublisherId) ?? [];

            IReadOnlyDictionary<string, string> properties = settings
                .Where(x => request.Keys.Contains(x.Key))
                .ToDictionary(x => x.Key, x => x.Value);

            return Task.FromResult(properties);
        }
    }
}

namespace Platform.ReceiptRequests.Contracts.GetReceiptProcessingRequestContainerById
{
    public record Query(Guid Id) : IRequest<Response>;

    public class Response
    {
        public Guid Id { get; set; }

        public Guid ReceiptId { get; set; }

        public PublisherInfo Publisher { get; set; }

        public DateTimeOffset ReceivedAt { get; set; }

        public Guid? OriginalRequestId { get; set; }

        /// <summary>
        /// The stored request as JSON text.
        /// </summary>
        public string Container { get; set; }

        public ReceiptProcessingContainerVersion ContainerVersion { get; set; }
    }

    /// <summary>
    /// A stored request of requests.json, by id; its container may be written there as an object.
    /// </summary>
    public sealed class QueryHandler(StubData data) : IRequestHandler<Query, Response>
    {
        public Task<Response> Handle(Query request, CancellationToken cancellationToken)
        {
            var stored = data.Find<JObject>("requests.json", request.Id.ToString(), "Request");
            if (stored["container"] is JObject container)
            {
                stored["container"] = container.ToString(Formatting.None);
            }

            var response = stored.ToObject<Response>();
            response.Id = request.Id;
            return Task.FromResult(response);
        }
    }
}

namespace Platform.ReceiptRequests.Contracts.SaveReceiptProcessingResult
{
    public record Command(Container Container) : IRequest;

    public sealed class CommandHandler(Bus bus) : BusRequestHandler<Command>(bus);
}

namespace Platform.ReceiptFullBodyReceiver.Contracts.Pipeline.ProcessRequestId
{
    public record Command(Guid RequestId, IReadOnlyDictionary<string, bool> ValidationResults) : IRequest;

    public sealed class CommandHandler(Bus bus) : BusRequestHandler<Command>(bus);
}

namespace Platform.ReceiptFullBodyReceiver.Contracts.V4_1.DocumentRequests.Create
{
    public class DocumentSpecifier
    {
        public SpecifierType Type { get; set; }

        public string Specifier { get; set; }
    }

    public class AdditionalProperties
    {
        public string QrText { get; set; }

        public string DocumentSpecifier { get; set; }
    }

    public class PositionCampaigns
    {
        public int Position { get; set; }

        public string[] CampaignsCodes { get; set; }
    }

    public class Command
    {
        public string CustomerId { get; set; }

        public string ScanId { get; set; }

        public string Promo { get; set; }

        public DateTimeOffset ScannedAt { get; set; }

        public DocumentSpecifier DocumentSpecifier { get; set; }

        public AdditionalProperties AdditionalProperties { get; set; }

        public List<PositionCampaigns> PositionsToForceCampaigns { get; set; }

        public string CalculationReason { get; set; }
    }
}

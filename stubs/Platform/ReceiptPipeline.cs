// Stand-in for the maker's conveyor libraries (Platform.ReceiptPipeline.Primitives, .Audit.Contracts,
// .Locking, .Processing.Extensions): the processing container, the audit records and the document
// lock in Redis.
using Core.Contracts;
using Core.Contracts.Receipt;
using Core.RedisStorage;
using MediatR;
using Newtonsoft.Json.Linq;
using Platform.Receipts.Primitives.Documents;

namespace Platform.ReceiptPipeline.Primitives
{
    public enum SpecifierType
    {
        UniversalInline,
        Document = UniversalInline,
        RussianFnsInline,
        Receipt = RussianFnsInline,
        RussianFnsQr,
        Qr = RussianFnsQr,
        PromoCode
    }
}

namespace Platform.ReceiptPipeline.Primitives.Processing
{
    public class ReceiptRequest
    {
        public string CustomerId { get; set; }

        public string ScanId { get; set; }

        public string Promo { get; set; }

        public string QrText { get; set; }

        public string DocumentSpecifier { get; set; }

        public DateTimeOffset ScannedAt { get; set; }
    }

    public class ReceivingInfo
    {
        public Guid ReceiptId { get; set; }

        public Guid RequestId { get; set; }

        public DateTimeOffset ReceivedAt { get; set; }

        public Guid? OriginalRequestId { get; set; }
    }

    public class ProcessingInfo
    {
        public bool IsBodySourceTrusted { get; set; }

        public string BodyFetchedBy { get; set; }

        public List<Guid> PossibleCampaigns { get; set; }

        public IReadOnlyCollection<(int Position, Guid FacetId)> PositionsToFacets { get; set; }
    }

    public record AwardedPromo(Guid CampaignId, string CampaignCode, int Position);

    public record DiscardedCampaign(Guid CampaignId, string CampaignCode, IReadOnlyCollection<string> DeclineReasons);

    public class Container
    {
        public ReceiptProcessingContainerVersion Version { get; set; }

        public ReceiptRequest Request { get; set; }

        public Document Document { get; set; }

        public Receipt Receipt { get; set; }

        public PublisherInfo Publisher { get; set; }

        public ReceivingInfo ReceivingInfo { get; set; }

        public ProcessingInfo ProcessingInfo { get; set; }

        public (int Position, string[] CampaignsCodes)[] PositionsToForceCampaigns { get; set; }

        public string CalculationReason { get; set; }

        /// <summary>
        /// The results of external checks, by check name.
        /// </summary>
        public IReadOnlyDictionary<string, bool> ValidationResults { get; set; }

        public ReceiptProcessingStatus ReceiptStatus { get; set; }

        public Retailer Retailer { get; set; }

        public Guid[] RetailerGroupsIds { get; set; }

        public IReadOnlyCollection<AwardedPromo> Promo { get; set; }

        public IReadOnlyCollection<string> Tracks { get; set; }

        public IReadOnlyCollection<DiscardedCampaign> DiscardedPromo { get; set; }

        public IReadOnlyCollection<string> ArbitrageConflicts { get; set; }

        public (int Position, IdName Class)[] PositionsToClasses { get; set; }
    }
}

namespace Platform.ReceiptPipeline.Primitives.Audit
{
    public record PerformanceMetrics(TimeSpan Elapsed);
}

namespace Platform.ReceiptPipeline.Primitives.Audit.ProcessCampaigns
{
    public record CampaignInfo(Guid Id, string Code, int? Position, IReadOnlyCollection<string> DeclineReasons);

    public record ProcessingInfo(CampaignInfo[] Campaigns);
}

namespace Platform.ReceiptPipeline.Primitives.Audit.FacetsClasses
{
    public enum GtinStatus
    {
        NotProcessed,
        Found,
        NotFound
    }

    public record GtinSearchInfo(string Gtin, GtinStatus Status, string ErrorMessage);

    public record ClassSearchInfo(IdName Class, Products.FacetClassifier.Contracts.SatisfactionType SatisfactionType);

    public record FacetClassesMarkupInfo(int Position, string Name, GtinSearchInfo Gtin, ClassSearchInfo FirstClass,
        ClassSearchInfo SecondClass, IdName ExpertlyAssigned, IdName AutomaticPredicted, IdName Final);
}

namespace Platform.ReceiptPipeline.Audit.Contracts
{
    public enum EventType
    {
        Undefined,
        Info,
        ReceiptStage,
        RussianFnsInvalidReceiptData,
        RussianFnsError,
        RetailerSearch,
        ConveyorCheckFacets,
        ProcessFacetsClasses,
        ValidaitionResults,
        ProcessingCampaigns,
        ProcessingCampaignsStopped,
        ResultSaving,
        Failed,
        NotSupported,
        NotProcessed
    }

    public enum Status
    {
        Success,
        Succeeded,
        Error,
        Failed
    }

    public record AuditRecordInfo(string Name, JToken Value);
}

namespace Platform.ReceiptPipeline.Audit.Contracts.AuditRecordsSaveEvent
{
    public record AuditRecord(Guid RequestId, EventType EventType, Status Status, int? Level, AuditRecordInfo[] Info,
        DateTimeOffset CreatedAt);

    public record AuditRecordSaveEvent(IReadOnlyCollection<AuditRecord> AuditRecords) : INotification;
}

namespace Platform.ReceiptPipeline.Locking
{
    public interface IDocumentLocker
    {
        Task TryUnlockDocument(Guid documentId);
    }

    public sealed class DocumentLocker(IRedisDatabaseProvider redis) : IDocumentLocker
    {
        public static string Key(Guid documentId) => $"receiptPipeline.document.lock.{documentId:N}";

        public Task TryUnlockDocument(Guid documentId) => redis.GetDatabase().KeyDeleteAsync(Key(documentId));
    }
}

namespace Platform.ReceiptPipeline.Processing.Extensions
{
    public static class DocumentExtensions
    {
        public static Document AddRetailName(this Document document, string retailName) =>
            document with { RetailName = retailName };
    }
}

namespace Platform.ReceiptPipeline.Primitives.Processing
{
    /// <summary>
    /// Named by the conveyor's code; no member of it is used.
    /// </summary>
    public record ItemInfo;
}

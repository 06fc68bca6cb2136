/*
 * Collects the audit records for one request's pass through the pipeline and tracks an audit level
 * that is shared through PipelineLevelCache under the request id. Only one record is kept per
 * event type. SetRequestId must run before any audit or level call, because every record and cache
 * key uses RequestId. The level is read from the cache once and reused for later records.
 * SetConveyorBrake raises the level and stores it, and CompleteConveyor clears it.
 */
using Core.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.ReceiptPipeline.Audit.Contracts;
using AuditRecordsSaveEvent = Platform.ReceiptPipeline.Audit.Contracts.AuditRecordsSaveEvent;
using Platform.ReceiptPipeline.Conveyor.Exceptions;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline;

public class PipelineContext
{
    private readonly PipelineLevelCache _levelCache;
    /// <summary>
    /// Keyed by event type, so a later record of the same type replaces the earlier one.
    /// </summary>
    private readonly Dictionary<EventType, AuditRecordsSaveEvent.AuditRecord> _auditEvents = new();
    
    public List<ItemInfo> ItemsClasses { get; } = new();

    public PipelineContext(PipelineLevelCache levelCache)
    {
        _levelCache = levelCache;
    }

    private int? Level { get; set; }

    private Guid RequestId { get; set; }

    public IReadOnlyCollection<AuditRecordsSaveEvent.AuditRecord> AuditRecords => _auditEvents.Values;

    public void SetRequestId(Guid requestId)
    {
        RequestId = requestId;
    }

    public void SetItemsClasses(IEnumerable<ItemInfo> items)
    {
        ItemsClasses.AddRange(items);
    }

    public async Task AddAuditEvent(EventType eventType,
        Status status, params AuditRecordInfo[] info)
    {
        // Loaded on the first record only. A missing cache entry gives level 0.
        Level ??= await _levelCache.GetAuditLevel(RequestId);

        var auditEvent = new AuditRecordsSaveEvent.AuditRecord(RequestId, eventType,
            status, Level, info, DateTimeOffset.UtcNow);

        if (_auditEvents.ContainsKey(eventType))
        {
            _auditEvents[eventType] = auditEvent;
        }
        else
        {
            _auditEvents.Add(eventType, auditEvent);
        }
    }

    public async Task AddExceptionEvent(Exception exception, EventType eventType = EventType.Undefined)
    {
        // Break exceptions add no record at all.
        if (exception is PipelineBreakException)
        {
            return;
        }
        
        var infos = new List<AuditRecordInfo>(4)
        {
            new("ExceptionType", exception.GetType().ToString()),
            new("Message", exception.Message)
        };

        if (exception is NotValidException notValidException)
        {
            infos.Add(new AuditRecordInfo("Errors", JsonConvert.SerializeObject(notValidException.Errors)));
        }

        // A null stack trace is stored as an empty string.
        infos.Add(new AuditRecordInfo("StackTrace", exception.StackTrace ?? string.Empty));

        await AddAuditEvent(eventType, Status.Failed, infos.ToArray());
    }

    public async Task SetConveyorBrake()
    {
        var level = await _levelCache.GetAuditLevel(RequestId);

        // Example: a stored level of 2 becomes 3, and later records in this context carry 3.
        Level = level + 1;

        await _levelCache.SetAuditLevel(RequestId, Level.Value);
    }

    public async Task CompleteConveyor()
    {
        // Reset so that the next record reloads the level, which reads 0 once the key is deleted.
        Level = null;

        await _levelCache.DeleteAuditLevel(RequestId);
    }
}

/*
 * Stores an integer audit level per request in Redis, under a key formatted from the request id.
 * It offers read, write with a 30-day expiry, and delete.
 */
using Core.RedisStorage;
using StackExchange.Redis;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline;

public sealed class PipelineLevelCache
{
    private const string CacheKey = "receiptPipeline.audit.level.{0}";
    private readonly IDatabase _database;

    public PipelineLevelCache(IRedisDatabaseProvider cache)
    {
        _database = cache.GetDatabase();
    }

    public async Task<int> GetAuditLevel(Guid requestId)
    {
        var result = await _database.StringGetAsync(string.Format(CacheKey, requestId));

        // A missing key counts as level 0.
        if (result.HasValue == false)
        {
            return 0;
        }

        // The stored text is parsed with int.Parse, which throws if the value is not an integer.
        return int.Parse(result.ToString());
    }

    public Task SetAuditLevel(Guid requestId, int level)
    {
        return _database.StringSetAsync(string.Format(CacheKey, requestId), level, TimeSpan.FromDays(30));
    }

    public Task DeleteAuditLevel(Guid requestId)
    {
        return _database.KeyDeleteAsync(string.Format(CacheKey, requestId));
    }
}

// Stand-in for the maker's Core.RedisStorage: hands on to StackExchange.Redis, connected to the
// setting Redis:Configuration (localhost:6379).
using Microsoft.Extensions.Configuration;
using StackExchange.Redis;

namespace Core.RedisStorage;

public interface IRedisDatabaseProvider
{
    IDatabase GetDatabase();
}

public sealed class RedisDatabaseProvider(IConfiguration configuration) : IRedisDatabaseProvider
{
    private readonly Lazy<ConnectionMultiplexer> _connection =
        new(() => ConnectionMultiplexer.Connect(configuration["Redis:Configuration"] ?? "localhost:6379"));

    public IDatabase GetDatabase() => _connection.Value.GetDatabase();
}

// Stand-in plumbing: the other services' answers are read from JSON files in the folder that the
// setting Stubs:DataPath names, one file a service, read on each call.
using Core.RabbitMqTransport;
using Core.RedisStorage;
using Google.Cloud.BigQuery.V2;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Platform.Products.App.Client;
using Platform.ReceiptPipeline.Locking;
using Platform.Retailers.Internal.Client;

namespace Stubs;

public sealed class StubData(IConfiguration configuration)
{
    public static readonly JsonSerializerSettings Settings = new() { DateParseHandling = DateParseHandling.None };

    public string DataPath { get; } = configuration["Stubs:DataPath"] ?? "stubs/data";

    /// <summary>
    /// A missing file reads as no data at all.
    /// </summary>
    public T Read<T>(string file) where T : new()
    {
        var path = Path.Combine(DataPath, file);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Settings) ?? new T() : new T();
    }

    public TValue Find<TValue>(string file, string key, string what) =>
        Read<Dictionary<string, TValue>>(file).TryGetValue(key, out var value)
            ? value
            : throw new Core.Exceptions.NotFoundException($"{what} {key} not found in {file}");
}

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddStandIns(this IServiceCollection services) => services
        .AddSingleton<StubData>()
        .AddSingleton<Bus>()
        .AddTransient<IMediator, BusMediator>()
        .AddTransient(typeof(IBusPublisher<>), typeof(BusPublisher<>))
        .AddSingleton<IRedisDatabaseProvider, RedisDatabaseProvider>()
        .AddSingleton<IDocumentLocker, DocumentLocker>()
        .AddSingleton<BigQueryClient>()
        .AddSingleton<RetailersClient>()
        .AddSingleton<ReceiptProcessingClient>();
}

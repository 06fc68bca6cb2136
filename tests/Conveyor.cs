/*
 * Wires the conveyor for one test from appsettings.json plus the test's own settings, with
 * Stubs:DataPath on a new temporary folder. With and WithRussianReceipt write JSON files into that
 * folder, and StubData reads them on every call, so a file written between two sends already
 * answers the second. Send puts one message on the Bus as a JSON line naming its type and returns
 * the JSON lines that reached the captured output during that run; Messages then searches them by
 * type name. Rows and Level read what a run left in the folder's BigQuery files and in Redis, and
 * Dispose drops the provider and the folder.
 */
using Core.RabbitMqTransport;
using Core.RedisStorage;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline;
using StackExchange.Redis;

namespace Platform.ReceiptPipeline.Conveyor.Tests;

/// <summary>
/// The conveyor as the program wires it, on a data folder of the test's own and the local Redis.
/// </summary>
public sealed class Conveyor : IDisposable
{
    /// <summary>
    /// Holds the same credentials as the receipt that WithRussianReceipt stores: t=20261201T0930 is
    /// 2026-12-01 09:30 with no seconds, s=185.50 is the total, i=1001 and fp=1234567801 are the
    /// document number and sign, and n=1 is the operation type. The tax service knows this text
    /// only once a tax-service.json entry is keyed by it.
    /// </summary>
    public const string QrText = "t=20261201T0930&s=185.50&fn=9960440300000001&i=1001&fp=1234567801&n=1";

    /// <summary>
    /// Tests pair this text with UzbekQrInfo in a tax-service.json entry keyed by it; the
    /// GetDocumentInfo handler returns that qrInfo when it finds the entry, and only otherwise
    /// reads the text as a Russian receipt's.
    /// </summary>
    public const string UzbekQrText = "https://ofd.soliq.uz/check?t=UZ170703100001&r=4411&c=20261213173000&s=331122334455";

    /// <summary>
    /// What the tax service tells of UzbekQrText, in the shape of GetDocumentInfo.Response.
    /// </summary>
    public static readonly object UzbekQrInfo = new
    {
        qrType = "Uzbekistan", localization = new { localityId = 860, languageId = 1091 },
        requisites = new { createdAt = "2026-12-13T17:30:00+05:00", total = 15000m }, currency = "UZS"
    };

    /// <summary>
    /// Collects output for the whole life of the conveyor and is never cleared, so Send notes its
    /// length before a run and parses only what was added after.
    /// </summary>
    private readonly StringWriter _output = new();

    /// <param name="settings">Key=Value, where {publisher} stands for PublisherId.</param>
    public Conveyor(Action<IServiceCollection>? configure = null, params string[] settings)
    {
        // Each setting is split at its first '=', so a value may itself hold '='; a setting with
        // no '=', or a key given twice (Stubs:DataPath included), makes this throw. The in-memory
        // source comes after appsettings.json, so its keys win. DataPath and PublisherId already
        // hold their values here because property initializers run before the constructor body.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(settings.Append("Stubs:DataPath=" + DataPath)
                .Select(x => x.Replace("{publisher}", PublisherId.ToString()).Split('=', 2)).ToDictionary(x => x[0], x => (string?)x[1]))
            .Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration).AddConveyor(configuration);
        // Runs after AddConveyor, so a test can register a replacement service; the built-in
        // container resolves the last registration of a type.
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        Services.GetRequiredService<Bus>().Output = _output;
    }

    /// <summary>
    /// A new, uniquely named folder for each instance, so parallel tests never share data files.
    /// </summary>
    public string DataPath { get; } = Directory.CreateTempSubdirectory("conveyor").FullName;

    public ServiceProvider Services { get; }

    public IDatabase Redis => Services.GetRequiredService<IRedisDatabaseProvider>().GetDatabase();

    public Guid RequestId { get; } = Guid.NewGuid();

    public Guid ReceiptId { get; } = Guid.NewGuid();

    public Guid PublisherId { get; } = Guid.NewGuid();

    public Conveyor With(string file, object content)
    {
        // Replaces the whole file, so a second With of the same file drops what the first one
        // wrote.
        File.WriteAllText(Path.Combine(DataPath, file), JsonConvert.SerializeObject(content));
        return this;
    }

    /// <summary>
    /// A stored Russian receipt of two items at a known retailer, requested by RequestId, and the
    /// publisher's campaigns: milk is awarded, coffee discarded, and bread needs the given check.
    /// </summary>
    public Conveyor WithRussianReceipt(object specifier, string version = "_4_1", string? breadCheck = null)
    {
        var publisher = new { id = PublisherId, name = "Publisher" };
        // The retailer's INN and KKT equal the receipt's userInn and kktRegId, so a lookup by INN
        // and KKT finds Corner Shop. The items add up to the credentials' total: milk 95.50 plus
        // bread 2 × 45 = 90 gives 185.50. Bread has no gtin, so its document item gets empty
        // properties. Without breadCheck the BREAD campaign belongs to Guid.Empty rather than to
        // this publisher.
        return With("requests.json", new Dictionary<Guid, object>
            {
                [RequestId] = new
                {
                    receiptId = ReceiptId, publisher, receivedAt = DateTimeOffset.UtcNow, containerVersion = version,
                    container = new { customerId = "customer", scanId = "scan", documentSpecifier = specifier }
                }
            })
            .With("russian-receipts.json", new Dictionary<Guid, object>
            {
                [ReceiptId] = new
                {
                    credentials = new
                    {
                        dateTime = "2026-12-01T09:30:00", totalSum = 185.50m, fiscalDriveNumber = "9960440300000001",
                        fiscalDocumentNumber = 1001, fiscalSign = 1234567801, operationType = 1
                    },
                    userInn = "7701234567", kktRegId = "0000000001012345",
                    items = new object[]
                    {
                        new { name = "Milk 1L", price = 95.50m, quantity = 1, sum = 95.50m, gtin = "04601234567890" },
                        new { name = "Bread", price = 45m, quantity = 2, sum = 90m }
                    }
                }
            })
            .With("retailers.json", new[] { new { id = Guid.NewGuid(), name = "Corner Shop", inns = new[] { "7701234567" }, kktRegIds = new[] { "0000000001012345" } } })
            .With("classes.json", new[] { new { id = Guid.NewGuid(), name = "Dairy", keyword = "milk" } })
            .With("campaigns.json", new object[]
            {
                new { id = Guid.NewGuid(), code = "MILK", publisherId = PublisherId, keyword = "milk" },
                new { id = Guid.NewGuid(), code = "COFFEE", publisherId = PublisherId, keyword = "coffee" },
                new { id = Guid.NewGuid(), code = "BREAD", publisherId = breadCheck is null ? Guid.Empty : PublisherId, keyword = "bread", check = breadCheck }
            });
    }

    /// <summary>
    /// Runs one message through the bus and returns what it sent.
    /// </summary>
    public async Task<JObject[]> Send<T>(object body)
    {
        var start = _output.GetStringBuilder().Length;
        var line = JsonConvert.SerializeObject(new { type = typeof(T).FullName, body });
        await Services.GetRequiredService<Bus>().Run(new StringReader(line));

        // Every new line must be one JSON object; the empty piece after the last newline is
        // dropped, and a line that is not JSON makes JObject.Parse throw.
        return _output.ToString()[start..].Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToArray();
    }

    public Task<JObject[]> Receive<T>(object? externalData = null) => Send<T>(new { requestId = RequestId, externalData });

    /// <summary>
    /// Sends a request in a fresh scope whose pipeline context is on RequestId.
    /// </summary>
    public async Task<TResponse> Mediate<TResponse>(IRequest<TResponse> request)
    {
        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<PipelineContext>().SetRequestId(RequestId);
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    public JObject[] Rows(string table)
    {
        var path = Path.Combine(DataPath, "bigquery", $"receipt_pipeline.{table}.jsonl");
        return File.Exists(path) ? File.ReadAllLines(path).Select(JObject.Parse).ToArray() : [];
    }

    public int? Level()
    {
        var level = Redis.StringGet($"receiptPipeline.audit.level.{RequestId}");
        return level.HasValue ? (int)level : null;
    }

    public void Dispose()
    {
        Services.Dispose();
        Directory.Delete(DataPath, true);
    }
}

public static class Messages
{
    /// <summary>
    /// Single throws when no message, or more than one, has a type ending in a dot followed by the
    /// name, so names such as TemporaryNotFound.Event can include their enclosing part.
    /// </summary>
    public static JObject Message(this JObject[] messages, string typeName) =>
        messages.Single(x => ((string)x["type"]!).EndsWith("." + typeName));

    /// <summary>
    /// Reads the records from whichever message came last in the run.
    /// </summary>
    public static JToken Audit(this JObject[] messages) => messages.Last()["body"]!["AuditRecords"]!;
}

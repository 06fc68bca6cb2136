/*
 * Each test builds its own Conveyor, so ids, the data folder and the files are fresh. A test
 * writes the files its job reads, sends one or more messages through the Bus, and checks what was
 * sent, the BigQuery rows and the Redis audit level. Tests that send several messages reuse one
 * Conveyor, so the Redis level and the files written so far carry over from one send to the next.
 */
using Newtonsoft.Json.Linq;
using Platform.ReceiptPipeline.Conveyor.Events;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.SetDocument.FromFns.TryGetReceipt;
using Platform.ReceiptPipeline.Locking;
using Xunit;
using WriteInvalidRequest = Platform.ReceiptPipeline.Conveyor.Contracts.ProcessPipeline.WriteResult.WriteInvalidRequest.Command;

namespace Platform.ReceiptPipeline.Conveyor.Tests;

/// <summary>
/// Each job of the conveyor from its message to what it sends and writes.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task RussianReceiptIsProcessedAndWritten()
    {
        // {publisher} becomes this conveyor's PublisherId, so the DeniedInnsForPublisher entry at
        // index 1 names the very publisher whose receipt is sent, and the receipt is still
        // processed and written.
        using var conveyor = new Conveyor(null, "DeniedInnsForPublisher:1:PublisherId={publisher}").WithRussianReceipt(new { type = "RussianFnsInline" });

        var messages = await conveyor.Receive<Events.RussianFnsReceived.Event>();

        var result = messages.Message("SendResultEvent")["body"]!;
        Assert.Equal("Corner Shop", (string)result["Retailer"]!["Name"]!);
        Assert.Equal("MILK", (string)result["Promo"]!.Single()["CampaignCode"]!);
        // COFFEE matches neither item, and BREAD is not among this publisher's campaigns because
        // its publisherId is Guid.Empty, so the single discarded promo is COFFEE.
        Assert.Equal("NoMatchingPositions", (string)result["DiscardedPromo"]!.Single()["DeclineReasons"]!.Single()!);
        messages.Message("PlatformWriteEvent");
        Assert.All(messages.Audit(), record => Assert.Equal(conveyor.RequestId, (Guid)record["RequestId"]!));
        Assert.Single(conveyor.Rows("document_processing_results"));
        Assert.Equal(["milk 1l", "bread"], conveyor.Rows("document_processing_result_items").Select(x => (string)x["name"]!));
        // Milk is the receipt's first item, hence position 0.
        Assert.Equal(0, (int)conveyor.Rows("processing_result_promo").Single()["position"]!);
        Assert.Single(conveyor.Rows("processing_result_discarded_campaigns"));
        Assert.Null(conveyor.Level());
    }

    [Fact]
    public async Task UniversalReceiptIsProcessedWithRetailerByName()
    {
        // retailers.json is rewritten with one retailer that has no INNs or KKTs, so only a lookup
        // by name can find it.
        using var conveyor = new Conveyor().WithRussianReceipt(new { type = "UniversalInline" })
            .With("retailers.json", new[] { new { id = Guid.NewGuid(), name = "Market" } });
        // This is a separate statement because the data needs the conveyor's ReceiptId. The
        // document is keyed by it, and the GetById handler sets the document's Id to the key asked
        // for, so the Id asserted below shows which document was used.
        conveyor.With("universal-documents.json", new Dictionary<Guid, object>
        {
            [conveyor.ReceiptId] = new
            {
                type = "Universal", localization = new { localityId = 398, languageId = 1087 }, currency = "RUB", total = 10m,
                items = new[] { new { name = "Milk", price = 10m, total = 10m, properties = new { } } },
                properties = new { retailName = " market " }
            }
        });

        var messages = await conveyor.Receive<Events.UniversalReceived.Event>();

        var result = messages.Message("SendResultEvent")["body"]!;
        Assert.Equal(conveyor.ReceiptId, (Guid)result["Document"]!["Id"]!);
        // The retailer lookup compares names ignoring case but not spaces, so ' market ' finds
        // Market only if it is trimmed first.
        Assert.Equal("Market", (string)result["Retailer"]!["Name"]!);
        Assert.Equal("MILK", (string)result["Promo"]!.Single()["CampaignCode"]!);
    }

    [Fact]
    public async Task UzbekistanReceiptOfVersion40IsTheProvidersDocumentFoundByQrText()
    {
        using var conveyor = new Conveyor().WithRussianReceipt(new { type = 6, specifier = Conveyor.UzbekQrText }, "_4_0");
        var documentId = Guid.NewGuid();
        // The entry names a document by documentId, so GetDocument fetches it from
        // universal-documents.json, and its qrInfo is what GetDocumentInfo returns for this text.
        conveyor.With("tax-service.json", new Dictionary<string, object> { [Conveyor.UzbekQrText] = new { status = "Succeeded", documentId, qrInfo = Conveyor.UzbekQrInfo } })
            .With("universal-documents.json", new Dictionary<Guid, object>
            {
                [documentId] = new
                {
                    type = "OtherProvider", localization = new { localityId = 860, languageId = 1091 }, currency = "UZS", total = 15000m,
                    items = new[] { new { name = "Milk", price = 15000m, total = 15000m, properties = new { } } }, properties = new { }
                }
            });

        var messages = await conveyor.Receive<Events.UzbekistanFnsReceived.Event>();

        var result = messages.Message("SendResultEvent")["body"]!;
        Assert.Equal(documentId, (Guid)result["Document"]!["Id"]!);
        Assert.Equal(JTokenType.Null, result["Retailer"]!.Type);
        Assert.Equal("MILK", (string)result["Promo"]!.Single()["CampaignCode"]!);
        Assert.Contains(messages.Audit(), x => (int)x["EventType"]! == (int)Audit.Contracts.EventType.RussianFnsInvalidReceiptData);
    }

    [Fact]
    public async Task CampaignWaitsForExternalCheckThenDiscardsOnFailureAndLocksTheDocument()
    {
        // With breadCheck set, the BREAD campaign belongs to this publisher and needs the
        // CustomerVerification check.
        using var conveyor = new Conveyor().WithRussianReceipt(new { type = "RussianFnsInline" }, breadCheck: "CustomerVerification");

        var stopped = await conveyor.Receive<Events.RussianFnsReceived.Event>();
        Assert.Equal("russkiy-standart-card", (string)stopped.Message("ExternalValidationRequiredEvent")["routingKey"]!);
        Assert.Equal(1, conveyor.Level());

        var checkedResult = await conveyor.Receive<Events.RussianFnsReceived.Event>(new { validationResults = new { CustomerVerification = false } });
        var result = checkedResult.Message("SendResultEvent")["body"]!;
        Assert.Contains(result["DiscardedPromo"]!, x => (string)x["CampaignCode"]! == "BREAD" && (string)x["DeclineReasons"]![0]! == "CustomerVerificationFailed");
        Assert.Null(conveyor.Level());

        // This is a third message for the same request, this time with a passing check; the
        // earlier run left the document locked, so this message is answered with the locked event.
        var locked = await conveyor.Receive<Events.RussianFnsReceived.Event>(new { validationResults = new { CustomerVerification = true } });
        Assert.Equal(conveyor.RequestId, (Guid)locked.Message("ReceiptPipelineLockedEvent")["body"]!["RequestId"]!);
    }

    [Fact]
    public async Task ReceiptNotFoundYetIsSentBackForRetryUntilMaximumTriesThenFoundIsProcessedAgain()
    {
        // MaximumTries is 3 and the event has already been tried twice: one not-found round brings
        // the count to 3, and the round after that stops retrying.
        using var conveyor = new Conveyor(null, "TryGetReceipt:MaximumTries=3");
        object Event(string qrText) => new
        {
            container = new { request = new { qrText }, publisher = new { id = conveyor.PublisherId }, receivingInfo = new { requestId = conveyor.RequestId } },
            initiallyProcessedAt = DateTimeOffset.UtcNow,
            triedToProcessTimes = 2
        };

        // No tax-service.json exists yet, and StubData reads a missing file as no entries, so the
        // QR text is NotFound.
        var notFound = await conveyor.Send<Event>(Event(Conveyor.QrText));

        var retry = notFound.Message("TemporaryNotFound.Event")["body"]!;
        Assert.Equal(3, (int)retry["TriedToProcessTimes"]!);
        var lastTry = await conveyor.Send<ProcessPipeline.SetDocument.FromFns.TryGetReceipt.TemporaryNotFound.Event>(retry);
        // At the maximum the receipt is no longer sent back for retry but answered with status
        // Pending.
        Assert.Equal("Pending", Enum.GetName((Core.Contracts.Receipt.ReceiptProcessingStatus)(int)lastTry.Message("SendResultEvent")["body"]!["ReceiptStatus"]!));

        // The entry has only a status and neither receiptId nor documentId, so GetDocument answers
        // Succeeded with no document.
        conveyor.With("tax-service.json", new Dictionary<string, object> { [Conveyor.QrText] = new { status = "Succeeded" } });
        // The same event, tried twice, now finds the receipt and passes the request on as a
        // ProcessRequestId command, which its handler sends out on the bus.
        var found = await conveyor.Send<Event>(Event(Conveyor.QrText));

        Assert.Equal(conveyor.RequestId, (Guid)found.Message("ProcessRequestId.Command")["body"]!["RequestId"]!);
    }

    [Fact]
    public async Task InvalidRequestIsWrittenAsBadImage()
    {
        using var conveyor = new Conveyor();

        var messages = await conveyor.Send<WriteInvalidRequest>(new
        {
            publisher = new { id = conveyor.PublisherId }, receivingInfo = new { requestId = conveyor.RequestId }, request = new { scanId = "scan" }
        });

        Assert.Equal((int)Core.Contracts.Receipt.ReceiptProcessingStatus.BadImage, (int)messages.Message("SendResultEvent")["body"]!["ReceiptStatus"]!);
        Assert.Equal("scan", (string)messages.Message("PlatformWriteEvent")["body"]!["Container"]!["Request"]!["ScanId"]!);
    }

    [Fact]
    public async Task WrittenResultIsSavedAndTheDocumentUnlocked()
    {
        using var conveyor = new Conveyor();
        var documentId = Guid.NewGuid();
        // A lock is held for the document before the event arrives, and writing the result must
        // release it.
        await conveyor.Redis.StringSetAsync(DocumentLocker.Key(documentId), "held");

        var messages = await conveyor.Send<ProcessPipeline.WriteResult.ToPlatform.Event>(new
        {
            container = new { receivingInfo = new { requestId = conveyor.RequestId }, document = new { id = documentId } }
        });

        Assert.False(await conveyor.Redis.KeyExistsAsync(DocumentLocker.Key(documentId)));
        Assert.Equal(documentId, (Guid)messages.Message("SaveReceiptProcessingResult.Command")["body"]!["Container"]!["Document"]!["Id"]!);
        Assert.Equal((int)Audit.Contracts.Status.Success, (int)messages.Audit().Single()["Status"]!);
    }
}

/*
 * Tests for receipt-pipeline rules, each run against its own disposable Conveyor test harness. A
 * test either feeds a receipt or event through the conveyor or sends one query or command through
 * the mediator. It then reads what came out: the emitted messages as JSON tokens, their audit
 * records, the brake level from Level(), or exported table rows. Configuration is passed as
 * colon-path key=value strings, and JSON fixtures are swapped in with With(); the first
 * constructor argument is an optional service-registration callback.
 */
using Core.Contracts.Receipt;
using Core.Exceptions;
using FluentValidation.Results;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.ReceiptPipeline.Audit.Contracts;
using Platform.ReceiptPipeline.Conveyor.Exceptions;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline;
using Platform.ReceiptPipeline.Primitives;
using Platform.ReceiptPipeline.Primitives.Processing;
using Platform.Receipts.Primitives.Documents;
using Xunit;
using V4_0SpecifierType = Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetUniversalContainer.V4_0SpecifierType;
using Command = Platform.Campaigns.Contracts.ProcessCampaigns.Command;
using Result = Platform.Campaigns.Contracts.ProcessCampaigns.Result;
using QrValidation = Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult;
using Type = Platform.Receipts.Primitives.Documents.Type;

namespace Platform.ReceiptPipeline.Conveyor.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public async Task UnknownSpecifierFailsWithAFailedAuditRecord()
    {
        // A PromoCode specifier on the Russian receipt path is expected to be unsupported, so the
        // first message out must be the unhandled-exception event.
        using var conveyor = new Conveyor().WithRussianReceipt(new { type = "PromoCode" });

        var messages = await conveyor.Receive<Events.RussianFnsReceived.Event>();

        Assert.EndsWith("ReceiptUnhandledExceptionEvent", (string)messages[0]["type"]!);
        // Single demands exactly one Failed record; statuses are compared as ints because they
        // come back as JSON numbers.
        var failed = messages.Audit().Single(x => (int)x["Status"]! == (int)Status.Failed);
        // The failed record's Info entries carry the thrown exception's full type name, here
        // ArgumentOutOfRangeException.
        Assert.Contains(failed["Info"]!, x => (string)x["Value"]! == typeof(ArgumentOutOfRangeException).FullName);
    }

    /// <summary>
    /// Each row maps a tax-service status to an outcome: Failed gives NotFoundEvent, Incomplete and
    /// a brake at level 1, while InvalidReceiptData gives SendResultEvent, NotRetrieved and no
    /// brake.
    /// </summary>
    [Theory]
    [InlineData("Failed", Type.RussianFns, "RUB", "NotFoundEvent", ReceiptProcessingStatus.Incomplete, 1)]
    [InlineData("InvalidReceiptData", Type.RussianFns, "RUB", "SendResultEvent", ReceiptProcessingStatus.NotRetrieved, null)]
    [InlineData("Failed", Type.OtherProvider, "UZS", "NotFoundEvent", ReceiptProcessingStatus.Incomplete, 1)]
    public async Task TaxServiceAnswerBrakesOrWritesAPlaceholder(string status, Type type, string currency, string message, ReceiptProcessingStatus receiptStatus, int? level)
    {
        // The OtherProvider row uses the Uzbek QR text, and its expected currency is UZS instead
        // of RUB.
        var qrText = type == Type.OtherProvider ? Conveyor.UzbekQrText : Conveyor.QrText;
        using var conveyor = new Conveyor().WithRussianReceipt(new { type = "RussianFnsQr", specifier = qrText });
        // The tax-service fixture is keyed by QR text, so only this receipt's lookup gets the
        // row's status; qrInfo is filled only for the Uzbek case.
        conveyor.With("tax-service.json", new Dictionary<string, object?>
        {
            [qrText] = new { status, qrInfo = type == Type.OtherProvider ? Conveyor.UzbekQrInfo : null }
        });

        var messages = await conveyor.Receive<Events.RussianFnsReceived.Event>();

        Assert.EndsWith(message, (string)messages[0]["type"]!);
        // The recursive path "$..ReceiptStatus" finds the status wherever it is nested in the
        // message.
        Assert.Equal((int)receiptStatus, (int)messages[0].SelectTokens("$..ReceiptStatus").First());
        var document = messages[0].SelectTokens("$..Document").First();
        Assert.Equal((int)type, (int)document["Type"]!);
        Assert.Equal(currency, (string)document["Currency"]!);
        // In every row the written document is a placeholder of the right type and currency with
        // no items.
        Assert.Empty(document["Items"]!);
        // Level() is null when no brake is set, as the PipelineContext test shows after
        // CompleteConveyor.
        Assert.Equal(level, conveyor.Level());
    }

    /// <summary>
    /// Each row pairs a publisher currency setting with a denied-INN entry; both must end in
    /// BadImage with an empty promo list.
    /// </summary>
    [Theory]
    [InlineData("USD", "none")]
    [InlineData("", "7701234567")]
    public async Task ValidationFailureWritesBadImage(string currency, string deniedInn)
    {
        using var conveyor = new Conveyor(null, "DeniedInnsForPublisher:0:PublisherId={publisher}", "DeniedInnsForPublisher:0:DeniedInns:0=" + deniedInn)
            .WithRussianReceipt(new { type = "RussianFnsInline" });
        // The publishers fixture is keyed by this conveyor's publisher id and sets its document
        // currency, an empty string in the second row.
        conveyor.With("publishers.json", new Dictionary<Guid, object> { [conveyor.PublisherId] = new Dictionary<string, string> { ["publisherSettings.documentCurrency"] = currency } });

        var messages = await conveyor.Receive<Events.RussianFnsReceived.Event>();

        Assert.Equal((int)ReceiptProcessingStatus.BadImage, (int)messages.Message("SendResultEvent")["body"]!["ReceiptStatus"]!);
        Assert.Empty(messages.Message("SendResultEvent")["body"]!["Promo"]!);
    }

    /// <summary>
    /// The rows show the rule by contrast: rows 1 and 5 share a text and differ only in whether the
    /// publisher is listed, and rows 2 and 3 differ only in fp, 1234567801 passing where 9 fails.
    /// </summary>
    [Theory]
    [InlineData("t=20261201T0930&s=185.50&fn=9960440300000001&i=1001&fp=9&n=1", true, true)]
    [InlineData("t=20261201T0931&s=185.50&fn=9960440300000001&i=1001&fp=1234567801&n=1", true, true)]
    [InlineData("t=20261201T0931&s=185.50&fn=9960440300000001&i=1001&fp=9&n=1", true, false)]
    [InlineData("t=20261201T0930&s=185.00&fn=9960440300000001&i=1001&fp=1234567801&n=1", true, false)]
    [InlineData("t=20261201T0930&s=185.50&fn=9960440300000001&i=1001&fp=9&n=1", false, false)]
    public async Task RussianQrRuleComparesTheDocumentWithItsQrText(string qrText, bool listedPublisher, bool isValid)
    {
        // The listed flag puts either the {publisher} placeholder or Guid.Empty into the publisher
        // list.
        using var conveyor = new Conveyor(null, "GetRussianQrValidationResult:PublishersIds:0=" + (listedPublisher ? "{publisher}" : Guid.Empty));
        // The document comes from the faulty-receipt factory over the harness's own QR text, so
        // the compared fields come from that text alone.
        var document = Document.FromFaultyRussianFnsReceipt(new Receipt(ReceiptCredentials.FromQrString(Conveyor.QrText)));

        // The query goes straight through the mediator, so no conveyor messages are involved.
        var result = await conveyor.Mediate(new QrValidation.Query(conveyor.PublisherId, qrText, document));

        Assert.Equal(isValid, result.IsValid);
    }

    /// <summary>
    /// In every row the campaign audit record ends with Error, nothing is Failed, and no
    /// SendResultEvent is sent; only DeliveryCheckRequired routes elsewhere and sets a brake.
    /// </summary>
    [Theory]
    [InlineData("DeliveryCheckRequired", "ExternalValidationRequiredEvent", "perek-customer-card", 1)]
    [InlineData("Declined", "AuditRecordSaveEvent", null, null)]
    [InlineData("NotValid", "ReceiptUnhandledExceptionEvent", null, null)]
    [InlineData("Other", "ReceiptUnhandledExceptionEvent", null, null)]
    public async Task CampaignOutcomeDecidesWhatTheConveyorSends(string outcome, string message, string? routingKey, int? level)
    {
        // Engine is registered as the campaign Command handler so that each row forces its
        // outcome.
        using var conveyor = new Conveyor(services => services.AddTransient<IRequestHandler<Command, Result>>(_ => new Engine(outcome)))
            .WithRussianReceipt(new { type = "RussianFnsInline" });

        var messages = await conveyor.Receive<Events.RussianFnsReceived.Event>();

        Assert.EndsWith(message, (string)messages[0]["type"]!);
        Assert.Equal(routingKey, (string?)messages[0]["routingKey"]);
        Assert.Equal(level, conveyor.Level());
        // The type is matched by suffix, as elsewhere in these tests.
        Assert.DoesNotContain(messages, x => ((string)x["type"]!).EndsWith("SendResultEvent"));
        var audit = messages.Audit();
        Assert.Equal((int)Status.Error, (int)audit.Single(x => (int)x["EventType"]! == (int)EventType.ProcessingCampaigns)["Status"]!);
        Assert.DoesNotContain(audit, x => (int)x["Status"]! == (int)Status.Failed);
    }

    private sealed class Engine(string outcome) : IRequestHandler<Command, Result>
    {
        /// <summary>
        /// NotValid and Other throw synchronously inside Handle instead of returning a faulted
        /// task; any other outcome must be a ResultStatus name, since Enum.Parse throws on an
        /// unknown one.
        /// </summary>
        public Task<Result> Handle(Command request, CancellationToken cancellationToken) => outcome switch
        {
            "NotValid" => throw new NotValidException([new ValidationFailure("Document", "invalid")]),
            "Other" => throw new TimeoutException("engine"),
            _ => Task.FromResult(new Result(Enum.Parse<ResultStatus>(outcome), null!, null!, null!))
        };
    }

    [Fact]
    public async Task PipelineContextKeepsOneRecordPerTypeAndCountsBrakes()
    {
        using var conveyor = new Conveyor();
        // The context is resolved from its own scope and given the conveyor's request id before
        // any event is added.
        using var scope = conveyor.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<PipelineContext>();
        context.SetRequestId(conveyor.RequestId);

        await context.AddAuditEvent(EventType.Info, Status.Success);
        await context.AddAuditEvent(EventType.Info, Status.Error);
        await context.AddExceptionEvent(new PipelineBreakException("stop"));
        // Three calls leave one record: the second audit event for Info replaces the first's
        // Success with Error, and the PipelineBreakException adds no record.
        Assert.Equal(Status.Error, Assert.Single(context.AuditRecords).Status);

        // Each brake raises the level by one, 1 then 2, and completing the conveyor clears it back
        // to null.
        await context.SetConveyorBrake();
        Assert.Equal(1, conveyor.Level());
        await context.SetConveyorBrake();
        Assert.Equal(2, conveyor.Level());
        await context.CompleteConveyor();
        Assert.Null(conveyor.Level());
    }

    [Theory]
    [InlineData(3, 0, null, "SendResultEvent", ReceiptProcessingStatus.Pending)]
    [InlineData(1, 120, null, "SendResultEvent", ReceiptProcessingStatus.Pending)]
    [InlineData(5, 0, null, "TemporaryNotFound.Event", ReceiptProcessingStatus.Pending)]
    [InlineData(1, 0, "InvalidReceiptData", "SendResultEvent", ReceiptProcessingStatus.Failed)]
    public async Task RetryEndsAtItsLimitsOrOnAnotherAnswer(int tries, int minutesAgo, string? status, string message, ReceiptProcessingStatus receiptStatus)
    {
        // These limits define the rows: 3 tries, or one hour since the first attempt, as in row 2,
        // where 120 minutes ago is past 01:00:00.
        using var conveyor = new Conveyor(null, "TryGetReceipt:MaximumTries=3", "TryGetReceipt:MaximumTimeToLive=01:00:00");
        // A null row status falls back to NotFound, which is the answer that keeps the retry loop
        // going.
        conveyor.With("tax-service.json", new Dictionary<string, object> { [Conveyor.QrText] = new { status = status ?? "NotFound" } });

        // The TryGetReceipt event is sent directly, with the attempt count and the
        // first-processing time shifted back by minutesAgo.
        var messages = await conveyor.Send<ProcessPipeline.SetDocument.FromFns.TryGetReceipt.Event>(new
        {
            container = new { request = new { qrText = Conveyor.QrText }, publisher = new { id = conveyor.PublisherId }, receivingInfo = new { requestId = conveyor.RequestId } },
            initiallyProcessedAt = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo),
            triedToProcessTimes = tries
        });

        // Every row writes exactly one audit record, and PlatformWriteEvent appears only when the
        // result is sent.
        Assert.Single(messages, x => ((string)x["type"]!).EndsWith("AuditRecordSaveEvent"));
        Assert.Equal(message == "SendResultEvent", messages.Any(x => ((string)x["type"]!).EndsWith("PlatformWriteEvent")));
        Assert.Equal((int)receiptStatus, (int)messages.Message(message)["body"]!.SelectTokens("$..ReceiptStatus").First());
    }

    [Theory]
    [InlineData(V4_0SpecifierType.UzbekistanQrSoliq, SpecifierType.RussianFnsQr)]
    [InlineData((V4_0SpecifierType)99, SpecifierType.PromoCode)]
    public async Task Version40SpecifierIsMapped(V4_0SpecifierType specifier, SpecifierType expected)
    {
        using var conveyor = new Conveyor();

        Assert.Equal(expected, await conveyor.Mediate(new ProcessPipeline.GetUniversalContainer.V4_0_DocumentSpecifierTypeConvert.Query(specifier)));
    }

    [Fact]
    public async Task ExportWritesOnlyTheDocumentRowWithoutDocumentOrMatches()
    {
        using var conveyor = new Conveyor();

        // One command has matches but no document, the other a document but null matches; each
        // writes a result row, and neither writes item rows.
        await conveyor.Mediate(new ProcessPipeline.BigQueryExport.Command(Container(conveyor, null), Matches(0, 1)));
        await conveyor.Mediate(new ProcessPipeline.BigQueryExport.Command(Container(conveyor, NewDocument()), null!));

        Assert.Equal(2, conveyor.Rows("document_processing_results").Length);
        Assert.Empty(conveyor.Rows("document_processing_result_items"));
    }

    [Fact]
    public async Task ExportJoinsItemsByPositionAndFailsWithoutAMatch()
    {
        using var conveyor = new Conveyor();

        // Matches(1, 0) arrives in reverse, yet the rows come out as match 0 then match 1;
        // Matches(1) leaves item 0 without a match, so that command throws and adds no rows.
        await conveyor.Mediate(new ProcessPipeline.BigQueryExport.Command(Container(conveyor, NewDocument()), Matches(1, 0)));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            conveyor.Mediate(new ProcessPipeline.BigQueryExport.Command(Container(conveyor, NewDocument()), Matches(1))));

        Assert.Equal(["match 0", "match 1"], conveyor.Rows("document_processing_result_items").Select(x => (string)x["name"]!));
    }

    /// <summary>
    /// This is a minimal container holding only the ids and an optional document.
    /// </summary>
    private static Container Container(Conveyor conveyor, Document? document) => new()
    {
        ReceivingInfo = new() { RequestId = conveyor.RequestId },
        Publisher = new() { Id = conveyor.PublisherId },
        Request = new(),
        Document = document
    };

    /// <summary>
    /// Items A and B give two positions, 0 and 1, for the matches to join on.
    /// </summary>
    private static Document NewDocument() => Document.FromRussianFnsReceipt(
        new Receipt(ReceiptCredentials.FromQrString(Conveyor.QrText)) { Items = [new() { Name = "A" }, new() { Name = "B" }] });

    /// <summary>
    /// Each position becomes a match named "match {position}" with a fresh facet id, so the item
    /// rows can be identified by name.
    /// </summary>
    private static FacetMatch[] Matches(params int[] positions) =>
        positions.Select(x => new FacetMatch(x, $"match {x}", null!, new MatchedFacet(Guid.NewGuid(), null!, []))).ToArray();
}

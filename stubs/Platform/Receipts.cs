// Stand-in for the maker's receipts library and receipts service (Platform.Receipts.*): documents
// built from tax-service receipts for real; stored receipts, universal documents and the tax
// service's answers by QR text (with another provider's QR info) read from the Stubs:DataPath files.
using System.Globalization;
using Core.Contracts.Receipt;
using MediatR;
using Platform.Receipts.Primitives.Documents;
using Platform.Receipts.Primitives.Localizations;
using Stubs;

namespace Platform.Receipts.Primitives.Localizations
{
    public record Localization(int LocalityId, int LanguageId)
    {
        public static readonly Localization Russian = new(643, 1049);
    }
}

namespace Platform.Receipts.Primitives.QrCodes
{
    /// <summary>
    /// The QR text of a Russian receipt: t=yyyyMMddTHHmm[ss]&amp;s=total&amp;fn=drive&amp;i=document&amp;fp=sign&amp;n=operation.
    /// </summary>
    public static class RussianQrCode
    {
        private static readonly string[] DateTimeFormats = ["yyyyMMdd'T'HHmm", "yyyyMMdd'T'HHmmss"];

        public static ReceiptCredentials Parse(string qrText)
        {
            var values = (qrText ?? throw new FormatException("QR text is empty"))
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim().ToLowerInvariant(), pair => pair[1].Trim());

            string Value(string key) => values.TryGetValue(key, out var value)
                ? value
                : throw new FormatException($"QR text has no '{key}': {qrText}");

            return new ReceiptCredentials(
                DateTime.ParseExact(Value("t"), DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None),
                decimal.Parse(Value("s"), CultureInfo.InvariantCulture),
                Value("fn"),
                long.Parse(Value("i"), CultureInfo.InvariantCulture),
                long.Parse(Value("fp"), CultureInfo.InvariantCulture),
                int.Parse(Value("n"), CultureInfo.InvariantCulture));
        }

        public static string Format(ReceiptCredentials credentials)
        {
            var time = credentials.DateTime.ToString(
                credentials.DateTime.Second == 0 ? DateTimeFormats[0] : DateTimeFormats[1], CultureInfo.InvariantCulture);

            return string.Create(CultureInfo.InvariantCulture,
                $"t={time}&s={credentials.TotalSum:0.00}&fn={credentials.FiscalDriveNumber}&i={credentials.FiscalDocumentNumber}&fp={credentials.FiscalSign}&n={credentials.OperationType}");
        }
    }
}

namespace Platform.Receipts.Primitives.Documents
{
    public enum Type
    {
        RussianFns,
        RussianQr = RussianFns,
        Russia = RussianFns,
        Universal,
        OtherProvider
    }

    public static class PropertyNames
    {
        public static class RussianFns
        {
            public const string UserInn = "userInn";
            public const string KktRegId = "kktRegId";
            public const string ItemGtin = "gtin";
            public const string FiscalDriveNumber = "fiscalDriveNumber";
            public const string FiscalDocumentNumber = "fiscalDocumentNumber";
            public const string FiscalSign = "fiscalSign";
            public const string OperationType = "operationType";
        }

        public static class UniversalInline
        {
            public const string RetailName = "retailName";
        }
    }

    public record DocumentItem(string Name, decimal Price, decimal? Quantity, decimal Total, Dictionary<string, object> Properties);

    public record Document(
        Guid Id,
        Type Type,
        Localization Localization,
        DateTimeOffset CreatedAt,
        string Currency,
        string RetailName,
        decimal Total,
        IReadOnlyList<DocumentItem> Items,
        Dictionary<string, object> Properties)
    {
        public static Document FromRussianFnsReceipt(Receipt receipt)
        {
            var document = FromFaultyRussianFnsReceipt(receipt);
            document.Properties[PropertyNames.RussianFns.UserInn] = receipt.UserInn;
            document.Properties[PropertyNames.RussianFns.KktRegId] = receipt.KktRegId;

            return document with
            {
                Items = receipt.Items.Select(item => new DocumentItem(item.Name, item.Price, item.Quantity, item.Sum,
                    item.Gtin is null ? [] : new Dictionary<string, object> { [PropertyNames.RussianFns.ItemGtin] = item.Gtin })).ToArray()
            };
        }

        /// <summary>
        /// A receipt known only by its credentials: the requisites, no items and no seller.
        /// </summary>
        public static Document FromFaultyRussianFnsReceipt(Receipt receipt)
        {
            var credentials = receipt.Credentials;

            return new Document(receipt.Id, Type.RussianFns, Localization.Russian,
                new DateTimeOffset(credentials.DateTime, TimeSpan.Zero), "RUB", null, credentials.TotalSum, [],
                new Dictionary<string, object>
                {
                    [PropertyNames.RussianFns.FiscalDriveNumber] = credentials.FiscalDriveNumber,
                    [PropertyNames.RussianFns.FiscalDocumentNumber] = credentials.FiscalDocumentNumber.ToString(CultureInfo.InvariantCulture),
                    [PropertyNames.RussianFns.FiscalSign] = credentials.FiscalSign.ToString(CultureInfo.InvariantCulture),
                    [PropertyNames.RussianFns.OperationType] = credentials.OperationType.ToString(CultureInfo.InvariantCulture)
                });
        }
    }
}

namespace Platform.Receipts.Primitives.Legacy
{
    public static class LegacyExtensions
    {
        public static ReceiptCredentials GetLegacyReceiptCredentials(this Document document)
        {
            string Property(string name) => Convert.ToString(document.Properties[name], CultureInfo.InvariantCulture);

            return new ReceiptCredentials(document.CreatedAt.DateTime, document.Total,
                Property(PropertyNames.RussianFns.FiscalDriveNumber),
                long.Parse(Property(PropertyNames.RussianFns.FiscalDocumentNumber), CultureInfo.InvariantCulture),
                long.Parse(Property(PropertyNames.RussianFns.FiscalSign), CultureInfo.InvariantCulture),
                int.Parse(Property(PropertyNames.RussianFns.OperationType), CultureInfo.InvariantCulture));
        }

        public static bool IsEquivalent(this ReceiptCredentials credentials, ReceiptCredentials other) =>
            credentials == other;
    }
}

namespace Platform.Receipts.Contracts.RussianFns.GetById
{
    public record Query(Guid ReceiptId) : IRequest<Receipt>;

    public sealed class QueryHandler(StubData data) : IRequestHandler<Query, Receipt>
    {
        public Task<Receipt> Handle(Query request, CancellationToken cancellationToken)
        {
            var receipt = data.Find<Receipt>("russian-receipts.json", request.ReceiptId.ToString(), "Receipt");
            receipt.Id = request.ReceiptId;
            return Task.FromResult(receipt);
        }
    }
}

namespace Platform.Receipts.Contracts.Universal.GetById
{
    public record Query(Guid DocumentId) : IRequest<Document>;

    public sealed class QueryHandler(StubData data) : IRequestHandler<Query, Document>
    {
        public Task<Document> Handle(Query request, CancellationToken cancellationToken) =>
            Task.FromResult(data.Find<Document>("universal-documents.json", request.DocumentId.ToString(), "Document") with
            {
                Id = request.DocumentId
            });
    }
}

namespace Platform.Receipts.Contracts.Qr.GetDocumentInfo
{
    public enum QrType
    {
        Russian,
        Uzbekistan
    }

    public record Requisites(DateTimeOffset CreatedAt, decimal Total);

    public record Response(QrType QrType, Localization Localization, Requisites Requisites, string Currency);

    public record Query(string QrText) : IRequest<Response>;

    /// <summary>
    /// The qrInfo that the tax service's answer for the QR text holds; else reads the QR text as a
    /// Russian receipt's, and a text it cannot read throws FormatException.
    /// </summary>
    public sealed class QueryHandler(StubData data) : IRequestHandler<Query, Response>
    {
        public Task<Response> Handle(Query request, CancellationToken cancellationToken)
        {
            if (data.Read<Dictionary<string, GetDocument.Answer>>("tax-service.json").TryGetValue(request.QrText ?? "", out var answer)
                && answer.QrInfo is not null)
            {
                return Task.FromResult(answer.QrInfo);
            }

            var credentials = ReceiptCredentials.FromQrString(request.QrText);
            return Task.FromResult(new Response(QrType.Russian, Localization.Russian,
                new Requisites(new DateTimeOffset(credentials.DateTime, TimeSpan.Zero), credentials.TotalSum), "RUB"));
        }
    }
}

namespace Platform.Receipts.Contracts.Qr.GetDocument
{
    public enum Status
    {
        Succeeded,
        Success = Succeeded,
        Failed,
        NotFound,
        NotSupported,
        InvalidReceiptData,
        Error
    }

    public record Response(Status Status, Document Document, string ErrorMessage);

    public record Query(Guid PublisherId, string QrText) : IRequest<Response>;

    /// <summary>
    /// An answer of tax-service.json: a found receipt is one of russian-receipts.json, or a document
    /// of universal-documents.json; a QR text of another provider carries its qrInfo.
    /// </summary>
    public record Answer(Status Status, Guid? ReceiptId, Guid? DocumentId, string ErrorMessage, GetDocumentInfo.Response QrInfo);

    /// <summary>
    /// The tax service's stored answer for the QR text; a QR text it does not hold is NotFound.
    /// </summary>
    public sealed class QueryHandler(StubData data, IMediator mediator) : IRequestHandler<Query, Response>
    {
        public async Task<Response> Handle(Query request, CancellationToken cancellationToken)
        {
            if (!data.Read<Dictionary<string, Answer>>("tax-service.json").TryGetValue(request.QrText ?? "", out var answer))
            {
                return new Response(Status.NotFound, null, $"No receipt for {request.QrText}");
            }

            var document = answer.DocumentId is { } documentId
                ? await mediator.Send(new Universal.GetById.Query(documentId), cancellationToken)
                : answer.ReceiptId is { } receiptId
                    ? Document.FromRussianFnsReceipt(await mediator.Send(new RussianFns.GetById.Query(receiptId), cancellationToken))
                    : null;

            return new Response(answer.Status, document, answer.ErrorMessage);
        }
    }
}

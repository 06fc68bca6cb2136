// Stand-in for the maker's Core.Contracts library: the receipt, credential and container-version
// types that the conveyor reads and writes.
using Platform.Receipts.Primitives.QrCodes;

namespace Core.Contracts
{
    public class IdName
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}

namespace Core.Contracts.Receipt
{
    public enum ReceiptProcessingContainerVersion
    {
        _4_0,
        _4_1,
        ReceiptV6_6
    }

    public enum ReceiptProcessingStatus
    {
        ReceiptRetrieved,
        Incomplete,
        NotRetrieved,
        Pending,
        Failed,
        BadImage
    }

    public class PublisherInfo
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class Retailer
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public record ReceiptCredentials(
        DateTime DateTime,
        decimal TotalSum,
        string FiscalDriveNumber,
        long FiscalDocumentNumber,
        long FiscalSign,
        int OperationType)
    {
        public static ReceiptCredentials FromQrString(string qrText) => RussianQrCode.Parse(qrText);

        public string ToQrString() => RussianQrCode.Format(this);
    }

    public class ReceiptItem
    {
        public string Name { get; set; }

        public decimal Price { get; set; }

        public decimal? Quantity { get; set; }

        public decimal Sum { get; set; }

        public string Gtin { get; set; }
    }

    /// <summary>
    /// A Russian tax-service receipt; one built from credentials alone has no items and no seller.
    /// </summary>
    public class Receipt
    {
        public Receipt()
        {
        }

        public Receipt(ReceiptCredentials credentials)
        {
            Credentials = credentials;
        }

        public Guid Id { get; set; }

        public ReceiptCredentials Credentials { get; set; }

        public string UserInn { get; set; }

        public string KktRegId { get; set; }

        public List<ReceiptItem> Items { get; set; } = [];

        public string ToQrString() => Credentials.ToQrString();
    }
}

/*
 * Checks a Russian receipt document against credentials parsed from its QR text and reports named
 * validation results. Documents of other types pass without any check. For publishers in the
 * configured list, five single-field validators run in a fixed order and their results are
 * combined by position. Every other publisher gets a single full-equivalence check.
 */
using Core.Contracts.Receipt;
using MediatR;
using Microsoft.Extensions.Options;
using Platform.Receipts.Primitives.Documents;
using Platform.Receipts.Primitives.Legacy;
using Platform.Receipts.Primitives.QrCodes;
using Type = Platform.Receipts.Primitives.Documents.Type;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult;

public sealed class QueryHandler : IRequestHandler<Query, Result>
{
    private readonly ConfigurationOptions _configurationOptions;

    public QueryHandler(
        IOptions<ConfigurationOptions> configurationOptions) =>
        _configurationOptions = configurationOptions.Value;

    public async Task<Result> Handle(Query request, CancellationToken cancellationToken)
    {
        // Non-Russia documents skip every check and are valid, with an empty result list.
        if (request.Document.Type != Type.Russia)
            return new Result(
                IsValid: true,
                ValidationResults: Array.Empty<NameValidationResult>());

        // Both sides become ReceiptCredentials so each validator compares the same fields from QR
        // and document.
        var fromQr = ReceiptCredentials.FromQrString(request.QrText);
        var fromDocument = request.Document.GetLegacyReceiptCredentials();
        var model = new Validators.Model(FromQr: fromQr, FromDocument: fromDocument);
        if (_configurationOptions.PublishersIds.Contains(request.PublisherId))
        {
            // Argument order fixes the indexes read below: 0 drive number, 1 document number, 2
            // total sum, 3 date-time, 4 fiscal sign.
            var legacyValidationResults = await GetValidationResults(
                model,
                cancellationToken,
                new Validators.FiscalDriveNumberValidator(),
                new Validators.FiscalDocumentNumberValidator(),
                new Validators.TotalSumValidator(),
                new Validators.DateTimeValidator(),
                new Validators.FiscalSignValidator());

            // Drive number, document number and total sum must all match, while date-time and
            // fiscal sign need only one match between them; for example, a wrong date-time with a
            // matching sign still yields true.
            var isLegacyValid =
                legacyValidationResults[0].ValidationResult.IsValid &&
                legacyValidationResults[1].ValidationResult.IsValid &&
                legacyValidationResults[2].ValidationResult.IsValid &&
                (legacyValidationResults[3].ValidationResult.IsValid || legacyValidationResults[4].ValidationResult.IsValid);

            return new Result(
                IsValid: isLegacyValid,
                ValidationResults: legacyValidationResults);
        }

        // Publishers outside the list get one result wrapping QrFullValidator's outcome.
        var validator = new Validators.QrFullValidator();
        var validationResult = await validator.ValidateAsync(model, cancellationToken);

        return new Result(
            IsValid: validationResult.IsValid,
            ValidationResults: new List<NameValidationResult>
            {
                new NameValidationResult(
                    Name: validator.Name,
                    ValidationResult: validationResult)
            });
    }

    /// <summary>
    /// Runs the validators one at a time and keeps results in argument order, which the positional
    /// check in Handle depends on.
    /// </summary>
    private async Task<IList<NameValidationResult>> GetValidationResults(
        Validators.Model model,
        CancellationToken cancellationToken,
        params INamedValidator<Validators.Model>[] validators)
    {
        var results = new List<NameValidationResult>(validators.Length);
        foreach (var validator in validators)
        {
            var validationResult = await validator.ValidateAsync(model, cancellationToken);
            results.Add(new NameValidationResult(
                Name: validator.Name,
                ValidationResult: validationResult));
        }

        return results;
    }
}

/*
 * Checks that a container's document currency matches the currency configured for its publisher,
 * and reports invalidReceipt when they differ. The rule is asynchronous because each check asks
 * the publisher configuration service for one setting through the mediator.
 */
using FluentValidation;
using MediatR;
using Platform.Publishers.Contracts.PublishersConfigurations.GetProperties;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.CurrencyValidator;

public class Validator : AbstractValidator<Container>, INamedValidator<Container>
{
    private readonly IMediator _mediator;

    public string Name => "CurrencyValidator";

    public Validator(IMediator mediator)
    {
        _mediator = mediator;

        RuleFor(c => c.Document.Currency)
            .MustAsync((c, currency, _) => IsValidReceipt(c.Publisher.Id, currency))
            .WithErrorCode("invalidReceipt");
    }

    private async Task<bool> IsValidReceipt(Guid publisherId, string currency)
    {
        var query = new Platform.Publishers.Contracts.PublishersConfigurations.GetProperties.Query(publisherId, new[] { "publisherSettings.documentCurrency" });

        var publisherConfigurations = await _mediator.Send(query);
        publisherConfigurations.TryGetValue("publisherSettings.documentCurrency", out var documentCurrency);

        // A publisher with no currency setting, or an empty one, accepts any currency; otherwise
        // the two values must be exactly equal, with case counted.
        return string.IsNullOrEmpty(documentCurrency) || currency == documentCurrency;
    }
}

/*
 * Rejects Russian tax-service documents whose user INN is on the deny list configured for the
 * document's publisher, reporting innDeniedForThisPublisher. Publishers that have no entry in the
 * options are never checked.
 */
using FluentValidation;
using Microsoft.Extensions.Options;
using Platform.Receipts.Primitives.Documents;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.DeniedInnsForPublisher;

public sealed class Validator : AbstractValidator<Container>, INamedValidator<Container>
{
    private readonly Options _options;

    public string Name => "DeniedInnsForPublisher";

    public Validator(IOptions<Options> options)
    {
        _options = options.Value;

        // This guard makes sure the publisher has an options entry before NotBeFromDeniedInn looks
        // it up with Single.
        When(c => IsRussianFnsReceipt(c.Document) && IsSubjectPublisher(c.Publisher.Id),
            () =>
            {
                RuleFor(c => c.Document.Properties)
                    .Must((c, props) => NotBeFromDeniedInn(c.Publisher.Id, (string)props[PropertyNames.RussianFns.UserInn]))
                    .WithErrorCode("innDeniedForThisPublisher");
            });
    }

    private bool IsRussianFnsReceipt(Document document)
    {
        return document.Type == Receipts.Primitives.Documents.Type.RussianFns;
    }

    private bool IsSubjectPublisher(Guid publisherId)
    {
        return _options.Any(p => p.PublisherId == publisherId);
    }

    private bool NotBeFromDeniedInn(Guid publisherId, string inn)
    {
        // A null DeniedInns list counts as nothing denied, so the rule passes.
        return !(_options.Single(p => p.PublisherId == publisherId).DeniedInns?.Contains(inn) ?? false);
    }
}

/*
 * Runs every injected container validator in turn, then for RussianQr documents also sends a
 * separate QR validation query, and folds all outcomes into one validity flag. Each check
 * contributes an audit record named after it. The whole set is written as a single validation
 * audit event on the pipeline context before the flag is returned.
 */
using Platform.ReceiptPipeline.Audit.Contracts;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators;
using Platform.ReceiptPipeline.Primitives.Processing;

using MediatR;
using Newtonsoft.Json;

using DocumentType = Platform.Receipts.Primitives.Documents.Type;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults;

public sealed class QueryHandler : IRequestHandler<Query, Result>
{
    private readonly IMediator _mediator;
    
    private readonly PipelineContext _context;

    private readonly IEnumerable<INamedValidator<Container>> _validators;

    public QueryHandler(
        IMediator mediator,
        PipelineContext context,
        IEnumerable<INamedValidator<Container>> validators)
    {
        _mediator = mediator;
        _context = context;
        _validators = validators;
    }

    public async Task<Result> Handle(Query request, CancellationToken cancellationToken)
    {
        var isValid = true;
        var auditRecordInfos = new List<AuditRecordInfo>();

        // Validators run one after another in injection order and none short-circuits: a failing
        // check still lets later ones run, so the audit lists every outcome.
        foreach (var validator in _validators)
        {
            var validationResult = await validator.ValidateAsync(request.Container, cancellationToken);

            isValid &= validationResult.IsValid;

            // A passing check records "Ok"; a failing one records a JSON array of its messages,
            // e.g. two errors give ["first","second"].
            auditRecordInfos.Add(new AuditRecordInfo(validator.Name, validationResult.IsValid 
                ? "Ok" 
                : JsonConvert.SerializeObject(validationResult.Errors.Select(x => x.ErrorMessage))));
        }

        if (request.Container.Document.Type == DocumentType.RussianQr)
        {
            var result = await _mediator.Send(new Validators.GetRussianQrValidationResult.Query(
                request.Container.Publisher.Id,
                request.Container.Request.QrText,
                request.Container.Document), cancellationToken);

            isValid &= result.IsValid;

            foreach (var info in result.ValidationResults)
            {
                auditRecordInfos.Add(new AuditRecordInfo(
                    info.Name,
                    info.ValidationResult.IsValid 
                        ? "Ok" 
                        : JsonConvert.SerializeObject(info.ValidationResult.Errors.Select(x => x.ErrorMessage))));
            }
        }

        // Status is Success only if every check passed; with no validators and a non-RussianQr
        // document the flag stays true.
        await _context.AddAuditEvent(EventType.ValidaitionResults, isValid ? Status.Success : Status.Error, [.. auditRecordInfos]);

        return new Result(isValid);
    }
}

/*
 * Hands a receipt container to the campaign engine through MediatR and turns the engine's verdict
 * into container changes, audit events and pipeline control. The request is sent once, timed by a
 * stopwatch, and each handled outcome writes a ProcessingCampaigns audit event built from one
 * shared list of records. Accepted results fill the container's promo data, while the two
 * external-check statuses publish an event and brake the conveyor. A lock publishes a locked
 * event; other failures are rethrown as PipelineBreakException.
 */
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.ReceiptPipeline.Audit.Contracts;
using Platform.ReceiptPipeline.Conveyor.Contracts.Events;
using Platform.ReceiptPipeline.Conveyor.Events;
using Platform.ReceiptPipeline.Conveyor.Exceptions;
using Platform.ReceiptPipeline.Primitives.Audit.ProcessCampaigns;

using Core.Exceptions;
using Core.RabbitMqTransport;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

using PerformanceMetrics = Platform.ReceiptPipeline.Primitives.Audit.PerformanceMetrics;
using ProcessingInfo = Platform.ReceiptPipeline.Primitives.Audit.ProcessCampaigns.ProcessingInfo;
using CampaignInfo = Platform.ReceiptPipeline.Primitives.Audit.ProcessCampaigns.CampaignInfo;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessCampaigns;

public sealed class CommandHandler : IRequestHandler<Command, Result>
{
    private readonly IMediator _mediator;

    private readonly PipelineContext _context;

    private readonly IBusPublisher<ExternalValidationRequiredEvent> _validationEventPublisher;

    public CommandHandler(
        IMediator mediator,
        PipelineContext context,
        IBusPublisher<ExternalValidationRequiredEvent> validationEventPublisher)
    {
        _mediator = mediator;
        _context = context;
        _validationEventPublisher = validationEventPublisher;
    }

    public async Task<Result> Handle(Command request, CancellationToken cancellationToken)
    {
        var container = request.Container;
        // ExternalData is passed on only when present; a null request value becomes null in the
        // campaign command.
        var campaignRequest = new Platform.Campaigns.Contracts.ProcessCampaigns.Command(
            request.Container.Document,
            new Platform.Campaigns.Contracts.ProcessCampaigns.RequestInfo(
                container.ReceivingInfo.RequestId,
                container.Request.ScannedAt,
                container.Publisher.Id,
                container.Retailer?.Id,
                container.Request.CustomerId,
                request.Container.PositionsToForceCampaigns,
                request.Container.RetailerGroupsIds),
            request.FacetMatches,
            request.FacetClassMatches,
            request.ExternalData is not null
                ? new Platform.Campaigns.Contracts.ProcessCampaigns.ExternalData(request.ExternalData.ValidationResults)
                : null);

        // Audit copy of the request info and matches, serialized to JSON as the first record of
        // every ProcessingCampaigns event.
        var requestInfo = new CampaignRequestInfo(
            campaignRequest.RequestInfo,
            campaignRequest.FacetMatches,
            campaignRequest.FacetClassMatches,
            campaignRequest.ExternalData);

        var audit = new List<AuditRecordInfo>
            {
                new ("RequestInfo", JToken.Parse(JsonConvert.SerializeObject(requestInfo)))
            };

        // The stopwatch covers the campaign call; SetPerformanceMetrics stops it and appends the
        // elapsed time.
        var timer = new Stopwatch();
        timer.Start();
        try
        {
            // CancellationToken.None is used here, so the caller's token does not cancel the
            // campaign call itself.
            var processingResult = await _mediator.Send(campaignRequest, CancellationToken.None);
            SetPerformanceMetrics(timer, audit);

            // A declined result logs this marker, then falls through the switch to the default
            // case and ends with a false result.
            if (processingResult.Status is ResultStatus.Declined)
            {
                audit.Add(new AuditRecordInfo("Message", "SendToErrorQueue"));
            }

            if (processingResult.ProcessingInfo is not null)
            {
                audit.Add(new AuditRecordInfo("ProcessingInfo", JToken.Parse(JsonConvert.SerializeObject(new ProcessingInfo(
                    processingResult.ProcessingInfo.Campaigns.Select(x => new CampaignInfo(x.Id, x.Code, x.Position, x.DeclineReasons)).ToArray())))));
            }

            // Логируем завершение обработки
            await _context.AddAuditEvent(
                EventType.ProcessingCampaigns,
                processingResult.Status == ResultStatus.Accepted ? Status.Success : Status.Error,
                [.. audit]);

            // Only Accepted counted as Success in the event above; the two external-check statuses
            // are logged there as Error and then get a separate ProcessingCampaignsStopped event.
            // An accepted run's records read RequestInfo, PerformanceMetrics, then ProcessingInfo
            // when present.
            switch (processingResult.Status)
            {
                case ResultStatus.Accepted:

                    // Accepted output is written onto the request's container object itself rather
                    // than returned in Result.
                    container.Promo = processingResult.PromoOutput.Promo;
                    container.Tracks = processingResult.PromoOutput.Tracks;
                    container.DiscardedPromo = processingResult.PromoOutput.DiscardedPromo;
                    container.ArbitrageConflicts = processingResult.PromoOutput.ArbitrageConflicts;
                    container.ValidationResults = processingResult.ValidationResults;
                    // Each facet class match becomes a position paired with its class id and name,
                    // e.g. position 3, class 12 "Dairy" gives (3, {Id 12, Name "Dairy"}).
                    container.PositionsToClasses = request.FacetClassMatches
                        .Select(x => (
                            x.Position, 
                            new Core.Contracts.IdName()
                            {
                                Id = x.ClassId, 
                                Name = x.ClassName
                            })).ToArray();

                    return new Result(true);

                // Stops processing for an external check: audit, publish the validation event to
                // its destination, then brake the conveyor; the result is false.
                case ResultStatus.DeliveryCheckRequired:

                    await _context.AddAuditEvent(EventType.ProcessingCampaignsStopped, Status.Success, new AuditRecordInfo("ExternalProcess", ResultStatus.DeliveryCheckRequired.ToString()));
                    await _validationEventPublisher.Publish(new ExternalValidationRequiredEvent(GetValidationEvent(request)), "perek-customer-card", cancellationToken);
                    await _context.SetConveyorBrake();

                    return new Result(false);

                // Same sequence as the delivery check, differing only in the audited status and
                // the destination name.
                case ResultStatus.CustomerVerificationRequired:

                    await _context.AddAuditEvent(EventType.ProcessingCampaignsStopped, Status.Success, new AuditRecordInfo("ExternalProcess", ResultStatus.CustomerVerificationRequired.ToString()));
                    await _validationEventPublisher.Publish(new ExternalValidationRequiredEvent(GetValidationEvent(request)), "russkiy-standart-card", cancellationToken);
                    await _context.SetConveyorBrake();
                    
                    return new Result(false);

                default:
                    break;
            }
        }
        catch (LockedExeption e)
        {
            // The lock is reported through a locked event carrying the request id and external
            // data; nothing is rethrown, so the method returns false.
            SetPerformanceMetrics(timer, audit);
            audit.Add(new AuditRecordInfo("Core.Exceptions.LockedException", e.Message));
            await _mediator.Publish(new ReceiptPipelineLockedEvent(request.Container.ReceivingInfo.RequestId, request.ExternalData), CancellationToken.None);
            await _context.AddAuditEvent(EventType.ProcessingCampaigns, Status.Error, [.. audit]);
        }
        catch (NotValidException e)
        {
            // Each validation error becomes a record keyed by its property name, or "Error" when
            // that name is blank, before the pipeline is broken.
            SetPerformanceMetrics(timer, audit);
            foreach (var error in e.Errors)
            {
                audit.Add(new AuditRecordInfo(string.IsNullOrWhiteSpace(error.PropertyName) ? "Error" : error.PropertyName, error.ErrorMessage));
            }
            await _context.AddAuditEvent(EventType.ProcessingCampaigns, Status.Error, [.. audit]);
            throw new PipelineBreakException(e.Message);
        }
        catch (Exception e)
        {
            // Avoids a second metrics record when the failure came after the timer had stopped,
            // e.g. from the audit write or an event publish; a failure inside Send still gets one.
            if (timer.IsRunning)
            {
                SetPerformanceMetrics(timer, audit);
            }
            audit.Add(new AuditRecordInfo("ExceptionType", e.GetType().ToString()));
            audit.Add(new AuditRecordInfo("Message", e.Message));
            await _context.AddAuditEvent(EventType.ProcessingCampaigns, Status.Error, [.. audit]);
            throw new PipelineBreakException(e.Message);
        }

        // Reached after Declined or unknown statuses and after a handled lock.
        return new Result(false);
    }

    /// <summary>
    /// Stops the stopwatch and appends its elapsed time as a PerformanceMetrics JSON record to the
    /// given audit list.
    /// </summary>
    private void SetPerformanceMetrics(Stopwatch timer, List<AuditRecordInfo> audit)
    {
        timer.Stop();
        audit.Add(new AuditRecordInfo("PerformanceMetrics", JToken.Parse(JsonConvert.SerializeObject(new PerformanceMetrics(timer.Elapsed)))));
    }

    /// <summary>
    /// Maps the command's facet and facet-class matches into contract types for
    /// ExternalValidationRequiredEvent, copying tag names into arrays.
    /// </summary>
    private static ReceiptValidatedEvent GetValidationEvent(Command request)
    {
        return new ReceiptValidatedEvent(
                        request.Container,
                        request.FacetMatches.Select(x => new Contracts.Events.FacetMatch(x.Position, x.PreprocessedName, x.Gtin, new Contracts.Events.MatchedFacet(x.MatchedFacet.Id, x.MatchedFacet.BrandName, x.MatchedFacet.TagNames.ToArray()))).ToArray(),
                        request.FacetClassMatches.Select(x => new Contracts.Events.FacetClassMatch(x.Position, x.ClassId, x.ParentIdsChain)).ToArray());
    }
}

/*
 * Splits one export request into up to four mediator commands, each awaited before the next is
 * sent. The document-level result is always sent. The item, promo and discarded-campaign results
 * follow only when their inputs exist, and the item command also takes the pipeline context's item
 * classes.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.DocumentItemsResult;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.DocumentResult;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.ProcessingResultDiscardedCampaigns;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport.ProcessingResultPromo;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport;

/// <inheritdoc />
public sealed class CommandHandler : AsyncRequestHandler<Command>
{
	private readonly IMediator _mediator;
	/// <summary>
	/// Supplies the item classes for the items command; they are read inside Handle for each
	/// request.
	/// </summary>
	private readonly PipelineContext _context;

	/// <inheritdoc />
	public CommandHandler(IMediator mediator, PipelineContext context)
	{
		_mediator = mediator;
		_context = context;
	}

	/// <inheritdoc />
	protected override async Task Handle(Command request, CancellationToken cancellationToken)
	{
		// This is sent before the null checks, so a document result is requested even when the
		// container's Document is null.
		await _mediator.Send(new DocumentResult.Command(request.Container),
			cancellationToken);

		// Returning here skips every later command, so promo and discarded-campaign results are
		// not sent either, even when Promo or DiscardedPromo is set.
		if (request.Container.Document is null || request.FacetMatches is null)
		{
			return;
		}

		await _mediator.Send(new DocumentItemsResult.Command(request.Container, request.FacetMatches,
			_context.ItemsClasses), cancellationToken);

		if (request.Container.Promo is not null)
		{
			await _mediator.Send(new ProcessingResultPromo.Command(request.Container),
				cancellationToken);
		}

		if (request.Container.DiscardedPromo is not null)
		{
			await _mediator.Send(new ProcessingResultDiscardedCampaigns.Command(request.Container),
				cancellationToken);
		}
	}
}

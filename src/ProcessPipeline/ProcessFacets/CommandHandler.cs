/*
 * Sends every item of a receipt document to the product client to resolve facets, then maps the
 * client's matches into campaign facet matches. Each call builds one client command, adds fiscal
 * identifiers for Russian documents, and audits the outcome. The request fails unless the client
 * returns as many matches as the document has items.
 */
using System.Collections.Immutable;
using MediatR;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.Products.App.Client;
using Platform.ReceiptPipeline.Audit.Contracts;
using Platform.Receipts.Primitives.Localizations;
using FacetMatch = Platform.Campaigns.Contracts.ProcessCampaigns.FacetMatch;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessFacets;

public sealed class CommandHandler : IRequestHandler<Command, IReadOnlyCollection<FacetMatch>>
{
	private readonly ReceiptProcessingClient _client;
	private readonly PipelineContext _context;

	public CommandHandler(
		ReceiptProcessingClient client,
		PipelineContext context)
	{
		_client = client;
		_context = context;
	}

	public async Task<IReadOnlyCollection<FacetMatch>> Handle(Command request, CancellationToken cancellationToken)
	{

		// Positions are zero-based item indexes, so the first item gets Position 0. The GTIN is
		// read from the item's properties.
		var command = new Products.App.Client.Command
		{
			Localization = new Products.App.Client.Localization
			{
				LocalityId = request.Document.Localization.LocalityId, LanguageId = request.Document.Localization.LanguageId
			},
			Items = request.Document.Items
					.Select(
						(item, index) => new DocumentItem { Position = index, Name = item.Name, Gtin = (string?)item.Properties.GetValueOrDefault(Receipts.Primitives.Documents.PropertyNames.RussianFns.ItemGtin) }
					)
					.ToImmutableArray()
					.CastArray<Products.App.Client.DocumentItem?>(),
			PublisherId = request.Publisher.Id,
			RetailerId = request.Retailer?.Id,
		};

		// Only Russian documents get the extra identifiers. Both values are read by key and cast
		// to string, so these documents are expected to carry both properties.
		if (request.Document.Localization == Receipts.Primitives.Localizations.Localization.Russian)
		{
			command.AdditionalInfo = new AdditionalInfo
			{
				UserInn = (string)request.Document.Properties[Receipts.Primitives.Documents.PropertyNames.RussianFns.UserInn],
				KktRegId = (string)request.Document.Properties[Receipts.Primitives.Documents.PropertyNames.RussianFns.KktRegId]
			};
		}
		
		var matches = await _client.ProcessReceiptFacetsAsync(command, cancellationToken);
		// A mismatch is audited as failed before throwing, so it still reaches the audit trail.
		// For example, three items with two matches fails.
		if (matches.Count != request.Document.Items.Count)
		{
			await _context.AddAuditEvent(EventType.ConveyorCheckFacets, Status.Failed, new AuditRecordInfo("ErrorMessage", "Can't find all the facets for the receipt."));
			throw new InvalidOperationException("Can't find all the facets for the receipt.");
		}

		await _context.AddAuditEvent(EventType.ConveyorCheckFacets, Status.Success);

		// The legacy brand name is null when there is no brand, and tags are reduced to their
		// names.
		return matches.Select(
						match => new FacetMatch(
							match.Position,
							match.Name,
							match.Gtin,
							new MatchedFacet(match.FacetId, match.LegacyBrand?.Name, match.LegacyTags.Select(tag => tag.Name).ToArray())
						)
					)
					.ToImmutableArray()!;
	}
}

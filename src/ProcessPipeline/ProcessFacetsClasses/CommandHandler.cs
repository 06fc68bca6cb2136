/*
 * Assigns a class to each facet matched on a receipt and records how that choice was made. Handle
 * sends the facet ids, names and GTINs in one classifier query, gathers every class id from the
 * result, and resolves their names in a second query. It joins the selected classes back to the
 * request's facet matches by facet id to build the returned matches. It then stores per-item class
 * details in the shared PipelineContext and adds an audit event with the markup details and the
 * first query's duration.
 */
using MediatR;
using System.Collections.Immutable;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.BigQueryExport;
using Platform.ReceiptPipeline.Primitives.Audit;
using Platform.ReceiptPipeline.Primitives.Audit.FacetsClasses;
using Platform.ReceiptPipeline.Audit.Contracts;
using Core.Contracts;
using Platform.Campaigns.Contracts.ProcessCampaigns;
using Platform.Products.FacetClassifier.Contracts;
using Platform.Products.FacetClassifier.Contracts.Classes.Get;
using Platform.Products.FacetClassifier.Contracts.Facets;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.ProcessFacetsClasses;

/// <summary>
/// Depends only on the mediator for both lookups and on the pipeline context that receives the item
/// details and the audit event.
/// </summary>
public sealed class CommandHandler(IMediator mediator, PipelineContext context) : IRequestHandler<Command, IReadOnlyCollection<FacetClassMatch>>
{
    private readonly IMediator _mediator = mediator;
    private readonly PipelineContext _context = context;

    public async Task<IReadOnlyCollection<FacetClassMatch>> Handle(Command request, CancellationToken cancellationToken)
    {
        var facetNames = request.FacetMatches.Select(facetMatch => new IdNameGtin(facetMatch.MatchedFacet.Id, facetMatch.PreprocessedName, facetMatch.Gtin)).ToArray();
        
        // The stopwatch wraps only the classes query, so the reported metric leaves out the name
        // lookup and everything after it.
        Stopwatch timer = new();
        timer.Start();
        
        var facetsWithMatchedClasses = await _mediator.Send(
            new GetResultClassesForFacetsFullData.Query(request.Container.Document.Localization.LocalityId,
                                                        request.Container.Document.Localization.LanguageId,
                                                        facetNames,
                                                        false,
                                                        false), cancellationToken);
        timer.Stop();
        // Ids from the selected classes and from all markup sources are merged, so one name lookup
        // serves the returned matches, the markup infos and the item details.
        var classIds = GetClassesIds(facetsWithMatchedClasses);
        
        var classesIdNames = await _mediator.Send(new GetIdNamesMap.Query(classIds), cancellationToken);
        
        // Facets with no selected class are dropped, and the inner join gives one match per facet
        // match that shares a facet id. For example, selected [A→C1, B→null] and matches [pos 0:A,
        // pos 1:A, pos 2:B] give matches for positions 0 and 1, both with class C1. If a class id
        // has no name in the map, the match gets an empty name.
        var facetClassMatches = facetsWithMatchedClasses.FacetsWithSelectedClass
                                                        .Where(facetResult => facetResult.Class is not null)
                                                        .Join(request.FacetMatches,
                                                              facetResult => facetResult.Id,
                                                              facetMatch => facetMatch.MatchedFacet.Id,
                                                              (facetResult, facetMatch) =>
                                                                  new FacetClassMatch(facetMatch.Position,
                                                                      facetResult.Class!.Id, classesIdNames.TryGetValue(facetResult.Class.Id, out var idName) ? idName.Name : string.Empty, facetResult.Class.ParentIdsChain))
                                                        .ToImmutableArray();
        // The capacity is only a hint. The loop adds one entry per facet match, including facets
        // that have no markup or no selected class.
        var markupInfos = new List<FacetClassesMarkupInfo>(facetsWithMatchedClasses.FacetsWithSelectedClass.Count);
        foreach (var facet in request.FacetMatches)
        {
            // Both lookups may return null. GetMarkupInfo then records the facet with GTIN status
            // NotProcessed and null class fields.
            var classes = facetsWithMatchedClasses.MarkupForFacets.FirstOrDefault(x => x.Id == facet.MatchedFacet.Id);
            var resultClass = facetsWithMatchedClasses.FacetsWithSelectedClass.FirstOrDefault(x => x.Id == facet.MatchedFacet.Id);
            markupInfos.Add(GetMarkupInfo(facet.Position, facet.PreprocessedName, resultClass?.Class?.Id, classes, classesIdNames));
        }

        // This runs after facetClassMatches is built because the final class of each item is
        // looked up by position in that collection.
        SetItemsClasses(request, facetsWithMatchedClasses.MarkupForFacets, facetClassMatches, classesIdNames);

        // Both payloads are serialized to JSON and parsed back into JTokens so the audit record
        // holds them as JSON trees.
        await _context.AddAuditEvent(EventType.ProcessFacetsClasses, Status.Success,
            new[]
            {
                new AuditRecordInfo("FacetsMarkupInfo", JToken.Parse(JsonConvert.SerializeObject(markupInfos))),
                new AuditRecordInfo("GetClassesRequestMetrics", JToken.Parse(JsonConvert.SerializeObject(new PerformanceMetrics(timer.Elapsed))))
            });

        return facetClassMatches;
    }

    private void SetItemsClasses(
        Command request,
        IReadOnlyCollection<GetJoinedMarkupForFacets.FacetMarkup> markupForFacets,
        IReadOnlyCollection<FacetClassMatch> facetClassMatches,
        IReadOnlyDictionary<Guid, IdName> classesIdNames)
    {
        // Single throws InvalidOperationException when the markup has no entry for a facet id, or
        // has more than one.
        var items = request.FacetMatches.Select(facet =>
        {
            var classes = markupForFacets.Single(x => x.Id == facet.MatchedFacet.Id);
            // The final class is taken from the first match at the same position, and it is null
            // when the facet got no selected class.
            var facetClassMatch = facetClassMatches.FirstOrDefault(x => x.Position == facet.Position);

            // Each class source goes through the nullable overload, so a missing id, or an id with
            // no resolved name, becomes null here instead of an entry with an empty name.
            return new ItemInfo(
                facet.Position,
                new ClassesInfo(
                    GetClassIdName(classes.Classes.ExpertlyAssigned?.Id, classesIdNames),
                    GetClassIdName(classes.Classes.ExpertlyPredicted?.First?.Id, classesIdNames),
                    GetClassIdName(classes.Classes.ExpertlyPredicted?.Second?.Id, classesIdNames),
                    GetClassIdName(classes.Classes.AutomaticPredicted?.Id, classesIdNames),
                    GetClassIdName(facetClassMatch?.ClassId, classesIdNames)),
                new FacetInfo(facet.MatchedFacet.Id, facet.PreprocessedName),
                classes.MarkedUpByCutsPercent, classes.Cuts.Select(x => x.Cut).ToArray(),
                classes.Features,
                classes.Words);
        }).ToImmutableArray();

        _context.SetItemsClasses(items);
    }

    /// <summary>
    /// Returns null both for a null id and for an id missing from the map.
    /// </summary>
    private IdName? GetClassIdName(Guid? classId, IReadOnlyDictionary<Guid, IdName> classesIdNames)
    {
        if (classId is not null && classesIdNames.TryGetValue(classId.Value, out var idName))
            return idName;
        return null;
    }
    
    /// <summary>
    /// Sources are checked in this order: selected classes, the expertly predicted search results,
    /// expertly assigned and automatically predicted. Distinct removes ids that appear more than
    /// once before the name query.
    /// </summary>
    private IReadOnlyCollection<Guid> GetClassesIds(GetResultClassesForFacetsFullData.Response facetsWithMatchedClasses)
    {
        var classIds = facetsWithMatchedClasses.FacetsWithSelectedClass.Where(facetResult => facetResult.Class is not null).Select(x => x.Class!.Id).ToList();
        foreach (var item in facetsWithMatchedClasses.MarkupForFacets)
        {
            var searchInfo = item.Classes.ExpertlyPredicted?.SearchInfo;
            if (searchInfo?.FirstClass.ClassId is not null)
                classIds.Add(searchInfo.FirstClass.ClassId.Value);
            if (searchInfo?.SecondClass.ClassId is not null)
                classIds.Add(searchInfo.SecondClass.ClassId.Value);
            if (item.Classes.ExpertlyAssigned?.Id is not null)
                classIds.Add(item.Classes.ExpertlyAssigned.Id);
            if (item.Classes.AutomaticPredicted?.Id is not null)
                classIds.Add(item.Classes.AutomaticPredicted.Id);
        }
        return classIds.Distinct().ToArray();
    }

    private FacetClassesMarkupInfo GetMarkupInfo(int position, string name, Guid? finalClassId, GetJoinedMarkupForFacets.FacetMarkup? facetMarkup, IReadOnlyDictionary<Guid, IdName> classesNameMap)
    {
        // When the facet has no markup, or no expertly predicted search info, the status falls
        // back to NotProcessed.
        var facetClassInfo = facetMarkup?.Classes.ExpertlyPredicted?.SearchInfo;
        var gtinStatus = facetClassInfo == null ? GtinStatus.NotProcessed : (GtinStatus)facetClassInfo.GtinInfo.GtinStatus;
        // GTIN details are attached only when the status is not NotProcessed. The class fields
        // call the Guid overload, so an id that has no name still appears with an empty name.
        return new(position, name,
            gtinStatus == GtinStatus.NotProcessed
                ? null
                : new(facetClassInfo!.GtinInfo.Gtin, gtinStatus, facetClassInfo.GtinInfo.ErrorMessage),
            facetClassInfo?.FirstClass.ClassId is not null
                ? new ClassSearchInfo(GetClassIdName(facetClassInfo.FirstClass.ClassId.Value, classesNameMap), facetClassInfo.FirstClass.SatisfactionType)
                : null,
            facetClassInfo?.SecondClass.ClassId is not null
                ? new ClassSearchInfo(GetClassIdName(facetClassInfo.SecondClass.ClassId.Value, classesNameMap), facetClassInfo.SecondClass.SatisfactionType)
                : null,
            facetMarkup?.Classes.ExpertlyAssigned?.Id is not null
                ? GetClassIdName(facetMarkup.Classes.ExpertlyAssigned.Id, classesNameMap)
                : null,
            facetMarkup?.Classes.AutomaticPredicted?.Id is not null
                ? GetClassIdName(facetMarkup.Classes.AutomaticPredicted.Id, classesNameMap)
                : null,
            finalClassId is not null ? GetClassIdName(finalClassId.Value, classesNameMap) : null);
    }
    /// <summary>
    /// Unlike the nullable overload, this never returns null. An unknown id yields an IdName with
    /// that id and an empty name.
    /// </summary>
    private IdName GetClassIdName(Guid id, IReadOnlyDictionary<Guid, IdName> classesNameMap)
        => classesNameMap.TryGetValue(id, out var idName) ? idName : new IdName { Id = id, Name = string.Empty};
}

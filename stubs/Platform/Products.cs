// Stand-in for the products service and facet classifier (Platform.Products.*): an item's facet is
// its trimmed lower-case name, with a stable id hashed from locality, language, name and GTIN; a
// facet gets the class of classes.json whose keyword its name holds.
using System.Security.Cryptography;
using System.Text;
using MediatR;
using Platform.Products.Contracts;
using Platform.Products.FacetClassifier.Contracts;
using Platform.Products.FacetClassifier.Contracts.Facets;
using Stubs;
using IdName = Core.Contracts.IdName;

namespace Platform.Products.Contracts
{
    public static class FacetId
    {
        public static Guid GetFacetId(int localityId, int languageId, string name, string gtin) =>
            new(MD5.HashData(Encoding.UTF8.GetBytes($"{localityId}|{languageId}|{name}|{gtin}")));
    }
}

namespace Platform.Products.App.Client
{
    using System.Collections.Immutable;

    public class Localization
    {
        public int LocalityId { get; set; }

        public int LanguageId { get; set; }
    }

    public class DocumentItem
    {
        public int Position { get; set; }

        public string Name { get; set; }

        public string Gtin { get; set; }
    }

    public class AdditionalInfo
    {
        public string UserInn { get; set; }

        public string KktRegId { get; set; }
    }

    public class Command
    {
        public Localization Localization { get; set; }

        public ImmutableArray<DocumentItem> Items { get; set; }

        public Guid PublisherId { get; set; }

        public Guid? RetailerId { get; set; }

        public AdditionalInfo AdditionalInfo { get; set; }
    }

    public record LegacyName(string Name);

    public record FacetMatchResult(int Position, string Name, string Gtin, Guid FacetId, LegacyName LegacyBrand,
        IReadOnlyCollection<LegacyName> LegacyTags);

    public class ReceiptProcessingClient
    {
        public Task<IReadOnlyCollection<FacetMatchResult>> ProcessReceiptFacetsAsync(Command command,
            CancellationToken cancellationToken)
        {
            IReadOnlyCollection<FacetMatchResult> matches = command.Items
                .Where(item => !string.IsNullOrWhiteSpace(item?.Name))
                .Select(item =>
                {
                    var name = item.Name.Trim().ToLowerInvariant();
                    return new FacetMatchResult(item.Position, name, item.Gtin,
                        FacetId.GetFacetId(command.Localization.LocalityId, command.Localization.LanguageId, name, item.Gtin),
                        null, []);
                })
                .ToArray();

            return Task.FromResult(matches);
        }
    }
}

namespace Platform.Products.FacetClassifier.Contracts
{
    public enum SatisfactionType
    {
        Satisfied,
        NotSatisfied
    }

    public record IdNameGtin(Guid Id, string Name, string Gtin);

    /// <summary>
    /// A class of classes.json.
    /// </summary>
    public record ClassEntry(Guid Id, string Name, string Keyword, IReadOnlyCollection<Guid> ParentIdsChain);
}

namespace Platform.Products.FacetClassifier.Contracts.Facets
{
    public static class GetJoinedMarkupForFacets
    {
        public record ClassRef(Guid Id);

        public record ClassSearch(Guid? ClassId, SatisfactionType SatisfactionType);

        public record GtinInfo(string Gtin, int GtinStatus, string ErrorMessage);

        public record SearchInfo(ClassSearch FirstClass, ClassSearch SecondClass, GtinInfo GtinInfo);

        public record ExpertlyPredictedClasses(ClassRef First, ClassRef Second, SearchInfo SearchInfo);

        public record FacetClasses(ClassRef ExpertlyAssigned, ExpertlyPredictedClasses ExpertlyPredicted, ClassRef AutomaticPredicted);

        public record CutInfo(string Cut);

        public record FacetMarkup(Guid Id, FacetClasses Classes, uint MarkedUpByCutsPercent, IReadOnlyCollection<CutInfo> Cuts,
            IReadOnlyCollection<string> Features, IReadOnlyCollection<string> Words);
    }
}

namespace Platform.Products.FacetClassifier.Contracts.FacetsMatching
{
    public static class GetResultClassesForFacetsFullData
    {
        public record SelectedClass(Guid Id, IReadOnlyCollection<Guid> ParentIdsChain);

        public record FacetResult(Guid Id, SelectedClass Class);

        public record Response(IReadOnlyCollection<FacetResult> FacetsWithSelectedClass,
            IReadOnlyCollection<GetJoinedMarkupForFacets.FacetMarkup> MarkupForFacets);

        /// <summary>
        /// The stand-in has no expert markup and no GTIN search, so the two flags change nothing.
        /// </summary>
        public record Query(int LocalityId, int LanguageId, IReadOnlyCollection<IdNameGtin> Facets,
            bool WithExpertMarkup, bool WithGtinSearch) : IRequest<Response>;

        /// <summary>
        /// One result and one markup for each distinct facet; the class found by keyword is the
        /// automatic prediction and the selected class.
        /// </summary>
        public sealed class QueryHandler(StubData data) : IRequestHandler<Query, Response>
        {
            public Task<Response> Handle(Query request, CancellationToken cancellationToken)
            {
                var classes = data.Read<List<ClassEntry>>("classes.json");
                var found = request.Facets.DistinctBy(facet => facet.Id)
                    .Select(facet => (facet.Id, Class: classes.FirstOrDefault(x =>
                        facet.Name?.Contains(x.Keyword, StringComparison.OrdinalIgnoreCase) == true)))
                    .ToArray();

                return Task.FromResult(new Response(
                    found.Select(x => new FacetResult(x.Id,
                        x.Class is null ? null : new SelectedClass(x.Class.Id, x.Class.ParentIdsChain ?? []))).ToArray(),
                    found.Select(x => new GetJoinedMarkupForFacets.FacetMarkup(x.Id,
                        new GetJoinedMarkupForFacets.FacetClasses(null, null,
                            x.Class is null ? null : new GetJoinedMarkupForFacets.ClassRef(x.Class.Id)),
                        0, [], [], [])).ToArray()));
            }
        }
    }
}

namespace Platform.Products.FacetClassifier.Contracts.Classes.Get
{
    public static class GetIdNamesMap
    {
        public record Query(IReadOnlyCollection<Guid> Ids) : IRequest<IReadOnlyDictionary<Guid, IdName>>;

        public sealed class QueryHandler(StubData data) : IRequestHandler<Query, IReadOnlyDictionary<Guid, IdName>>
        {
            public Task<IReadOnlyDictionary<Guid, IdName>> Handle(Query request, CancellationToken cancellationToken)
            {
                IReadOnlyDictionary<Guid, IdName> names = data.Read<List<ClassEntry>>("classes.json")
                    .Where(x => request.Ids.Contains(x.Id))
                    .ToDictionary(x => x.Id, x => new IdName { Id = x.Id, Name = x.Name });

                return Task.FromResult(names);
            }
        }
    }
}

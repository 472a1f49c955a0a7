using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID.DTOs;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Xunit;

namespace Brimeto.Tests.Cloud
{
    /// <summary>The entitlement rule over the licence server's pages, for each kind of answer.</summary>
    public class EntitlementTests
    {
        private const string Feature = "FEA-SKP-RVT-PLTN";

        private static EntitlementResponseDto Page(string nextPageKey, params string[] childFeatures) => new()
        {
            NextPageKey = nextPageKey,
            Items = new List<EntitlementItemDto>
            {
                new() { Id = "licence-1", Sku = new SkuDto { Features = new() { new FeatureDto { FeatureId = "FEA-OTHER" } },
                    Children = new() { new ProductDto { Features = childFeatures.Select(f => new FeatureDto { FeatureId = f }).ToList() } } } },
            },
        };

        private static Task<EntitlementCheckResult> Evaluate(Dictionary<(string, string), EntitlementResponseDto> server, List<EntitlementItemDto> found, bool connectLookupFailed = false) =>
            TrimbleAuthenticationProvider.EvaluateEntitlementAsync(new[] { "a1", "a2" }, connectLookupFailed, Feature, 20,
                (account, pageKey) => Task.FromResult(server.GetValueOrDefault((account, pageKey ?? ""))), found.Add);

        [Fact]
        public async Task The_feature_on_a_later_page_entitles_a_definite_no_refuses_and_a_failed_page_leaves_it_open()
        {
            var found = new List<EntitlementItemDto>();
            // Entitled: the second account's second page carries the feature on a child product,
            // although the first account's page failed.
            var entitled = await Evaluate(new() { [("a2", "")] = Page("p2"), [("a2", "p2")] = Page(null, "fea-skp-rvt-pltn") }, found);
            Assert.Equal(EntitlementCheckResult.Entitled, entitled);
            Assert.Equal("licence-1", Assert.Single(found).Id);

            // Not entitled: every account read to its last page, none with the feature.
            var refused = await Evaluate(new() { [("a1", "")] = Page(null), [("a2", "")] = Page("p2"), [("a2", "p2")] = Page(null) }, found);
            Assert.Equal(EntitlementCheckResult.NotEntitled, refused);

            // Unavailable: one page could not be read, so a "no" is not definite.
            var open = await Evaluate(new() { [("a1", "")] = Page(null) }, found);
            Assert.Equal(EntitlementCheckResult.Unavailable, open);
            Assert.Single(found);
        }
    }
}

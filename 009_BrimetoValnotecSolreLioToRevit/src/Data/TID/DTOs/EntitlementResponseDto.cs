using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.TID.DTOs
{
    /// <summary>
    /// Data Transfer Object for EMS Entitlements API response.
    /// </summary>
    public class EntitlementResponseDto
    {
        [JsonPropertyName("items")]
        public List<EntitlementItemDto>? Items { get; set; }

        /// <summary>
        /// Pagination cursor for the EMS response. When non-null, callers should re-request the
        /// same account with <c>pageKey</c> set to this value to read the next page.
        /// </summary>
        [JsonPropertyName("nextPageKey")]
        public string? NextPageKey { get; set; }
    }

    /// <summary>
    /// One licence entitlement; the parent item is returned even when the feature sits on a child
    /// product.
    /// </summary>
    public class EntitlementItemDto
    {
        /// <summary>
        /// The licence entitlement id; matched against the Connect licence identifier to resolve the plan name.
        /// </summary>
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("sku")]
        public SkuDto? Sku { get; set; }
    }

    public class SkuDto
    {
        [JsonPropertyName("features")]
        public List<FeatureDto>? Features { get; set; }

        [JsonPropertyName("children")]
        public List<ProductDto>? Children { get; set; }
    }

    /// <summary>
    /// Child product of a SKU; its features count toward the parent entitlement item.
    /// </summary>
    public class ProductDto
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("features")]
        public List<FeatureDto>? Features { get; set; }
    }

    public class FeatureDto
    {
        [JsonPropertyName("featureId")]
        public string? FeatureId { get; set; }
    }
}

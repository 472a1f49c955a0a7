using System.Text.Json.Serialization;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.TID.DTOs
{
    /// <summary>
    /// Data Transfer Object for Trimble ID user information response.
    /// </summary>
    public class TIDUserInfoResponseDTO
    {
        /// <summary>
        /// Subject identifier
        /// </summary>
        [JsonPropertyName("sub")]
        public string? Id { get; set; }

        /// <summary>
        /// User's account email
        /// </summary>
        [JsonPropertyName("email")]
        public string? Email { get; set; }

        /// <summary>
        /// User's account email verification state
        /// </summary>
        [JsonPropertyName("email_verified")]
        public bool? EmailVerified { get; set; }

        /// <summary>
        /// User's given name
        /// </summary>
        [JsonPropertyName("given_name")]
        public string? GivenName { get; set; }

        /// <summary>
        /// User's family (last) name
        /// </summary>
        [JsonPropertyName("family_name")]
        public string? FamilyName { get; set; }

        /// <summary>
        /// User's name
        /// </summary>
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }
}

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics
{
    /// <summary>
    /// The one-way hash of a Trimble Connect project identifier, carried under the
    /// <c>Connect Project Hash</c> analytics property.
    /// An opaque value: it joins a user to the Connect project they opened a model from
    /// without carrying the raw identifier off the machine.
    /// </summary>
    public readonly struct HashedProjectId
    {
        /// <summary>
        /// Construction is internal, so code outside the assembly cannot wrap a raw identifier as
        /// if it were already hashed.
        /// </summary>
        internal HashedProjectId(string value) => Value = value;

        /// <summary>The hashed value.</summary>
        public string Value { get; }
    }
}

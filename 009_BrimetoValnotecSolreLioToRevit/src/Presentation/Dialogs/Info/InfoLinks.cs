namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info
{
    /// <summary>
    /// Every web destination the Info popup links to, and the campaign tag appended to them.
    /// </summary>
    internal static class InfoLinks
    {
        /// <summary>Help Center home.</summary>
        public const string HelpCenter = "https://help.product.example";

        /// <summary>Contact page for support and feedback.</summary>
        public const string ContactSupport = "https://support.vendor.example/s/contactsupport";

        public const string ValnoTec = "https://www.product.example";

        /// <summary>
        /// The campaign tag appended to the links the popup opens.
        /// </summary>
        public const string CampaignQuery = "utm_source=valnotec_importer_revit&utm_medium=plugin&utm_campaign=info_window";

        /// <summary>
        /// Appends the campaign tag to a top-level link, before any fragment: the query string
        /// has to precede <c>#</c> or it becomes part of the fragment.
        /// </summary>
        public static string WithCampaign(string url)
        {
            // For example, "a?x=1#top" becomes "a?x=1&utm_source=...#top", and "a" becomes
            // "a?utm_source=...".
            int hash = url.IndexOf('#');
            string head = hash < 0 ? url : url.Substring(0, hash);
            string tail = hash < 0 ? string.Empty : url.Substring(hash);
            return head + (head.Contains('?') ? "&" : "?") + CampaignQuery + tail;
        }
    }
}

namespace WelleVia.Utils.BrimetoConnect
{
    /// <summary>
    /// A file made for upload, and what kind of file it is.
    /// </summary>
    public class UploadFileItem
    {
        public enum FileTypes
        {
            SOLRELIO_MODEL,
            THUMBNAIL
        }

        public string Name { get; set; }

        public FileTypes FileType { get; set; }
    }
}

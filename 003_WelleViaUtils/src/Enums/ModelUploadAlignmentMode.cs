namespace WelleVia.Utils.Enums
{
    /// <summary>
    /// Where the published model is placed. The translator's exporter names the modes a second way
    /// (None, SharedCoordinates, ProjectBasePoint, OriginalCoordinates); each of those points at
    /// the mode it names.
    /// </summary>
    public enum ModelUploadAlignmentMode
    {
        /// <summary>
        /// Moved to the shared coordinates of the survey point.
        /// </summary>
        RELATIVE_TO_SHARED_COORDINATES,

        /// <summary>
        /// Left at the model's own origin; only the units are scaled.
        /// </summary>
        GLOBAL_COORDINATES,

        /// <summary>
        /// Placed relative to the project base point.
        /// </summary>
        RELATIVE_TO_PROJECT_COORDINATES,

        None = GLOBAL_COORDINATES,
        SharedCoordinates = RELATIVE_TO_SHARED_COORDINATES,
        OriginalCoordinates = GLOBAL_COORDINATES,
        ProjectBasePoint = RELATIVE_TO_PROJECT_COORDINATES,
    }
}

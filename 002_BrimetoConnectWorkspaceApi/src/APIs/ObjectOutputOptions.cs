using System;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    /// <summary>
    /// Kept for older callers only; properties are fetched through a separate call now.
    /// </summary>
    [Obsolete("Use getObjectProperties API instead.")]
    public class ObjectOutputOptions
    {
        public bool? LoadProperties { get; set; } //Load all available properties with the objects, ignored if Output is object containing this property
    }
}

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    /// <summary>
    /// State applied to every shape of one type. When shapes overlap, a higher Priority draws over
    /// a lower one. The final state also combines the state set on each shape.
    /// </summary>
    public class ElementType
    {

        public string Type { get; set; } // Unique name of the type, shared with other sub-shapes etc.

        public int? State { get; set; } // Resulting state of all matching shapes (combined with specific shape states)

        public int? Priority { get; set; } // Priority value of the shape, lower values are rendered first and higher values over top of these

        public ColorRGBA Color { get; set; } // Color of the shape geometry or text
    }
}

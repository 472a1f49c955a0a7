/*
 * Section plane given by nullable direction and position components, an optional Id and ViewId,
 * and a flag for showing its controls; ViewSpec keeps a list of these.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class SectionPlane
    {
        public int? Id { get; set; }
        public double? DirectionX { get; set; }
        public double? DirectionY { get; set; }
        public double? DirectionZ { get; set; }
        public double? PositionX { get; set; }
        public double? PositionY { get; set; }
        public double? PositionZ { get; set; }
        public string ViewId { get; set; }
        public bool? ControlsVisible { get; set; }
    }
}

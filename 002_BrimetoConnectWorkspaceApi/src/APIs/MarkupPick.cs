/*
 * Point picked for a markup, with optional model and object references, pick type, second position
 * and direction.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class MarkupPick
    {
        /// <summary>
        /// PositionX, PositionY and PositionZ are plain doubles and default to 0 when unset, unlike
        /// the nullable Position2 and Direction values.
        /// </summary>
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double PositionZ { get; set; }
        public string ModelId { get; set; }
        public int? ObjectId { get; set; }
        public string ReferenceObjectId { get; set; }
        public PickType? Type { get; set; }
        public double? Position2X { get; set; }
        public double? Position2Y { get; set; }
        public double? Position2Z { get; set; }
        public double? DirectionX { get; set; }
        public double? DirectionY { get; set; }
        public double? DirectionZ { get; set; }
    }
}

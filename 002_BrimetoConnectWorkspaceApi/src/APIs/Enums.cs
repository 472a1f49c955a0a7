/*
 * Plain enums with the default values 0, 1, 2… in declaration order, so
 * ViewerEntityState.Highlighted is 2; inserting or reordering a member shifts every later value.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public enum ProjectionType { Perspective, Ortho }
    public enum SortDirection { Asc, Desc }
    public enum DataTableMode { Selected, Visible, All }
    public enum ViewerEntityState { Visible, Hidden, Highlighted, Selected }
    public enum PlacementType { Panel, Page }
    public enum FileActionAlertType { Info, Success, Warning, Error }
    public enum File3DStatus { None, Processing, Ready, Failed }
    public enum UnitSystem { Metric, Imperial }
    /// <summary>
    /// LengthUnit, AreaUnit and VolumeUnit list mm, cm, m, in, ft in the same order, so equal
    /// values name the same base unit; MassUnit does not follow that order.
    /// </summary>
    public enum LengthUnit { Mm, Cm, M, In, Ft }
    public enum LengthFormatting { Decimal, Fractional }
    public enum AreaUnit { Mm2, Cm2, M2, In2, Ft2 }
    public enum VolumeUnit { Mm3, Cm3, M3, In3, Ft3 }
    public enum MassUnit { G, Kg, T, Lb }
    public enum AngleUnit { Degrees, Radians }
    public enum PickType { Point, Line, Face }
    public enum MarkupType { Arrow, Cloud, Freeline, Line, Measurement, Point, Text }
    public enum MarkupAction { Added, Removed, Updated }
    public enum ModelsPanelMode { List, Tree }
    public enum ProjectCreatedStatus { Success, Failed }
    public enum UserBackgroundColor { Light, Dark, Gradient }
    public enum ViewActionType { Created, Updated, Removed, Selected }
}

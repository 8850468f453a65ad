// Stands in for Revit's API (Autodesk.Revit.DB enumerations and unit ids): the values the add-in names.
using System;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Doors = -2000023, OST_Windows = -2000014, OST_Floors = -2000032, OST_Ceilings = -2000038,
        OST_Roofs = -2000035, OST_Columns = -2000100, OST_StructuralColumns = -2001330, OST_Stairs = -2000120,
        OST_StairsRuns = -2000953, OST_StairsLandings = -2000954, OST_Ramps = -2000180, OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171, OST_Topography = -2001340, OST_Toposolid = -2001352, OST_Entourage = -2001370,
        OST_Lines = -2000051, OST_Views = -2000279,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ELEM_REFERENCE_NAME = -1002500, IS_VISIBLE_PARAM = -1012200, VIEW_DETAIL_LEVEL = -1005100,
        VIS_GRAPHICS_MODEL = -1006963, VIS_GRAPHICS_IMPORT = -1006964, CAMERA_DRIVEN_BY = -1153900,
        VIEWER_ANNOTATION_CROP_ACTIVE = -1153805, VIEWER_ATTR_DEPTH_CUE_COLOR = -1153825, VIEWER_MODEL_CLIP_BOX_ACTIVE = -1153830,
        VIEWER_SHADOW_SHOW = -1153835, VIEWER_SUN_PATH = -1153840, VIEWER_VOLUME_OF_INTEREST_CROP = -1153845,
    }

    /// <summary>A Revit type id (a spec, a group, a unit) by its name.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) => TypeId = typeId;
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is object && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length");

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:bool");
        }

        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material");
        }

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:string");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:int");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("autodesk.parameter.group:geometry");
        public static ForgeTypeId Graphics { get; } = new ForgeTypeId("autodesk.parameter.group:graphics");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("autodesk.parameter.group:materials");
        public static ForgeTypeId Visibility { get; } = new ForgeTypeId("autodesk.parameter.group:visibility");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet");
    }

    public enum LanguageType { English_USA, English_GB }
}

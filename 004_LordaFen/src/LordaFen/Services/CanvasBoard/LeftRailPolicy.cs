/*
 * Maps the current left rail view to the overview card it shows: the common operations card for
 * CommonOps and the object list for ObjectInfo, so any other view shows neither.
 */
namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 一列图标(ToolRail)与一块概览卡(InfoSection)的对应，判定下放只读策略类。
    /// </summary>
    public static class LeftRailPolicy
    {
        /// <summary>常用操作卡只在常用操作视图展示。</summary>
        public static bool ShowsCommonOps(RailView current)
        {
            return current == RailView.CommonOps;
        }

        /// <summary>对象信息卡只在对象信息视图展示。</summary>
        public static bool ShowsObjectList(RailView current)
        {
            return current == RailView.ObjectInfo;
        }
    }
}

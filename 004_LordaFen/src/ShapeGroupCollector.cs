/*
 * Turns a shape selection into combined shapes. The range is first passed through
 * ReservedMarker2.SelectChildShapes, and the node trees from ShapeGraphBuilder.SortJoinerTree are
 * then walked depth-first. Nodes at odd depths each start a group holding their shape and attached
 * range. Every group is combined into one shape in the returned range.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;
using LordaFen;

/// <summary>
/// 选中的图形
/// </summary>
internal sealed class ShapeGroupCollector
{
    private readonly IVGApplication vGApplication;
    private ShapeRange shapeRange;

    public ShapeGroupCollector(ShapeRange _shapeRange, IVGApplication _vGApplication = null)
    {
        this.shapeRange = _shapeRange;
        this.vGApplication = _vGApplication;
        if (vGApplication == null)
        {
            // Without a passed application, the attached CorelDRAW application is used.
            vGApplication = AttachBridge.CdrApplication;
        }
    }


    /// <summary>
    /// 转换
    /// </summary>
    public ShapeRange BuildCombinedShapes()
    {
        if (shapeRange == null || shapeRange.Shapes.Count == 0)
        {
            // Null or empty input gives an empty range rather than an exception.
            return vGApplication.CreateShapeRange();
        }
        shapeRange = ReservedMarker2.SelectChildShapes(shapeRange, true, vGApplication);
        List<ShapeNode> familys = new ShapeGraphBuilder(shapeRange, vGApplication).SortJoinerTree();
        List<ShapeRange> sortedShapes = new List<ShapeRange>();
        // One visited set is shared across all trees, so a node reached from two trees or through
        // a cycle is handled only once.
        HashSet<ShapeNode> nowFamilys = new HashSet<ShapeNode>();
        foreach (ShapeNode familyTree in familys)
        {
            JoinFamily(familyTree, 1, sortedShapes , nowFamilys);
        }
        ShapeRange result = vGApplication.CreateShapeRange();
        foreach (ShapeRange os in sortedShapes)
        {
            result.Add(os.Combine());
        }
        return result;
    }

    private void JoinFamily(ShapeNode cs, int layer, List<ShapeRange> shapesInBigArea, HashSet<ShapeNode> nowFamilys)
    {
        if (cs == null || cs.GetShape() == null)
        {
            return;
        }
        if (nowFamilys.Contains(cs))
        {
            //出现循环引用，跳过
            return;
        }
        nowFamilys.Add(cs);
        // Depth 1 (roots) forms a group, depth 2 is skipped, depth 3 forms a group, and so on.
        if (layer % 2 == 1)
        {
            ShapeRange os = vGApplication.CreateShapeRange();
            os.Add(cs.GetShape());

            if (cs.GetShapeRange() != null && cs.GetShapeRange().Shapes.Count > 0)
            {
                os.AddRange(cs.GetShapeRange());
            }

            shapesInBigArea.Add(os);
        }
        foreach (ShapeNode familyItem in cs.children)
        {
            JoinFamily(familyItem, layer + 1, shapesInBigArea, nowFamilys);
        }
    }
}

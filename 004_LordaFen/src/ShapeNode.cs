// 引入：Corel VGCore 图形接口
using Corel.Interop.VGCore;

// 引入：泛型集合（子节点列表）
using System.Collections.Generic;

/// <summary>
/// <see cref="ShapeNode"/> 图形对象
/// </summary>
internal sealed class ShapeNode
{
    /// <summary>
    /// 图形对象
    /// </summary>
    private Shape shape;
    /// <summary>
    /// 图形集合
    /// </summary>
    private ShapeRange shapeRange;
    /// <summary>
    /// 分组图形集合
    /// </summary>
    private ShapeRange groupRange;
    /// <summary>
    /// 图层上的所有图形集合
    /// </summary>
    public List<ShapeNode> children = new List<ShapeNode>();

    /// <summary>
    /// 关联的 VGCore 形状（可为 <c>null</c>）。
    /// </summary>
    public Shape GetShape() {
        // Returns null until SetShape is called. Shape, shape range and group range are set
        // independently, so a node may hold any of them. Children starts as an empty list.
        return shape;
    }

    /// <summary>
    /// 关联的 VGCore 形状。
    /// </summary>
    public void SetShape(Shape 形状) {
        shape = 形状;
    }

    /// <summary>
    /// 形状范围（可为 <c>null</c>）。
    /// </summary>
    public ShapeRange GetShapeRange() {
        return shapeRange;
    }

    /// <summary>
    /// 形状范围。
    /// </summary>
    public void SetShapeRange(ShapeRange 形状) {
        shapeRange = 形状;
    }

    /// <summary>
    /// 分组形状范围（可为 <c>null</c>）。
    /// </summary>
    public ShapeRange GetGroupRange() {
        return groupRange;
    }

    /// <summary>
    /// 分组形状范围。
    /// </summary>
    public void SetGroupRange(ShapeRange 形状) {
        groupRange = 形状;
    }
}

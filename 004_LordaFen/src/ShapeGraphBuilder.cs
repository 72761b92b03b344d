using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;

/// <summary>
/// Nests the shapes of a range by their bounding boxes: each shape becomes a child of the
/// smallest shape around it. A node's shape range holds its direct children, so an outline and
/// the holes inside it can be combined into one shape.
/// </summary>
internal sealed class ShapeGraphBuilder
{
    private readonly ShapeRange shapeRange;
    private readonly IVGApplication application;

    public ShapeGraphBuilder(ShapeRange shapeRange, IVGApplication application)
    {
        this.shapeRange = shapeRange;
        this.application = application;
    }

    /// <summary>The outermost nodes, largest first; the rest hang below them.</summary>
    public List<ShapeNode> SortJoinerTree()
    {
        var shapes = new List<Shape>();
        if (shapeRange != null)
        {
            for (int i = 1; i <= shapeRange.Shapes.Count; i++)
            {
                shapes.Add(shapeRange.Shapes[i]);
            }
        }
        // Larger shapes are placed first, so every possible parent exists before its children.
        shapes = shapes.OrderByDescending(s => s.SizeWidth * s.SizeHeight).ToList();
        var placed = new List<ShapeNode>();
        var roots = new List<ShapeNode>();
        foreach (Shape shape in shapes)
        {
            var node = new ShapeNode();
            node.SetShape(shape);
            ShapeNode parent = placed.Where(p => Contains(p.GetShape(), shape))
                .OrderBy(p => p.GetShape().SizeWidth * p.GetShape().SizeHeight)
                .FirstOrDefault();
            if (parent == null)
            {
                roots.Add(node);
            }
            else
            {
                parent.children.Add(node);
                if (parent.GetShapeRange() == null)
                {
                    parent.SetShapeRange(application.CreateShapeRange());
                }
                parent.GetShapeRange().Add(shape);
            }
            placed.Add(node);
        }
        return roots;
    }

    private static bool Contains(Shape outer, Shape inner)
    {
        return inner.LeftX >= outer.LeftX && inner.BottomY >= outer.BottomY
            && inner.LeftX + inner.SizeWidth <= outer.LeftX + outer.SizeWidth
            && inner.BottomY + inner.SizeHeight <= outer.BottomY + outer.SizeHeight
            && inner.SizeWidth * inner.SizeHeight < outer.SizeWidth * outer.SizeHeight;
    }
}

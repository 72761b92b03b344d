/*
 * Holds one planned result slot: its role, its placeholder card name, and the X, Y, Width and
 * Height it should occupy.
 */
namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 一个结果槽的规划（角色 + 占位卡名 + 相对原图的坐标尺寸），不含 WPF 类型，便于静态单测。
    /// </summary>
    public sealed class ResultSlot
    {
        public string Role { get; set; }
        public string Name { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

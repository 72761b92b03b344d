namespace LordaFen.Services.CanvasBoard
{
    /// <summary>The <c>kind</c> values written into the board file.</summary>
    public static class CanvasObjectKindNames
    {
        public const string Image = "image";
    }
}

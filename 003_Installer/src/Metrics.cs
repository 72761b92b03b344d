/// <summary>
/// Holds a plain value type that groups a width, a height and an expanded flag.
/// </summary>
internal static class Metrics
{
	public struct Dimensions
	{
		public int Width;
		public int Height;
		public bool IsExpanded;
	}
}

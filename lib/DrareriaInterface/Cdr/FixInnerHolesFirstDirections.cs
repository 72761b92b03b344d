namespace DrareriaInterface.Cdr
{
    /// <summary>
    /// Winding the first (outer) layer gets when inner holes are fixed.
    /// </summary>
    public static class FixInnerHolesFirstDirections
    {
        public const string Original = "original";

        public const string Clockwise = "clockwise";

        public const string CounterClockwise = "counterclockwise";
    }
}

namespace SilverUtil.Logging
{
    /// <summary>Log categories named after a feature.</summary>
    public static class LogFeatures
    {
        public const string UI = "UI";
    }
}

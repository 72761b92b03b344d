namespace SilverUtil.Logging
{
    /// <summary>Log categories named after a module.</summary>
    public static class LoggerModules
    {
        public const string AiGenerateVector = "AiGenerateVector";
    }
}

namespace LordaFen.Common
{
    /// <summary>Extras key and value marking a snapshot taken from a prompt-community template.</summary>
    public static class AiImageUiSnapshot
    {
        public const string ExtraTemplateUsageKey = "templateUsage";
        public const string ApiModeToken = "api";
    }
}

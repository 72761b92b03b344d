namespace SilverUtil
{
    /// <summary>Relative paths of the web API, joined to the base URL by the HTTP client.</summary>
    public static class ApiStringConfig
    {
        /// <summary>The prompt community's template list (query string follows).</summary>
        public const string PROMPT_COMMUNITY_LIST = "api/prompt-community/templates";

        /// <summary>One community template: this + id (+ PROMPT_FAVORITE).</summary>
        public const string PROMPT_COMMUNITY = "api/prompt-community/templates/";

        /// <summary>A template's favourite flag, after PROMPT_COMMUNITY + id.</summary>
        public const string PROMPT_FAVORITE = "/favorite";

        /// <summary>The user's favourite prompts.</summary>
        public const string PROMPT_FAVORITES = "api/prompt-favorites";
    }
}

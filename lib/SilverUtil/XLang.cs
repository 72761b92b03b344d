namespace SilverUtil
{
    /// <summary>
    /// Hidden texts. It decodes nothing: a text comes back as it is given.
    /// </summary>
    public static class XLang
    {
        /// <summary>The text as it is given.</summary>
        public static string D(string text)
        {
            return text;
        }
    }
}

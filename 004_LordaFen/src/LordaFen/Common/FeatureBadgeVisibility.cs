/*
 * A badge shows only when badges are enabled and its text has a non-whitespace character.
 */
namespace LordaFen.Common
{
    public static class FeatureBadgeVisibility
    {
        public static bool ShouldShow(string text, bool showBadges)
        {
            return showBadges && !string.IsNullOrWhiteSpace(text);
        }
    }
}

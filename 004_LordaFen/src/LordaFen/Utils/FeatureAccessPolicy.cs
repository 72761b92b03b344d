/*
 * Blocks a feature only when it needs login and nobody is logged in.
 */
namespace LordaFen.Utils
{
    public static class FeatureAccessPolicy
    {
        public static bool IsBlockedByLogin(bool requiresLogin, bool isLoggedIn) => requiresLogin && !isLoggedIn;
    }
}

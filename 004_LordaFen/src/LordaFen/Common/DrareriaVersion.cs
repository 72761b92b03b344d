/*
 * Gives version 2.4.0 as constants, and as a new VersionInfo built on each read of Hold.
 */
using SilverUtil.Models;

namespace LordaFen.Common
{
    public static class DrareriaVersion
    {
        public const int Major = 2;
        public const int Minor = 4;
        public const int Patch = 0;

        public static VersionInfo Hold => new VersionInfo(2, 4, 0);
    }
}

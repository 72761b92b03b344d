/*
 * Decides whether a license identifier is on a fixed allow list. The match is case-insensitive
 * against the exact strings in AllowedSpdx, so "mit" passes. Null, empty, or an unlisted string
 * such as "GPL-3.0" returns false.
 */
using System;

namespace LordaFen.Services.IconSource
{
    /// <summary>
    /// 图标 / 模型库许可证白名单。
    /// </summary>
    public static class IconLicenseWhitelist
    {
        private static readonly System.String[] AllowedSpdx = new System.String[]{ "MIT", "Apache-2.0", "CC-BY-4.0", "CC0-1.0", "PD" };

        public static System.Boolean IsAllowed(System.String spdx)
        {
            if (System.String.IsNullOrEmpty(spdx))
            {
                return false;
            }
            for (System.Int32 index = 0; index < IconLicenseWhitelist.AllowedSpdx.Length; index++)
            {
                if (System.String.Equals(IconLicenseWhitelist.AllowedSpdx[index], spdx, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

/*
 * Keyed icon source: keyword search with a limit, SVG fetch in a colour defaulting to #000000, and
 * a resettable rate-limit flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LordaFen.Services.IconSource;

public interface IIconSource
{
    string Key { get; }

    string DisplayName { get; }

    bool IsRateLimited { get; }

    void ResetRateLimited();

    Task<IReadOnlyList<IconItem>> SearchAsync(string keyword, int limit);

    Task<string> GetSvgAsync(IconItem item, string colorHex = "#000000");
}

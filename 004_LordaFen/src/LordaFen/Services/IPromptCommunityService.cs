/*
 * Prompt template community calls: paged listing with favorites-only, provider and query filters,
 * detail by id, setting a community favorite, and importing into prompt favorites.
 */
using System.Threading.Tasks;

namespace LordaFen.Services;

public interface IPromptCommunityService
{
    Task<PagedResultDto<PromptTemplateSummaryDto>> GetTemplatesAsync(int pageIndex, int pageSize, bool onlyFavorites, string providerKey, string q);

    Task<PromptTemplateDetailDto> GetTemplateDetailAsync(string templateId);

    Task<bool> SetCommunityFavoriteAsync(string templateId, bool isFavorited);

    Task<bool> ImportToPromptFavoritesAsync(string templateId);
}

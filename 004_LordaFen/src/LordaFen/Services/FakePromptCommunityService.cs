/*
 * Serves the community Prompt list, details and favourite toggles from memory, using 48 generated
 * templates plus id sets held in instance fields, so each call on one instance sees changes made
 * by earlier calls. Listing filters templates by status or favourite set, provider key and a title
 * or short-description keyword, then sorts them by id and pages the result. Detail lookups
 * synthesise a published entry for unknown ids and derive optional fields from the id's hash.
 * Every method completes synchronously and returns an already finished Task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LordaFen.Services
{
    /// <summary>
    /// Fake 社区 Prompt 服务。列表 / 详情 / 收藏操作共享内存中的同一个 <see cref="templates"/> 集合。
    /// </summary>
    public sealed class FakePromptCommunityService : IPromptCommunityService
    {
        /// <summary>
        /// The 48 seed templates, built once per instance; listing reorders this same list in
        /// place.
        /// </summary>
        private readonly List<CommunityTemplateEntry> templates;
        /// <summary>
        /// User favourites, compared case-insensitively, seeded with the ids of templates 1 to 4,
        /// which are all published.
        /// </summary>
        private readonly HashSet<string> favoriteIds;
        /// <summary>
        /// Ids treated as favourited even when not published. The seeded id matches no generated id
        /// (those look like ..._0_005), so it appears in neither list, and only
        /// GetTemplateDetailAsync answers it, with the disabled detail.
        /// </summary>
        private readonly HashSet<string> communityFavoriteIds;
        private readonly HashSet<string> importedTemplateIds;

        public FakePromptCommunityService()
        {
            templates = CreateSeedTemplates();
            favoriteIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                /* drareria_i18n:skip */ "1_000_000_000_000_000_0_001",
                /* drareria_i18n:skip */ "1_000_000_000_000_000_0_002",
                /* drareria_i18n:skip */ "1_000_000_000_000_000_0_003",
                /* drareria_i18n:skip */ "1_000_000_000_000_000_0_004"
            };
            communityFavoriteIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                /* drareria_i18n:skip */ "1_000_000_000_000_000_5" // 默认收藏但社区已下线，验证禁用态反称展示
            };
            importedTemplateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly string defaultCoverUrl = /* drareria_i18n:skip */ "https://drareria.cool/t/1_000_000_000_000_000_0";

        public Task<bool> ImportToPromptFavoritesAsync(string templateId)
        {
            // Any non-blank id is accepted and recorded without checking that a template exists; a
            // repeat import still returns true because HashSet.Add ignores duplicates.
            templateId = templateId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(templateId))
            {
                return Task.FromResult(false);
            }
            importedTemplateIds.Add(templateId);
            return Task.FromResult(true);
        }

        public Task<PagedResultDto<PromptTemplateSummaryDto>> GetTemplatesAsync(
            int pageIndex,
            int pageSize,
            bool onlyFavorites,
            string providerKey,
            string q)
        {
            // Out-of-range paging arguments are clamped rather than rejected: a page below 1
            // becomes 1, and size is held between 1 and 50.
            if (pageIndex < 1) pageIndex = 1;
            if (pageSize < 1) pageSize = 1;
            if (pageSize > /* drareria_i18n:skip */ 50) pageSize = 50;

            // A blank provider or query becomes null, which the filters read as no filter.
            var normalizedProvider = string.IsNullOrWhiteSpace(providerKey) ? null : providerKey.Trim();
            var normalizedQuery = string.IsNullOrWhiteSpace(q) ? null : q.Trim();

            IEnumerable<PromptTemplateSummaryDto> query = onlyFavorites
                ? EnumerateFavoriteTemplates(normalizedProvider, normalizedQuery)
                : EnumerateCommunityTemplates(normalizedProvider, normalizedQuery);

            // Materialising here runs the in-place sort and every filter once, so the count and
            // the page slice come from the same snapshot.
            var materialized = new List<PromptTemplateSummaryDto>(query);
            var total = materialized.Count;
            // At least one page is reported even for zero results. Example: 43 results with size
            // 20 give 3 pages; page 5 is clamped to 3, skip is 40, and the slice holds 3 items.
            var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
            if (pageIndex > totalPages) pageIndex = totalPages;
            var skip = (pageIndex - 1) * pageSize;
            // Both GetRange arguments are bounded, so an empty result yields GetRange(0, 0)
            // instead of throwing.
            var pageItems = materialized.GetRange(Math.Min(skip, total), Math.Max(0, Math.Min(pageSize, total - skip)));

            return Task.FromResult(new PagedResultDto<PromptTemplateSummaryDto>
            {
                PageIndex = pageIndex,
                PageSize = pageSize,
                TotalPages = totalPages,
                TotalCount = total,
                Items = pageItems
            });
        }

        public Task<PromptTemplateDetailDto> GetTemplateDetailAsync(string templateId)
        {
            var normalized = templateId ?? string.Empty;
            // Ids in the community-favourite set short-circuit to a disabled, non-importable
            // detail before any template lookup.
            if (communityFavoriteIds.Contains(normalized))
            {
                return Task.FromResult(new PromptTemplateDetailDto
                {
                    TemplateId = normalized,
                    Title = /* drareria_i18n:skip */ "已被收藏但社区已下线",
                    CoverUrl = null,
                    ProviderKey = null,
                    Status = PromptTemplateStatus.Disabled,
                    IsCommunityFavorited = true,
                    CanImport = false,
                    CannotImportReason = /* drareria_i18n:skip */ "该 Prompt 已下线（对应 INVALID_PROMPT）",
                    Keywords = new List<string>(),
                    Notices = /* drareria_i18n:skip */ new List<string> { "下线后仍保留在收藏分区时置反灰/下线态" },
                    PromptText = string.Empty,
                    NegativePrompt = null,
                    RequiredReferenceImageCount = null,
                    TutorialUrl = null,
                    UploaderDisplayName = null,
                    UploaderAvatarUrl = null
                });
            }

            // Ids match ordinally and case-sensitively here, unlike the case-insensitive favourite
            // sets.
            var internalTemplate = templates.Find(t => t.TemplateId == normalized);
            if (internalTemplate == null)
            {
                // Unknown ids get a synthetic published entry that is not added to templates, so
                // it stays importable but never appears in a list.
                internalTemplate = new CommunityTemplateEntry { TemplateId = normalized, Title = normalized + /* drareria_i18n:skip */ "（Fake 兜底）" };
                internalTemplate.CoverUrl = defaultCoverUrl;
                // The provider key derives from the id's hash: remainder 2 of 3 gives "official",
                // otherwise "all".
                internalTemplate.ProviderKey = ProviderKeyForIndex(Math.Abs(normalized.GetHashCode()));
                internalTemplate.ShortDescription = string.Empty;
                internalTemplate.Status = PromptTemplateStatus.Published;
                internalTemplate.CreatedAt = DateTime.UtcNow;
            }

            // Unlike list summaries, the detail counts membership in either favourite set.
            var favorited = favoriteIds.Contains(normalized)
                            || communityFavoriteIds.Contains(normalized);
            var internalStatus = internalTemplate.Status;
            var canImport = internalStatus == PromptTemplateStatus.Published;
            var cannotImportReason = canImport ? null : GetCannotImportReason(internalStatus);

            // The hash picks the optional fields. An even hash adds a negative prompt and a
            // tutorial link, and a multiple of 3 requires two reference images and shows the
            // official uploader; a hash of 6 gets all of them.
            var absHash = Math.Abs((normalized ?? string.Empty).GetHashCode());
            var detail = new PromptTemplateDetailDto
            {
                TemplateId = internalTemplate.TemplateId,
                Title = internalTemplate.Title,
                CoverUrl = internalTemplate.CoverUrl,
                ProviderKey = internalTemplate.ProviderKey,
                Status = internalStatus,
                IsCommunityFavorited = favorited,
                CanImport = canImport,
                CannotImportReason = cannotImportReason,
                Keywords = new List<string>
                {
                    /* drareria_i18n:skip */ "Seedream 4.0",
                    /* drareria_i18n:skip */ "1024",
                    /* drareria_i18n:skip */ "真实用户拍照",
                    /* drareria_i18n:skip */ "9:16"
                },
                Notices = /* drareria_i18n:skip */ new List<string>
                {
                    "删除较好，请依照参考图角色独立人物的瑕疵",
                    "删除误删误删误删误删误删误删误删误删误删误删误删误删误删误删误删误删法律条款",
                    "示例注意事项，仅用于 Fake 数据展示"
                },
                PromptText = /* drareria_i18n:skip */ "删除 图片的完美人脸：此人脸有严重瑕疵、不自然的皮肤问题、像素偏差、气孔轮廓、不对称的眼睛大小、面部变形，可使用风格转移提示词修复。",
                NegativePrompt = absHash % 2 == 0 ? /* drareria_i18n:skip */ "避免奇异文字，见正文示例" : null,
                RequiredReferenceImageCount = absHash % 3 == 0 ? 2 : (int?)null,
                TutorialUrl = absHash % 2 == 0 ? /* drareria_i18n:skip */ "https://drareria.cool/t/1_000_000_000_000_000_0" : null,
                UploaderDisplayName = absHash % 3 == 0 ? /* drareria_i18n:skip */ "官方" : /* drareria_i18n:skip */ "Fake 助手",
                UploaderAvatarUrl = null
            };

            return Task.FromResult(detail);
        }

        public Task<bool> SetCommunityFavoriteAsync(string templateId, bool isFavorited)
        {
            templateId = templateId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(templateId))
            {
                return Task.FromResult(false);
            }
            // Entries in the community-favourite set can only be removed here, never re-added; the
            // return value is whether the id is still in the set.
            if (communityFavoriteIds.Contains(templateId))
            {
                if (!isFavorited)
                {
                    communityFavoriteIds.Remove(templateId);
                }
                return Task.FromResult(communityFavoriteIds.Contains(templateId));
            }

            // Ids outside the seed templates cannot be favourited, even though
            // GetTemplateDetailAsync answers for them.
            var target = templates.Find(t => t.TemplateId == templateId);
            if (target == null)
            {
                return Task.FromResult(false);
            }

            if (isFavorited)
            {
                // Only published templates can be favourited; disabled or unlisted ones return
                // false without changing state.
                if (target.Status != PromptTemplateStatus.Published)
                {
                    return Task.FromResult(false);
                }
                favoriteIds.Add(templateId);
                return Task.FromResult(true);
            }

            // Unfavouriting always returns false, the new favourite state, whether or not the id
            // was present.
            favoriteIds.Remove(templateId);
            return Task.FromResult(false);
        }

        private static string ProviderKeyForIndex(int seed)
        {
            // Seeds pass their index: i = 3 gives "all" and i = 2 gives "official", so indices 2,
            // 5, ..., 47 (16 templates) are official.
            switch (Math.Abs(seed) % 3)
            {
                case 0: return /* drareria_i18n:skip */ "all";
                case 1: return /* drareria_i18n:skip */ "all";
                default: return /* drareria_i18n:skip */ "official";
            }
        }

        private IEnumerable<PromptTemplateSummaryDto> EnumerateCommunityTemplates(string providerKey, string keyword)
        {
            // Shows published templates plus any in the community-favourite set. With the seed
            // data that is 43 of 48, since 13, 26 and 39 are unlisted and 17 and 34 are disabled.
            return SortNewestFirst(templates)
                .Where(t => t.Status == PromptTemplateStatus.Published || communityFavoriteIds.Contains(t.TemplateId))
                .Where(t => string.IsNullOrWhiteSpace(providerKey) || string.Equals(t.ProviderKey, providerKey, StringComparison.OrdinalIgnoreCase))
                .Where(t => MatchesSearch(t, keyword))
                .Select(ToSummary);
        }

        private IEnumerable<PromptTemplateSummaryDto> EnumerateFavoriteTemplates(string providerKey, string keyword)
        {
            // A fresh copy is built so the union does not modify favoriteIds.
            var ids = new HashSet<string>(favoriteIds, StringComparer.OrdinalIgnoreCase);
            ids.UnionWith(communityFavoriteIds);

            return SortNewestFirst(templates)
                .Where(t => ids.Contains(t.TemplateId)
                            || communityFavoriteIds.Contains(t.TemplateId))
                .Where(t => string.IsNullOrWhiteSpace(providerKey) || string.Equals(t.ProviderKey, providerKey, StringComparison.OrdinalIgnoreCase))
                .Where(t => MatchesSearch(t, keyword))
                .Select(ToSummary);
        }

        private PromptTemplateSummaryDto ToSummary(CommunityTemplateEntry t)
        {
            // Summaries mark only user favourites, so an id held only in communityFavoriteIds
            // shows as not favourited here.
            var isFavorited = favoriteIds.Contains(t.TemplateId);
            var internalStatus = t.Status;
            var canImport = internalStatus == PromptTemplateStatus.Published;
            return new PromptTemplateSummaryDto
            {
                TemplateId = t.TemplateId,
                Title = t.Title,
                CoverUrl = t.CoverUrl,
                ProviderKey = t.ProviderKey,
                ShortDescription = t.ShortDescription,
                Status = internalStatus,
                IsCommunityFavorited = isFavorited,
                CanImport = canImport,
                CannotImportReason = canImport ? null : GetCannotImportReason(internalStatus),
                UploaderDisplayName = /* drareria_i18n:skip */ "Fake 助手",
                UploaderAvatarUrl = null,
                RequiredReferenceImageCount = t.RequiredReferenceImageCount
            };
        }

        /// <summary>关键字匹配标题 + 短描述（不匹配提示词正文）。</summary>
        private static bool MatchesSearch(CommunityTemplateEntry t, string keyword)
        {
            // A null entry or a blank keyword matches everything. Otherwise matching is a
            // case-insensitive substring test on the title, then the short description.
            if (t == null || string.IsNullOrWhiteSpace(keyword)) return true;
            keyword = keyword.Trim();
            if (keyword.Length == 0) return true;
            if (!string.IsNullOrWhiteSpace(t.Title) && t.Title.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrWhiteSpace(t.ShortDescription) && t.ShortDescription.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static IEnumerable<CommunityTemplateEntry> SortNewestFirst(List<CommunityTemplateEntry> list)
        {
            // Orders by TemplateId, ordinal and case-insensitive, sorting the shared list itself.
            // Because the ids are zero-padded, this equals ascending seed index; CreatedAt is not
            // consulted.
            list.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.TemplateId, b.TemplateId));
            return list;
        }

        private static string GetCannotImportReason(PromptTemplateStatus status)
        {
            // Disabled and Deleted give the offline text; any other non-published status, such as
            // Unlisted, gives the generic text.
            return (status == PromptTemplateStatus.Disabled || status == PromptTemplateStatus.Deleted)
                ? /* drareria_i18n:skip */ "该 Prompt 暂不可用（已下线）"
                : /* drareria_i18n:skip */ "无法导入";
        }

        private static List<CommunityTemplateEntry> CreateSeedTemplates()
        {
            var list = new List<CommunityTemplateEntry>();
            var now = DateTime.UtcNow;
            for (var i = 1; i <= 48; i++)
            {
                // The custom format 0_000 zero-pads and inserts the underscore literally: i = 5
                // gives 1_000_000_000_000_000_0_005, and i = 48 gives ..._0_048.
                var id = string.Format(/* drareria_i18n:skip */ "1_000_000_000_000_000_{0:0_000}", i);
                var status = PromptTemplateStatus.Published;
                // Disabled is checked first, so a multiple of both 17 and 13 would be Disabled;
                // within 1 to 48 no such index exists.
                if (i % 17 == 0)
                    status = PromptTemplateStatus.Disabled;
                else if (i % 13 == 0)
                    status = PromptTemplateStatus.Unlisted;

                // CreatedAt steps back 10 minutes per index, so template 48 is 480 minutes older
                // than construction, and every fourth template requires two reference images.
                list.Add(new CommunityTemplateEntry
                {
                    TemplateId = id,
                    Title = string.Format(/* drareria_i18n:skip */ "Fake Prompt {0:00}", i),
                    CoverUrl = defaultCoverUrl,
                    ProviderKey = ProviderKeyForIndex(i),
                    ShortDescription = i % 3 == 0 ? /* drareria_i18n:skip */ "响应官特审模板说明在这里渲染，同时可在详情页查看完整素材与标签。" : /* drareria_i18n:skip */ "规格卡片的短描述与长详情之分，见示例数据变体。",
                    Status = status,
                    CreatedAt = now.AddMinutes(-i * 10),
                    RequiredReferenceImageCount = i % 4 == 0 ? 2 : (int?)null
                });
            }
            return list;
        }

        private sealed class CommunityTemplateEntry
        {
            public string TemplateId { get; set; }
            public string Title { get; set; }
            public string CoverUrl { get; set; }
            public string ProviderKey { get; set; }
            public string ShortDescription { get; set; }
            public PromptTemplateStatus Status { get; set; }
            public DateTime CreatedAt { get; set; }
            public int? RequiredReferenceImageCount { get; set; }
        }
    }
}

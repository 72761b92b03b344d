/*
 * Holds a fixed table from feature id to synonym or colloquial phrases, and checks that table
 * against a list of feature items. The search code reads the table through For. The table is built
 * once in the static constructor and is keyed with ordinal, case-sensitive comparison, so an id
 * must match exactly. Validate first builds a set of known ids and a case-insensitive map from
 * title to owning feature out of the items. It then walks every alias and collects readable
 * problem strings instead of throwing; an empty result means the table passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LordaFen.Utils;

namespace LordaFen.Services.FeatureSearch
{
    /// <summary>
    /// 功能别名表——同义词 / 口语化查询。
    /// </summary>
    public static class FeatureAliases
    {
        /// <summary>
        /// Shared zero-length result that For returns for null or unlisted ids, so callers can
        /// iterate without checking for null.
        /// </summary>
        private static readonly System.String[] EmptyAliases;

        private static readonly System.Collections.Generic.Dictionary<System.String, System.String[]> AliasTable;

        static FeatureAliases()
        {
            EmptyAliases = new System.String[0];
            // Ordinal comparer: a lookup such as "Hold" instead of "hold" finds nothing and yields
            // the empty list.
            AliasTable = new System.Collections.Generic.Dictionary<System.String, System.String[]>(System.StringComparer.Ordinal){ { "hold", new System.String[]{ "载刀", "留子", "夹刀", "托刀", "保持" } }, { "add_hold", new System.String[] { "添加载刀", "载刀点", "伺操第一步" } }, { "delete_node", new System.String[]{ "删刀", "去掉这刀", "去刀", "干掉" } }, { "add_knife", new System.String[]{ "切刀", "加刀", "插入刀", "减刀入刀" } }, { "tcroute_split", new System.String[] { "过切分割", "切过编辑", "常规过切" } }, { "fully_release", new System.String[]{ "释放", "从头走", "最上面抬起" } }, { "jump", new System.String[]{ "跳过去", "起点终点换位置" } }, { "tool_change", new System.String[] { "换刀", "更换刀具", "换刀库" } }, { "set_speed", new System.String[]{ "设速度", "改进给" } }, { "swap", new System.String[]{ "换正反", "翻转轮廓", "调换方向" } }, { "swap_knife_position", new System.String[] { "补偿左右", "换左右补偿" } }, { "offset", new System.String[]{ "偏移", "偏一点", "微调位置" } }, { "pause", new System.String[]{ "暂停", "停一会" } }, { "add_view", new System.String[]{ "视图", "挂靠", "一块切" } }, { "top_tang", new System.String[]{ "上切点", "步骤点" } } };
        }

        /// <summary>该功能的别名列表；无别名返回空数组（永不返回 null）。</summary>
        public static System.Collections.Generic.IReadOnlyList<System.String> For(System.String featureId)
        {
            // Dictionary lookups throw on a null key, so null is answered before TryGetValue.
            if (featureId == null)
            {
                return EmptyAliases;
            }
            if (AliasTable.TryGetValue(featureId, out System.String[] aliases))
            {
                // The stored array itself is returned behind the read-only list type and is the
                // same instance for every caller.
                return aliases;
            }
            return EmptyAliases;
        }

        /// <summary>
        /// 校验别名表：key 必须是已知功能；别名不得为空白；别名不得与另一功能的标题重名（操作名除外）；同一别名不得指向多个功能。
        /// 返回问题列表（空 = 通过）。
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<System.String> Validate(System.Collections.Generic.IReadOnlyList<LordaFen.Utils.FeatureItem> items)
        {
            return Validate(items, AliasTable);
        }

        /// <summary>校验重载——可传自定义别名表。</summary>
        public static System.Collections.Generic.IReadOnlyList<System.String> Validate(System.Collections.Generic.IReadOnlyList<LordaFen.Utils.FeatureItem> items, System.Collections.Generic.IDictionary<System.String, System.String[]> table)
        {
            if (table == null)
            {
                throw new System.ArgumentNullException("table");
            }
            System.Collections.Generic.List<System.String> problems = new System.Collections.Generic.List<System.String>();
            // Title and alias maps ignore case, so an alias that differs from a title only in
            // letter case still counts as a clash. If two items share a title, the later item owns
            // it.
            System.Collections.Generic.Dictionary<System.String, System.String> titleOwners = new System.Collections.Generic.Dictionary<System.String, System.String>(System.StringComparer.OrdinalIgnoreCase);
            System.Collections.Generic.HashSet<System.String> knownIds = new System.Collections.Generic.HashSet<System.String>(System.StringComparer.Ordinal);
            if (items != null)
            {
                foreach (LordaFen.Utils.FeatureItem item in items)
                {
                    if (item != null)
                    {
                        // Every non-null item's id counts as known, even when its title is blank.
                        knownIds.Add(item.Id);
                        if (!System.String.IsNullOrWhiteSpace(item.Title))
                        {
                            titleOwners[item.Title] = item.Id;
                        }
                    }
                }
            }
            System.Collections.Generic.Dictionary<System.String, System.String> aliasOwners = new System.Collections.Generic.Dictionary<System.String, System.String>(System.StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.Generic.KeyValuePair<System.String, System.String[]> entry in table)
            {
                // A key with no matching item is reported, but its aliases are still checked
                // below.
                if (!knownIds.Contains(entry.Key))
                {
                    problems.Add("别名表含未知功能 " + entry.Key + " ——确认源表是否漂移（检索会静默失效）");
                }
                foreach (System.String alias in entry.Value)
                {
                    if (System.String.IsNullOrWhiteSpace(alias))
                    {
                        problems.Add("功能 " + entry.Key + " 的别名含空白词");
                        continue;
                    }
                    if (titleOwners.TryGetValue(alias, out System.String titleOwner))
                    {
                        // A clash with the owning feature's own title is allowed, and so is a
                        // phrase equal to an operation display name.
                        if (titleOwner != entry.Key && !IsOperationName(alias))
                        {
                            problems.Add("别名 \"" + alias + "\" 与功能 " + titleOwner + " 的标题重名");
                        }
                    }
                    // The first feature to claim an alias keeps it. A later feature using the same
                    // phrase is reported against that first owner, and a repeat inside the same
                    // feature is skipped without a report.
                    if (aliasOwners.TryGetValue(alias, out System.String previousOwner))
                    {
                        if (previousOwner != entry.Key)
                        {
                            problems.Add("别名 \"" + alias + "\" 重复指向功能 " + previousOwner + " 与 " + entry.Key);
                        }
                        continue;
                    }
                    aliasOwners.Add(alias, entry.Key);
                }
            }
            return problems;
        }

        /// <summary>
        /// Compares case-insensitively with each DisplayName in OperationCatalog.All and returns
        /// true on the first match.
        /// </summary>
        private static System.Boolean IsOperationName(System.String name)
        {
            System.Collections.Generic.IReadOnlyList<LordaFen.Services.CanvasBoard.OperationSpec> operations = LordaFen.Services.CanvasBoard.OperationCatalog.All;
            for (System.Int32 index = 0; index < operations.Count; index++)
            {
                if (System.String.Equals(operations[index].DisplayName, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

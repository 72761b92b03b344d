using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 结果槽规划器（纯逻辑，无业务状态）。
    /// 按一个面板操作 <see cref="OperationSpec"/> 的 <c>ResultRolesBottomUp</c> 规划出 N 个结果槽：
    /// 每个槽 = 源卡右移 (Gap) 的 bbox + 按角色取的占位名。
    /// 槽角色由面板给出，本类不硬编码角色集合。
    /// </summary>
    public static class ResultSlotPlan
    {
        public const double Gap = 60d;

        /// <summary>
        /// 按 spec 规划结果槽：每个槽 = 源卡右移 Gap 的 bbox +
        /// 按角色取的占位名（<see cref="ResultRole.PlaceholderName"/>）。
        /// spec 为 null / ResultRolesBottomUp 为空时默认生成 1 个槽（角色 null，占位名 = source.Name 本身）。
        /// </summary>
        public static List<ResultSlot> Plan(OperationSpec spec, CanvasObject source)
        {
            var slots = new List<ResultSlot>();
            if (source == null) return slots;
            var roles = spec == null ? null : spec.ResultRolesBottomUp;
            // A null or empty role list still yields one slot with a null role.
            int count = roles == null || roles.Length == 0 ? 1 : roles.Length;
            for (int i = 0; i < count; i++)
            {
                // Roles are taken in array order. A null entry becomes a null role, which names
                // the slot after the source.
                string role = roles == null || roles.Length == 0 ? null : roles[i];
                slots.Add(new ResultSlot
                {
                    Role = role,
                    Name = ResultRole.PlaceholderName(source.Name, role),
                    X = source.X + source.Width + Gap,
                    Y = source.Y,
                    Width = source.Width,
                    Height = source.Height
                });
            }
            return slots;
        }
    }
}

/*
 * Serves roles, permissions and order-stage workflow from memory. Permission and role queries
 * return fixed data built in code. The stage methods find an order by its order number in the
 * shared orders list, change stage status, timestamps, assignee and reviewer in place, and return
 * the same order object. Each change to a stage appends one log entry both to the order's own
 * Logs, when that list exists, and to the shared operationLog, so both hold the same entry object.
 * The service never moves an order from stage to stage on its own; only AssignStageAsync with a
 * next stage and AdvanceStageAsync change CurrentStage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Services;
using DrareriaShared.UI.Models;

internal sealed partial class SelroNexService : ISelroNexService
{
    /// <summary>
    /// Builds the whole catalog on each call: eight groups with SortOrder 1 to 8, holding twenty
    /// tier items in all. Each tier's MinPlan is a key of PlanTiers, which ranks the plans from 0
    /// ("free") to 4 ("shop_core"). A tier with "shop_trial" therefore has rank 2.
    /// </summary>
    private static PermissionCatalog BuildPermissionCatalog()
    {
        // Groups appear here in the same order as their SortOrder values. A new group should take
        // the next free number so the two orders still match.
        var groups = new List<PermissionGroup>
        {
            new PermissionGroup
            {
                Key = "order", Label = "订单管理", SortOrder = 1,
                Tiers =
                {
                    CreateTierItem("order_view_all", "查看范围", "free", false, false, "仅看分配给自己的订单", "看到组内及全店订单", "看到所有订单（含外部团队）"),
                    CreateTierItem("order_create", "创建订单", "free", false, false, "业务接单", "仅组长/管理员可创建"),
                    CreateTierItem("order_reassign", "转派订单", "free", false, true, "变更当前责任人（涉及账目分成）"),
                }
            },
            new PermissionGroup
            {
                Key = "cost", Label = "成本与报价", SortOrder = 2,
                Tiers =
                {
                    CreateTierItem("cost_input", "查看范围", "free", false, false, "仅看分配给自己的订单", "组内可填", "看到所有订单（含外部团队）"),
                    CreateTierItem("quote_create", "创建订单", "free", false, false, "可覆盖默认定价（经授权）", "可使用已批定价", "可设定特殊价"),
                    CreateTierItem("price_edit", "转派订单", "free", false, true, "订单内改价（留痕）", "组内改价"),
                }
            },
            new PermissionGroup
            {
                Key = "flow", Label = "流程节点", SortOrder = 3,
                Tiers =
                {
                    CreateTierItem("flow_execute", "查看范围", "free", false, false, "仅看分配给自己的订单", "看到组内及全店订单"),
                    CreateTierItem("flow_assign", "创建订单", "free", false, false, "把节点交给他人", "组内调度"),
                    CreateTierItem("flow_review", "审核节点", "free", false, false, "通过/驳回"),
                }
            },
            new PermissionGroup
            {
                Key = "account", Label = "订单账目", SortOrder = 4,
                Tiers =
                {
                    CreateTierItem("account_view_own", "查看范围", "free", false, false, "仅自己的订单盈亏"),
                    CreateTierItem("account_view_others", "创建订单", "free", false, false, "组内可见", "全店可见"),
                    CreateTierItem("account_settle", "转派订单", "free", false, true, "确认结算"),
                }
            },
            new PermissionGroup
            {
                Key = "warehouse_keeper", Label = "仓管员", SortOrder = 5,
                Tiers =
                {
                    CreateTierItem("member_manage", "员工档案", "free", false, true,
                         "",
                         "组长编辑组员",
                         "创建/编辑/离职/纸质员工档案（任意成员）",
                         "档案包含手机、身份证、住址等个人敏感信息",
                         "纸质档案、扫描存档、离职材料管理"),
                }
            },
            new PermissionGroup
            {
                Key = "system", Label = "系统与监督", SortOrder = 6,
                Tiers =
                {
                    CreateTierItem("warehouse_view", "查看范围", "shop_trial", false, false, "只读", "维护库存/入出库（后续）"),
                }
            },
            new PermissionGroup
            {
                Key = "invoice", Label = "发票管理", SortOrder = 7,
                Tiers =
                {
                    CreateTierItem("invoice_create", "查看范围", "free", false, false,
                         "开具发票（录入开票公司/金额/税点/日期）"),
                    CreateTierItem("invoice_view", "审核节点", "free", false, false,
                         "通过/驳回"),
                    CreateTierItem("invoice_manage", "转派订单", "shop_trial", false, true,
                         "查看公司已开发票（订单视图可见）",
                         "发票管理（列表/详情/搜索）",
                         "作废发票",
                         "开具采购发票"),
                }
            },
            new PermissionGroup
            {
                Key = "analysis", Label = "分析管理", SortOrder = 8,
                Tiers =
                {
                    CreateTierItem("analysis_view", "查看范围", "free", false, false,
                         "本人分析（迷你信息）"),
                    CreateTierItem("analysis_staff", "审核节点", "free", false, false,
                         "通过/驳回"),
                    CreateTierItem("analysis_all", "转派订单", "free", false, false,
                         "员工分析（共享迷你信息）",
                         "全部门分析（前期仅供智能分析）",
                         "全员讨论/AI群策（保留）"),
                }
            },
        };

        // PlanTiers and PlanLabels use the same five keys. Adding a plan to one dictionary without
        // the other leaves a rank with no label, or a label with no rank.
        return new PermissionCatalog
        {
            Groups = groups,
            PlanTiers = new Dictionary<string, int>
            {
                ["free"] = 0, ["client_vip"] = 1, ["shop_trial"] = 2, ["shop_basic"] = 3, ["shop_core"] = 4
            },
            PlanLabels = new Dictionary<string, string>
            {
                ["free"] = "免费版",
                ["client_vip"] = "客户VIP",
                ["shop_trial"] = "店铺试用",
                ["shop_basic"] = "店铺Basic",
                ["shop_core"] = "店铺Core"
            }
        };
    }

    /// <summary>
    /// Any number of description strings may follow the flags, and each becomes one line of the
    /// tier's description list in the order given. A null array gives an empty list rather than
    /// null, so callers can always enumerate Descriptions.
    /// </summary>
    private static TierItem CreateTierItem(string code, string label, string plan, bool sensitive, bool review, params string[] descriptions)
    {
        return new TierItem
        {
            Code = code,
            Label = label,
            MinPlan = plan,
            IsOwnerOnly = sensitive,
            IsSensitive = review,
            Descriptions = descriptions?.ToList() ?? new List<string>()
        };
    }

    /// <summary>
    /// Returns the object held in the permissionCatalog field, so every caller receives the same
    /// instance. A change made through one result shows up in later calls.
    /// </summary>
    public Task<PermissionCatalog> GetPermissionCatalogAsync()
    {
        return Task.FromResult(permissionCatalog);
    }

    /// <summary>
    /// Builds a new list on each call. The member and permission counts are fixed values and are
    /// not counted from staff or permission data.
    /// </summary>
    public Task<List<RoleSummary>> GetRolesAsync()
    {
        return Task.FromResult(new List<RoleSummary>
        {
            new RoleSummary { Code = "owner", Name = "店长", IsPreset = true, IsActive = true, MemberCount = 1, PermissionCount = 22 },
            new RoleSummary { Code = "admin", Name = "管理员", IsPreset = true, IsActive = true, MemberCount = 2, PermissionCount = 9 },
            new RoleSummary { Code = "leader", Name = "组长", IsPreset = true, IsActive = true, MemberCount = 1, PermissionCount = 2 },
            new RoleSummary { Code = "warehouse_keeper", Name = "仓管员", IsPreset = true, IsActive = true, MemberCount = 0, PermissionCount = 3 },
            new RoleSummary { Code = "sales_contract", Name = "业务员", IsPreset = true, IsActive = true, MemberCount = 0, PermissionCount = 2 },
        });
    }

    /// <summary>
    /// The permission list comes from StaffMember's defaults for the code and is copied with
    /// ToList. A new list of member ids is empty on every call.
    /// </summary>
    public Task<RoleDetail> GetRoleDetailAsync(string roleCode)
    {
        var permissions = StaffMember.GetRoleDefaultPermissions(roleCode);
        // IsPreset is true only for the five codes that GetRolesAsync lists. Any other code,
        // including one made by CreateRoleAsync, is reported as not preset, and its display name
        // is the code itself.
        return Task.FromResult(new RoleDetail
        {
            Code = roleCode,
            Name = GetRoleDisplayName(roleCode),
            IsPreset = roleCode == "owner" || roleCode == "admin" || roleCode == "leader" || roleCode == "warehouse_keeper" || roleCode == "sales_contract",
            IsActive = true,
            Permissions = permissions.ToList(),
            MemberIds = new List<int>()
        });
    }

    /// <summary>
    /// The code is "role_custom_" followed by the first 8 of the 32 hex digits in a GUID's "N"
    /// form, so two calls almost never produce the same code. A null permission list counts as 0
    /// permissions.
    /// </summary>
    public Task<RoleSummary> CreateRoleAsync(string name, List<string> permissions, string sourceRoleCode = null)
    {
        var code = "role_custom_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        return Task.FromResult(new RoleSummary
        {
            Code = code, Name = name, IsPreset = false, IsActive = true,
            MemberCount = 0, PermissionCount = permissions?.Count ?? 0
        });
    }

    /// <summary>
    /// A null name falls back to the role code, and a null permission list counts as 0.
    /// </summary>
    public Task<RoleSummary> UpdateRoleAsync(string roleCode, string name, List<string> permissions)
    {
        return Task.FromResult(new RoleSummary
        {
            Code = roleCode, Name = name ?? roleCode, IsPreset = false, IsActive = true,
            MemberCount = 0, PermissionCount = permissions?.Count ?? 0
        });
    }

    public Task DeleteRoleAsync(string roleCode) => Task.FromResult(0);

    public Task SetRoleActiveAsync(string roleCode, bool isActive) => Task.FromResult(0);

    /// <summary>
    /// Every member id gets the same leader baseline of five permission codes. RoleBaseline and
    /// Effective refer to one list object, so adding to either changes both.
    /// </summary>
    public Task<StaffPermissionDetail> GetStaffPermissionsAsync(int memberId)
    {
        var roleDefaults = new List<string> { "order_view_all", "account_view_others", "cost_input", "quote_create", "flow_assign" };
        return Task.FromResult(new StaffPermissionDetail
        {
            MemberId = memberId,
            RoleCode = "leader",
            RoleBaseline = roleDefaults,
            Overrides = new List<PermissionOverride>(),
            Effective = roleDefaults
        });
    }

    public Task SetStaffPermissionOverridesAsync(int memberId, List<PermissionOverride> overrides) => Task.FromResult(0);

    public Task ResetStaffPermissionOverridesAsync(int memberId) => Task.FromResult(0);

    public Task<RoleImpactReport> PreviewRoleImpactAsync(string roleCode, List<string> newPermissions)
    {
        return Task.FromResult(new RoleImpactReport
        {
            Changes = new List<MemberPermissionChange>(),
            AffectedMemberCount = 0
        });
    }

    /// <summary>
    /// Maps the five preset codes to their display names, and returns any other code unchanged
    /// rather than null.
    /// </summary>
    private static string GetRoleDisplayName(string code)
    {
        switch (code)
        {
            case "owner": return "店长";
            case "admin": return "管理员";
            case "leader": return "组长";
            case "warehouse_keeper": return "仓管员";
            case "sales_contract": return "业务员";
            default: return code;
        }
    }

    /// <summary>
    /// Reads the current user's subscription, if there is one. Only an OrderFlowGranularity of
    /// "per_stage" selects the seven-stage "grouped" template. A missing subscription, missing
    /// entitlements or any other value selects the one-stage "simple" template. For example, a user
    /// with no entry in subscriptions gets key "simple" and the single "cost" stage at index 0.
    /// </summary>
    public Task<FlowTemplate> GetFlowTemplateAsync()
    {
        var planCode = subscriptions.TryGetValue(currentUserId, out var sub) ? sub : null;
        var granularity = planCode?.Entitlements?.OrderFlowGranularity;
        string key = granularity == "per_stage" ? "grouped" : "simple";
        // In the grouped list, Index runs 0 to 6 in list order. The first and last stages cannot
        // be assigned, and only "art" and "inv" have review turned on.
        var stages = key != "simple" ? new List<FlowStage>
        {
            new FlowStage { Code = "sales", Name = "业务接单",  Index = 0, Assignable = false, ReviewerEnabled = false },
            new FlowStage { Code = "cost",  Name = "成本/报价",  Index = 1, Assignable = true, ReviewerEnabled = false },
            new FlowStage { Code = "quote", Name = "创建报价",  Index = 2, Assignable = true, ReviewerEnabled = false },
            new FlowStage { Code = "art",   Name = "美工执行",  Index = 3, Assignable = true, ReviewerEnabled = true },
            new FlowStage { Code = "pack",  Name = "包装发货",  Index = 4, Assignable = true, ReviewerEnabled = false },
            new FlowStage { Code = "inv",   Name = "库存核减",  Index = 5, Assignable = true, ReviewerEnabled = true },
            new FlowStage { Code = "done",  Name = "财务结算",  Index = 6, Assignable = false, ReviewerEnabled = false },
        } : new List<FlowStage>
        {
            new FlowStage { Code = "cost", Name = "成本/报价",  Index = 0, Assignable = false, ReviewerEnabled = false },
        };
        return Task.FromResult(new FlowTemplate { TemplateKey = key, Stages = stages });
    }

    public Task<OrderModel> SubmitStageAsync(string stageId, string artworkNote = null)
    {
        // The order detail sends its order number. An unknown number, or an order with no active
        // stage, gives null and nothing is logged.
        var order = orders.FirstOrDefault(o => o.OrderNo == stageId);
        // The stage is marked submitted and given a submit time before any check for a reviewer is
        // made.
        if (order?.ActiveStage == null) return Task.FromResult<OrderModel>(null);
        order.ActiveStage.Status = "submitted";
        order.ActiveStage.SubmittedAt = DateTime.Now;
        // A stage with no reviewer skips review and is approved at once, so it ends with both
        // SubmittedAt and ReviewedAt set. CurrentStage stays the same either way; moving on is
        // left to AdvanceStageAsync or AssignStageAsync.
        if (order.ActiveStage.Reviewer == null)
        {
            order.ActiveStage.Status = "approved";
            order.ActiveStage.ReviewedAt = DateTime.Now;
        }
        // The operator is the stage's assignee. With no assignee the name is empty and
        // OperatorMember is null. A note adds a suffix to the description only when it is not null
        // or empty.
        var entry = new OperationLogEntry
        {
            LogId = Guid.NewGuid().ToString(), EntityType = "order", EntityId = stageId,
            OperatorName = order.ActiveStage.Assignee?.Nickname ?? string.Empty,
            OperatorMember = order.ActiveStage.Assignee, Action = "提交节点", Level = LogLevel.Routine,
            Description = "提交节点「" + order.ActiveStage.StageName + "」" + (string.IsNullOrEmpty(artworkNote) ? string.Empty : "（备注：" + artworkNote), Timestamp = DateTime.Now
        };
        order.Logs?.Add(entry); operationLog.Add(entry);
        return Task.FromResult(order);
    }

    /// <summary>
    /// Like submission, this looks up the order by its order number and gives null when the order
    /// or its active stage is missing. The result is stored on the active stage without checking
    /// its current status.
    /// </summary>
    public Task<OrderModel> ReviewStageAsync(string stageId, bool approved, string reason)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == stageId);
        if (order?.ActiveStage == null) return Task.FromResult<OrderModel>(null);
        order.ActiveStage.Status = approved ? "approved" : "rejected";
        order.ActiveStage.ReviewedAt = DateTime.Now;
        // A rejection is logged at Important level and an approval at Routine level. The reason is
        // stored on the entry in both cases but appears in the description only for a rejection
        // that has a non-empty reason.
        var entry = new OperationLogEntry
        {
            LogId = Guid.NewGuid().ToString(), EntityType = "order", EntityId = stageId,
            OperatorName = order.ActiveStage.Reviewer?.Nickname ?? string.Empty, OperatorMember = order.ActiveStage.Reviewer,
            Action = approved ? "审核通过" : "审核驳回", Level = approved ? LogLevel.Routine : LogLevel.Important,
            Description = approved ? "节点「" + order.ActiveStage.StageName + "」审核通过" : "节点「" + order.ActiveStage.StageName + "」审核驳回" + (string.IsNullOrEmpty(reason) ? string.Empty : "（理由：" + reason + "）"), Reason = reason, Timestamp = DateTime.Now
        };
        order.Logs?.Add(entry); operationLog.Add(entry);
        return Task.FromResult(order);
    }

    // 节点分配 — 指定将某节点交给某成员
    public Task<OrderModel> AssignStageAsync(string stageId, int assigneeId, int? reviewerId = null, string nextStageCode = null, string stageCode = null, bool removeReviewer = false, bool removeAssignee = false)
    {
        // stageId is matched against the order number. A missing order gives null, and so does an
        // order with no active stage when no stageCode is given.
        var order = orders.FirstOrDefault(o => o.OrderNo == stageId);
        if (order == null || (order.ActiveStage == null && string.IsNullOrEmpty(stageCode)))
            return Task.FromResult<OrderModel>(null);
        // Only a stageCode that names a stage other than the current one picks a target stage. A
        // stageCode equal to CurrentStage, or one that matches no stage, falls through to the
        // next-stage or current-stage branch.
        var target = !string.IsNullOrEmpty(stageCode) && stageCode != order.CurrentStage ? order.Stages?.FirstOrDefault(s => s.StageCode == stageCode) : null;
        if (target != null)
        {
            // In this branch and the current-stage branch, a remove flag wins over an id. An
            // assigneeId of 0 or less, or a null reviewerId, leaves that person unchanged.
            if (removeAssignee)
                target.Assignee = null;
            else if (assigneeId > 0)
                target.Assignee = GetStaffBrief(assigneeId);
            if (removeReviewer)
                target.Reviewer = null;
            else if (reviewerId.HasValue)
                target.Reviewer = GetStaffBrief(reviewerId.Value);
        }
        else if (!string.IsNullOrEmpty(nextStageCode))
        {
            // Handing off to a next stage first approves the active stage. If nextStageCode
            // matches no stage, the active stage stays approved but CurrentStage does not move.
            order.ActiveStage.Status = "approved";
            order.ActiveStage.ReviewedAt = DateTime.Now;
            var created = order.Stages?.FirstOrDefault(s => s.StageCode == nextStageCode);
            // Here the assignee is always set, even for an id of 0 or less, in which case
            // GetStaffBrief returns its placeholder. The reviewer is set only when reviewerId is
            // given. CurrentStage changes only after the new stage is found.
            if (created != null) { created.Status = "waiting"; created.EnteredAt = DateTime.Now; created.Assignee = GetStaffBrief(assigneeId); if (reviewerId.HasValue) created.Reviewer = GetStaffBrief(reviewerId.Value); order.CurrentStage = nextStageCode; }
        }
        else
        {
            if (removeAssignee)
                order.ActiveStage.Assignee = null;
            else if (assigneeId > 0)
                order.ActiveStage.Assignee = GetStaffBrief(assigneeId);
            if (removeReviewer)
                order.ActiveStage.Reviewer = null;
            else if (reviewerId.HasValue)
                order.ActiveStage.Reviewer = GetStaffBrief(reviewerId.Value);
        }
        // Every successful call is logged with the fixed operator "店长", whatever the branch. The
        // next stage code appears in the description only when nextStageCode is not null.
        var entry = new OperationLogEntry
        {
            LogId = Guid.NewGuid().ToString(), EntityType = "order", EntityId = stageId,
            OperatorName = "店长", OperatorMember = FindStaffBrief("店长"), Action = "规划节点", Level = LogLevel.Routine,
            Description = "规划节点分工" + (nextStageCode != null ? "（邀请：" + nextStageCode : string.Empty), Timestamp = DateTime.Now
        };
        order.Logs?.Add(entry); operationLog.Add(entry);
        return Task.FromResult(order);
    }

    /// <summary>
    /// Never returns null. An id with no matching staff member gives a brief with StaffNo "unknown"
    /// and a placeholder nickname, so stage assignments always hold an object.
    /// </summary>
    private StaffMemberBrief GetStaffBrief(int memberId)
    {
        var staff = staffMembers.FirstOrDefault(s => s.MemberId == memberId);
        return staff == null ? new StaffMemberBrief { MemberId = memberId, StaffNo = "unknown", Nickname = "待认领" }
                            : new StaffMemberBrief { MemberId = staff.MemberId, StaffNo = staff.StaffNo, Nickname = staff.Nickname };
    }

    /// <summary>
    /// Unlike the other stage methods, this one also gives null when the order has no stage list,
    /// has no current stage code, or has a current code that no stage carries.
    /// </summary>
    public Task<OrderModel> AdvanceStageAsync(string orderId)
    {
        var order = orders.FirstOrDefault(o => o.OrderNo == orderId);
        if (order?.Stages == null || order.CurrentStage == null) return Task.FromResult<OrderModel>(null);
        // Finds the current stage by its position in Stages, so stages advance in list order and
        // not by their Index values. For example, with three stages and the current one at
        // position 1, position 2 becomes "waiting". From position 2, the order is instead marked
        // "done" with a completion time, and CurrentStage becomes null.
        int current = -1;
        for (int i = 0; i < order.Stages.Count; i++)
        { if (order.Stages[i].StageCode == order.CurrentStage) { current = i; break; } }
        if (current < 0) return Task.FromResult<OrderModel>(null);
        order.Stages[current].Status = "approved"; order.Stages[current].ReviewedAt = DateTime.Now;
        if (current + 1 < order.Stages.Count)
        {
            var next = order.Stages[current + 1];
            next.Status = "waiting"; next.EnteredAt = DateTime.Now; order.CurrentStage = next.StageCode;
        }
        else { order.Status = "done"; order.CompletedAt = DateTime.Now; order.CurrentStage = null; }
        // The description is chosen after the move. A null CurrentStage means the order is
        // finished. Otherwise the name of the new active stage is used, or its code when
        // ActiveStage cannot be found.
        var entry = new OperationLogEntry
        {
            LogId = Guid.NewGuid().ToString(), EntityType = "order", EntityId = orderId,
            OperatorName = "店长", OperatorMember = FindStaffBrief("店长"), Action = "推进节点", Level = LogLevel.Routine,
            Description = order.CurrentStage != null ? "推进至「" + (order.ActiveStage?.StageName ?? order.CurrentStage) : "全部节点完成，订单结算", Timestamp = DateTime.Now
        };
        order.Logs?.Add(entry); operationLog.Add(entry);
        return Task.FromResult(order);
    }
}

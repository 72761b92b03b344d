/*
 * Runs a WPF dialog for adding or viewing a staff member's role and per-permission grants; the
 * caller reads the results through GetStaffMember, GetRemoveRequested and GetOverrides once
 * DialogResult is true. The constructor starts loading the permission catalog and role list, and
 * PopulateStaffAsync waits up to about two seconds for that catalog before selecting the member's
 * role and loading their permissions. Permission state is kept in three linked collections: a role
 * baseline, the effective values bound to the checklist, and the set of codes that differ from the
 * baseline. On save, only the codes in that set become overrides. Reset and revoke are separate
 * actions: reset calls the service straight away, while revoke only sets a flag for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

namespace Dialogs
{
    internal sealed partial class StaffPermissionDialog : SelroNexDialogBase
    {
        private readonly ISelroNexService _selroNexService;
        /// <summary>
        /// Enables role and permission editing when true; when false, ApplyReadOnlySetup locks both
        /// and shows the read-only banner.
        /// </summary>
        private readonly bool _isAdd;

        private PermissionCatalog _catalog;
        private List<RoleSummary> _roles;

        // 角色基线（随角色下拉联动）
        private Dictionary<string, bool> _roleBaseline;
        // 当前生效值（初始=baseline，叠加个性化覆盖）
        private Dictionary<string, bool> _effective;
        // 本次相对基线被人为改动的 code 集合（保存时仅保存这些 → 个性化覆盖）
        private HashSet<string> _touched;

        private StaffMember _result;
        private bool _revoked;
        private List<PermissionOverride> _pendingOverrides;
        private int? _memberId;
        /// <summary>
        /// Set to true only by PopulateStaffAsync. It stops RoleChanged from reloading roles, keeps
        /// LoadRoleAsync from overwriting loaded effective values, and skips the UID check on save.
        /// </summary>
        private bool _isAdding;
        private bool _isOwner;
        /// <summary>
        /// True while LoadCatalogAsync fills the role combo box, so the selection change it causes
        /// does not fire a second role load through RoleChanged.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Once set, it stays true for the life of the dialog, so ShowError displays only the first
        /// error.
        /// </summary>
        private bool _suppressWarning;
        public StaffPermissionDialog(ISelroNexService selroNexService, bool isAdd = true)
        {
            InitializeComponent();
            _selroNexService = selroNexService;
            _isAdd = isAdd;
            _roleBaseline = new Dictionary<string, bool>();
            _effective = new Dictionary<string, bool>();
            _touched = new HashSet<string>();

            DeleteButton.Visibility = Visibility.Collapsed;

            ApplyReadOnlySetup();
            // Not awaited, so the dialog appears before the catalog arrives; PopulateStaffAsync
            // polls _catalog because of this.
            LoadCatalogAsync();
        }

        /// <summary>当前编辑成员（回传字段）。</summary>
        internal StaffMember GetStaffMember()
        {
            return _result;
        }

        private void SetStaffMember(StaffMember member)
        {
            _result = member;
        }

        /// <summary>是否请求吊销：true = 选择吊销并确认。</summary>
        internal bool GetRemoveRequested()
        {
            return _revoked;
        }

        private void SetRemoveRequested(bool value)
        {
            _revoked = value;
        }

        /// <summary>个性化权限覆盖；无改动时为 null。</summary>
        internal List<PermissionOverride> GetOverrides()
        {
            return _pendingOverrides;
        }

        private void SetOverrides(List<PermissionOverride> overrides)
        {
            _pendingOverrides = overrides;
        }

        /// <summary>只读查看成员时：禁止修改角色与权限，并显示只读提示。</summary>
        private void ApplyReadOnlySetup()
        {
            // Runs only in view mode (isAdd false).
            if (_isAdd) return;

            RoleComboBox.IsEnabled = false;
            PermissionChecklist.IsEnabled = false;
            ResetOverridesButton.Visibility = Visibility.Collapsed;
            ReadOnlyBanner.Visibility = Visibility.Visible;
        }

        /// <summary>加载权限目录与角色列表，填充角色下拉。</summary>
        private async Task LoadCatalogAsync()
        {
            _isLoading = true;
            try
            {
                try
                {
                    // Both requests start before either is awaited, so they run at the same time;
                    // if either fails, WhenAll throws and the catch shows one error.
                    var catalogTask = _selroNexService.GetPermissionCatalogAsync();
                    var rolesTask = _selroNexService.GetRolesAsync();
                    await Task.WhenAll(catalogTask, rolesTask);

                    _catalog = catalogTask.Result;
                    // A null role list becomes an empty one, so the later LINQ calls and
                    // GetSelectedRoleCode never see null.
                    _roles = rolesTask.Result ?? new List<RoleSummary>();
                    PermissionChecklist.Catalog = _catalog;

                    RoleComboBox.Items.Clear();
                    // Roles with a null entry or an empty name are skipped, and the rest are
                    // listed by SortOrder. Because the combo box holds only names, role codes are
                    // looked up again by name.
                    foreach (var role in _roles
                                 .Where(r => r != null && !string.IsNullOrEmpty(r.Name))
                                 .OrderBy(r => r.SortOrder))
                    {
                        RoleComboBox.Items.Add(role.Name);
                    }
                    if (RoleComboBox.Items.Count > 0)
                    {
                        // This selection raises RoleChanged, but _isLoading is still true here, so
                        // the baseline is loaded just once, in the finally block.
                        RoleComboBox.SelectedIndex = 0;
                    }
                }
                catch (Exception ex)
                {
                    ShowError("加载权限目录失败：" + ex.Message);
                }
            }
            finally
            {
                _isLoading = false;
                // Clears the loading flag before loading the baseline. If no role could be listed
                // (empty list or a failed load), no baseline is loaded.
                if (RoleComboBox.SelectedItem != null)
                {
                    await LoadRoleAsync(GetSelectedRoleCode());
                }
            }
        }

        internal async void PopulateStaffAsync(StaffMember staff)
        {
            Title = "编辑成员";
            TitleBar.Title = "编辑成员";
            _memberId = staff.MemberId;
            // From here on, LoadRoleAsync keeps existing effective values instead of resetting
            // them, and role changes in the combo box no longer reload the baseline.
            _isAdding = true;
            _isOwner = staff.IsOwner;

            // 填充基本信息字段
            InviteeUidBox.Text = string.Empty;
            InviteeUidBox.IsReadOnly = true;               // 编辑时不可改 UID
            NicknameBox.Text = staff.Nickname;
            // Role can change only in add mode and never for an owner.
            RoleComboBox.IsEnabled = _isAdd && !_isOwner;
            DeleteButton.Visibility = staff.IsActive && !_isOwner ? Visibility.Visible : Visibility.Collapsed;
            PermissionChecklist.IsOwner = _isOwner;

            // 等待权限目录就绪后，读取该成员的权限
            int guard = 0;
            // Waits in 100 ms steps for at most 20 tries (about 2 seconds). If the catalog is
            // still null after that, the method continues anyway, and ApplyChecklist will then
            // return without binding anything.
            while (_catalog == null && guard++ < 20)
            {
                await Task.Delay(100);
            }

            // 选中角色下拉
            string memberRole = staff.Role;
            for (int i = 0; i < RoleComboBox.Items.Count; i++)
            {
                // Matches by display name. If no item matches, the earlier selection (index 0 from
                // the catalog load) stays.
                if (RoleComboBox.Items[i]?.ToString() == memberRole)
                {
                    RoleComboBox.SelectedIndex = i;
                    break;
                }
            }

            if (_memberId.HasValue)
            {
                await LoadStaffPermissionsAsync(_memberId.Value);
            }
            else
            {
                await LoadRoleAsync(staff.RoleCode);
            }
        }

        /// <summary>
        /// 读取成员权限详情：角色基线 / 个性化覆盖 / 当前生效值。
        /// 读取失败或无结果时回落为所选角色的默认权限。
        /// </summary>
        private async Task LoadStaffPermissionsAsync(int memberId)
        {
            try
            {
                var detail = await _selroNexService.GetStaffPermissionsAsync(memberId);

                if (detail != null)
                {
                    _roleBaseline = ToBoolDict(detail.RoleBaseline);
                    _effective = ToBoolDict(detail.Effective);
                    if (_effective.Count == 0)
                    {
                        // An empty effective set from the server falls back to a copy of the
                        // baseline, so the checklist is never empty while a baseline exists.
                        _effective = new Dictionary<string, bool>(_roleBaseline);
                    }
                    // Codes that already have server-side overrides start out as touched, so
                    // saving again without changes resubmits them.
                    _touched = new HashSet<string>(detail.Overrides?.Select(o => o.Code) ?? Enumerable.Empty<string>());
                }
                else
                {
                    // 查询无结果 → 回落为选中角色的默认权限
                    await LoadRoleAsync(GetSelectedRoleCode());
                }
            }
            catch
            {
                await LoadRoleAsync(GetSelectedRoleCode());
            }

            // Runs on every path. After a fallback through LoadRoleAsync it binds the checklist a
            // second time, with the same values.
            ApplyChecklist();
        }

        private async Task LoadRoleAsync(string roleCode)
        {
            try
            {
                var roleDetail = await _selroNexService.GetRoleDetailAsync(roleCode);
                if (roleDetail?.Permissions == null)
                {
                    // An empty role detail is treated as a failure, so the same fallback path
                    // handles both errors and missing data.
                    throw new Exception("角色权限为空");
                }
                _roleBaseline = ToBoolDict(roleDetail.Permissions);
            }
            catch (Exception ex)
            {
                // The fallback baseline comes from StaffMember.GetRoleDefaultPermissions; if the
                // catalog is not loaded it is empty.
                _roleBaseline = RolePermDefaults(roleCode);
                string roleName = RoleComboBox.SelectedItem?.ToString() ?? roleCode;
                ShowError($"读取角色「{roleName}」权限基线失败：{ex.Message}。已使用内置默认值。");
            }

            // When _isAdding is false, a baseline change throws away all edits, so changing roles
            // in add mode starts from the new role's defaults. When it is true, effective values
            // are kept unless none exist yet.
            if (!_isAdding)
            {
                _effective = new Dictionary<string, bool>(_roleBaseline);
                _touched.Clear();
            }
            else if (_effective.Count == 0)
            {
                _effective = new Dictionary<string, bool>(_roleBaseline);
            }
            ApplyChecklist();
        }

        /// <summary>把 code→authorized 绑定到复选框。</summary>
        private void ApplyChecklist()
        {
            if (_catalog == null || _effective == null)
            {
                return;
            }
            PermissionChecklist.Values = _effective;
            var readOnlyCodes = new HashSet<string>();
            // For an owner, every code that is not an override is locked. OnValueChanged never
            // adds codes to _touched for owners, so only overrides loaded from the server stay
            // editable.
            if (_isOwner)
            {
                foreach (var code in _effective.Keys)
                {
                    if (!_touched.Contains(code))
                    {
                        readOnlyCodes.Add(code);
                    }
                }
            }

            PermissionChecklist.ReadOnlyCodes = readOnlyCodes;
            // The reset button appears only in add mode, for a non-owner with at least one
            // differing code.
            ResetOverridesButton.Visibility = (_isAdd && _touched.Count > 0 && !_isOwner)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 复选框改动 → 更新「当前值」；与角色基线一致则视为未改动（保存不写覆盖）。
        /// </summary>
        private void OnValueChanged(string code, bool authorized)
        {
            if (_effective == null)
            {
                return;
            }
            _effective[code] = authorized;

            if (!_isOwner)
            {
                // A code matches the baseline only if the baseline has it with the same value.
                // Example: the baseline has X=true; unchecking X adds it to _touched, and checking
                // it again removes it. A code missing from the baseline always counts as touched.
                if (_roleBaseline.TryGetValue(code, out bool baseline) && baseline == authorized)
                {
                    _touched.Remove(code);
                }
                else
                {
                    _touched.Add(code);
                }
            }
            ApplyChecklist();
        }

        /// <summary>
        /// 保存：回传成员基础字段；有改动的权限作为个性化覆盖回传，无改动则为 null。
        /// </summary>
        private void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            string uid = InviteeUidBox.Text?.Trim();
            // In edit mode the UID box was cleared and made read-only, so this check is skipped
            // there and InviteeUid is saved as empty.
            if (string.IsNullOrEmpty(uid) && !_isAdding)
            {
                MessageBox.Show("请填写 Google 账号", "提示",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Falls back to the default role name when nothing is selected; roleCode is then null.
            string role = RoleComboBox.SelectedItem?.ToString() ?? "员工";
            string roleCode = GetSelectedRoleCode();

            SetStaffMember(new StaffMember
            {
                MemberId = _memberId ?? 0,
                InviteeUid = uid,
                Nickname = NicknameBox.Text?.Trim() ?? string.Empty,
                Role = role,
                RoleCode = roleCode,
                IsActive = true, // 编辑场景不改状态，状态由吊销操作单独处理
            });

            // 有改动才生成覆盖列表（纯 code 集合），否则 null（不触发覆盖落库）。
            // 覆盖 = 本次改动的权限及其最终值（true=开启授予；false=关闭排除角色带来的授权）。
            if (!_isOwner && _touched.Count > 0)
            {
                // Each touched code becomes one override carrying its final value. A touched code
                // with no effective entry is sent as not granted.
                SetOverrides(_touched.Select(code => new PermissionOverride
                {
                    Code = code,
                    IsGranted = _effective.TryGetValue(code, out bool value) && value
                }).ToList());
            }
            else
            {
                SetOverrides(null);
            }

            DialogResult = true;
            Close();
        }

        // 点「恢复权限」→ 确认 → 清除该成员的个性化覆盖，权限还原为角色默认。
        private async void ResetButtonClick(object sender, RoutedEventArgs e)
        {
            // Reset needs an existing member id and never applies to owners.
            if (_isOwner || !_memberId.HasValue)
                return;

            if (MessageBox.Show("将该成员的权限恢复为角色默认？\n\n个性化权限覆盖将被清除，成员权限与所属角色一致。",
                                "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                await _selroNexService.ResetStaffPermissionOverridesAsync(_memberId.Value);
                // Local state is cleared only after the service call succeeds; if it throws, the
                // touched codes and checklist stay as they were.
                _touched.Clear();
                _effective = new Dictionary<string, bool>(_roleBaseline);
                ApplyChecklist();
            }
            catch (Exception ex)
            {
                MessageBox.Show("恢复权限失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>角色下拉变化 → 重新取该角色的默认权限作为基线，联动刷新权限列表与覆盖状态。</summary>
        private async void RoleChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isLoading || _isAdding) return; // 加载中或编辑已有成员时不联动
            await LoadRoleAsync(GetSelectedRoleCode());
        }

        // 点「吊销权限」：确认后标记吊销并关闭
        private void RevokeButtonClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要吊销该成员的权限吗？吊销后将无法访问后台。",
                                "提示", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            SetRemoveRequested(true);
            DialogResult = true;
            Close();
        }

        // 取消
        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // 统一兜底一次性错误弹窗，避免不同路径互相覆盖
        private void ShowError(string message)
        {
            if (_suppressWarning) return;
            _suppressWarning = true;
            MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private string GetSelectedRoleCode()
        {
            string roleName = RoleComboBox.SelectedItem?.ToString() ?? string.Empty;
            // Finds the role by display name and takes the first match. Returns null when nothing
            // is selected, the roles are not loaded, or no name matches.
            var role = _roles?.FirstOrDefault(r => r.Name == roleName);
            return role?.Code;
        }

        /// <summary>
        /// 兜底：仅在角色基线接口读取失败时，按角色位填入默认权限状态。
        /// </summary>
        private Dictionary<string, bool> RolePermDefaults(string roleCode)
        {
            var dict = new Dictionary<string, bool>();
            if (_catalog?.Groups == null) return dict;
            var baseline = StaffMember.GetRoleDefaultPermissions(roleCode);
            // Every tier in the catalog gets an entry, so the result lists every catalog code as
            // granted or not.
            foreach (var g in _catalog.Groups)
            {
                foreach (var t in g.Tiers)
                {
                    dict[t.Code] = baseline.Contains(t.Code);
                }
            }
            return dict;
        }

        private Dictionary<string, bool> ToBoolDict(List<string> grantedCodes)
        {
            var dict = new Dictionary<string, bool>();
            if (_catalog?.Groups == null || grantedCodes == null)
            {
                return dict;
            }
            // Grants are passed through SelroNexPermission.ExpandTiers before matching. Example:
            // with catalog tiers A and B and an expanded set of {A}, the result is {A:true,
            // B:false}. Codes outside the catalog are dropped, and a catalog that is not loaded
            // gives an empty dictionary.
            var expanded = new HashSet<string>(SelroNexPermission.ExpandTiers(grantedCodes));
            foreach (var g in _catalog.Groups)
            {
                foreach (var t in g.Tiers)
                {
                    dict[t.Code] = expanded.Contains(t.Code);
                }
            }
            return dict;
        }
    }
}

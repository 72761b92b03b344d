/*
 * Manages staff roles in a dialog. It loads the permission catalog and the role list from the
 * service, shows the selected role's tier permissions in a checklist, and compares the user's
 * edits with a saved snapshot. Switching roles, adding a role or closing the window with pending
 * edits first asks whether to save, discard or cancel. Create, rename, activate/deactivate and
 * delete requests go to the service, and their confirms and progress popups all open on one shared
 * DialogHost identifier. The flags `isLoading`, `isBusy` and `suppressSelectionChanged` keep the
 * async event handlers from running over each other. The catalog must be loaded before any
 * permission values can be built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using MaterialDesignThemes.Wpf;

namespace Dialogs
{
    /// <summary>职务管理对话框。</summary>
    internal sealed partial class RoleEditorDialog : SelroNexDialogBase
    {
        /// <summary>
        /// Every read and write of roles, details and permissions goes through this service, which
        /// the constructor supplies.
        /// </summary>
        private readonly ISelroNexService service;

        /// <summary>
        /// Set by LoadAsync. While it is null, BuildPermissionValues returns an empty map and
        /// ApplyPresetDefaults does nothing.
        /// </summary>
        private PermissionCatalog catalog;
        /// <summary>
        /// The summary shown in the header. Rename and toggle change this same object, which is
        /// also in `roles`, so rebinding the list shows the new values.
        /// </summary>
        private RoleSummary selectedRole;
        /// <summary>
        /// Null while a detail request is pending, when no role is selected, or after a failed
        /// load.
        /// </summary>
        private RoleDetail selectedDetail;

        /// <summary>
        /// True while LoadAsync runs. Retry clicks and selection changes are ignored during that
        /// time.
        /// </summary>
        private bool isLoading;

        /// <summary>SelectedItem 程序化回滚期间屏蔽 SelectionChanged 的重入标志。</summary>
        private bool suppressSelectionChanged;

        /// <summary>操作进行中的互斥标志（防止并发点击）。</summary>
        private bool isBusy;

        /// <summary>
        /// Set while the close confirmation is open, so another close attempt is cancelled without
        /// opening a second prompt.
        /// </summary>
        private bool isConfirmingClose;

        /// <summary>
        /// Set just before ConfirmCloseAsync calls Close, so OnClosing lets that close through
        /// without asking again.
        /// </summary>
        private bool allowClose;

        /// <summary>加载角色详情失败：阻止误保存导致清空工作人员权限。</summary>
        private bool detailLoadFailed;

        /// <summary>
        /// The list bound to roleList. It is changed in place, then rebound through
        /// RefreshRoleList.
        /// </summary>
        private List<RoleSummary> roles = new List<RoleSummary>();
        /// <summary>
        /// The current checklist state, keyed by tier code. The checklist callback and the preset
        /// buttons edit it.
        /// </summary>
        private Dictionary<string, bool> permissionValues = new Dictionary<string, bool>();
        /// <summary>
        /// A snapshot of the values as last loaded or saved. CountChanges compares
        /// `permissionValues` with it to find pending edits.
        /// </summary>
        private Dictionary<string, bool> savedPermissionValues = new Dictionary<string, bool>();

        /// <summary>
        /// Passes the owner flag to the checklist, then starts loading without awaiting. LoadAsync
        /// catches its own errors and shows them in the error panel.
        /// </summary>
        public RoleEditorDialog(ISelroNexService service, bool isOwner)
        {
            InitializeComponent();
            this.service = service;
            permissionChecklist.IsOwner = isOwner;

            // The Closing handler is attached before loading starts, so a close during load also
            // goes through OnClosing. With no edits yet, that close goes ahead.
            Closing += OnClosing;
            _ = LoadAsync();
        }

        /// <summary>
        /// Outcomes of the leave confirmation. Any reply other than the save or discard string maps
        /// to Cancel.
        /// </summary>
        private enum RoleDialogResult
        {
            Save,
            Discard,
            Cancel
        }

        /// <summary>
        /// Hiding the loading panel does not re-enable Save. RefreshDetail makes that decision
        /// later.
        /// </summary>
        private void SetLoading(bool loading)
        {
            loadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            if (loading)
            {
                errorPanel.Visibility = Visibility.Collapsed;
                saveButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// A null message is shown as empty text.
        /// </summary>
        private void ShowError(string message)
        {
            errorText.Text = message ?? string.Empty;
            loadingPanel.Visibility = Visibility.Collapsed;
            errorPanel.Visibility = Visibility.Visible;
            saveButton.IsEnabled = false;
        }

        /// <summary>
        /// Ignored while a load is already running, so two loads do not overwrite each other's
        /// catalog and roles.
        /// </summary>
        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            if (isLoading)
            {
                return;
            }

            await LoadAsync();
        }

        /// <summary>
        /// Fetches the role's detail and then resets both permission maps to the same values, so
        /// the change count starts at zero. On failure it sets `detailLoadFailed`, shows a message,
        /// and leaves both maps empty. RefreshDetail then disables the checklist and Save.
        /// </summary>
        private async Task LoadRoleDetailAsync(RoleSummary role)
        {
            if (role == null)
            {
                ClearDetail();
                return;
            }

            // Cleared before the await, so nothing from the previous role remains if the request
            // fails.
            detailLoadFailed = false;
            selectedDetail = null;
            try
            {
                selectedDetail = await service.GetRoleDetailAsync(role.Code);
                // A null reply is turned into an exception so it takes the same failure path as a
                // service error.
                if (selectedDetail == null)
                {
                    throw new Exception(ResourceStrings.fqv(-1226127122));
                }
            }
            catch (Exception ex)
            {
                selectedDetail = null;
                detailLoadFailed = true;
                await ShowMessageAsync(ResourceStrings.fqv(-1226127341), string.Concat(ResourceStrings.fqv(-1226127360), role.Name, ResourceStrings.fqv(-1226127313), ex.Message));
            }

            // Reading `selectedDetail.Permissions` is guarded here: `detailLoadFailed` being false
            // means the detail came back non-null.
            Dictionary<string, bool> values = !detailLoadFailed && selectedDetail.Permissions != null
                ? BuildPermissionValues(selectedDetail.Permissions)
                : new Dictionary<string, bool>();
            permissionValues = values;
            // The snapshot is a separate copy. If it shared the instance, every checkbox edit
            // would also change the snapshot and CountChanges would always return zero.
            savedPermissionValues = new Dictionary<string, bool>(values);
            permissionChecklist.SetValues(permissionValues);

            RefreshDetail();
            RefreshSelectedCount();
        }

        /// <summary>
        /// Shows the empty state when there is no role. All role actions and Save are disabled.
        /// </summary>
        private void ClearDetail()
        {
            selectedDetail = null;
            permissionValues = new Dictionary<string, bool>();
            savedPermissionValues = new Dictionary<string, bool>();
            permissionChecklist.SetValues(permissionValues);
            roleNameText.Text = string.Empty;
            presetBadge.Visibility = Visibility.Collapsed;
            customBadge.Visibility = Visibility.Collapsed;
            inactiveBadge.Visibility = Visibility.Collapsed;
            memberCountText.Text = string.Empty;
            selectedPermissionCountText.Text = string.Empty;
            renameButton.IsEnabled = false;
            toggleActiveButton.IsEnabled = false;
            deleteButton.IsEnabled = false;
            saveButton.IsEnabled = false;
        }

        /// <summary>
        /// Gives every tier code in the catalog an entry: true if it is in the expanded granted
        /// set, otherwise false. Granted codes that no catalog tier has are dropped. Example: tiers
        /// A and B with an expanded grant of {A} gives {A: true, B: false}.
        /// </summary>
        private Dictionary<string, bool> BuildPermissionValues(List<string> permissions)
        {
            var values = new Dictionary<string, bool>();
            if (catalog?.Groups == null)
            {
                return values;
            }

            // The granted list is passed through SelroNexPermission.ExpandTiers, and membership is
            // tested against its result. A null list is treated as empty.
            var granted = new HashSet<string>(SelroNexPermission.ExpandTiers(permissions ?? new List<string>()));
            foreach (PermissionGroup group in catalog.Groups)
            {
                foreach (TierItem tier in group.Tiers)
                {
                    values[tier.Code] = granted.Contains(tier.Code);
                }
            }

            return values;
        }

        /// <summary>
        /// Returns the keys whose value is true, in dictionary enumeration order. These are the
        /// codes sent for preview and update.
        /// </summary>
        private List<string> GetSelectedPermissions()
        {
            if (permissionValues != null)
            {
                return permissionValues.Where(pair => pair.Value).Select(pair => pair.Key).ToList();
            }

            return new List<string>();
        }

        /// <summary>
        /// Puts the list selection back on `selectedRole`. The suppress flag stops this
        /// programmatic change from re-entering the SelectionChanged handler.
        /// </summary>
        private void RestoreSelection()
        {
            suppressSelectionChanged = true;
            try
            {
                roleList.SelectedItem = selectedRole;
            }
            finally
            {
                suppressSelectionChanged = false;
            }
        }

        /// <summary>切换角色：有未保存改动时先确认，取消或保存失败则回滚选中。</summary>
        private async void RoleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic selection changes and changes during LoadAsync are not treated as user
            // switches.
            if (suppressSelectionChanged || isLoading)
            {
                return;
            }

            var role = roleList.SelectedItem as RoleSummary;
            if (role == null)
            {
                return;
            }

            // Roles are compared by Code, not by reference. Selecting the current role again after
            // a rebind does not reload it.
            if (selectedRole != null && role.Code == selectedRole.Code)
            {
                return;
            }

            // While another operation holds `isBusy`, the switch is refused and the list selection
            // is reverted.
            if (isBusy)
            {
                RestoreSelection();
                return;
            }

            // With no pending edits, the switch goes ahead without a prompt.
            if (!HasUnsavedChanges())
            {
                selectedRole = role;
                await LoadRoleDetailAsync(role);
                return;
            }

            // `isBusy` is held across both the prompt and the save, so other buttons and further
            // switches wait until they finish.
            isBusy = true;
            try
            {
                RoleDialogResult choice = await ConfirmLeaveAsync(false, role.Name);
                if (choice == RoleDialogResult.Cancel)
                {
                    RestoreSelection();
                    return;
                }

                // SavePermissionsAsync returns false on a failed update or a declined impact
                // prompt. In either case the old role stays selected and its edits are kept.
                if (choice == RoleDialogResult.Save && !await SavePermissionsAsync())
                {
                    RestoreSelection();
                    return;
                }

                // Discard also reaches this point. Loading the new role replaces both maps, which
                // drops the unsaved edits.
                selectedRole = role;
                await LoadRoleDetailAsync(role);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Fills the header from the selected summary. Rename, toggle and delete are enabled for
        /// any role; rename and toggle check the preset flag inside their handlers.
        /// </summary>
        private void RefreshDetail()
        {
            RoleSummary role = selectedRole;
            if (role == null)
            {
                ClearDetail();
                return;
            }

            roleNameText.Text = role.Name ?? string.Empty;
            presetBadge.Visibility = role.IsPreset ? Visibility.Visible : Visibility.Collapsed;
            customBadge.Visibility = role.IsPreset ? Visibility.Collapsed : Visibility.Visible;
            inactiveBadge.Visibility = role.IsActive ? Visibility.Collapsed : Visibility.Visible;
            // A count of zero or less uses a separate text instead of the number.
            memberCountText.Text = role.MemberCount > 0 ? role.MemberCount.ToString() + ResourceStrings.fqv(-1226126113) : ResourceStrings.fqv(-1226126158);

            renameButton.IsEnabled = true;
            toggleActiveButton.IsEnabled = true;
            deleteButton.IsEnabled = true;
            // After a failed detail load, Save and the checklist stay disabled so the empty map
            // cannot be saved over the role's permissions.
            saveButton.IsEnabled = !detailLoadFailed;
            permissionChecklist.IsEnabled = !detailLoadFailed;
            toggleActiveButton.Content = role.IsActive ? ResourceStrings.fqv(-1226126361) : ResourceStrings.fqv(-1226126568);
        }

        private void RefreshSelectedCount()
        {
            // Counts the entries whose value is true.
            int count = permissionValues == null ? 0 : permissionValues.Count(pair => pair.Value);
            selectedPermissionCountText.Text = ResourceStrings.fqv(-1226126132) + count.ToString() + ResourceStrings.fqv(-1226134548);
        }

        /// <summary>
        /// Callback from the checklist. A code without an existing entry is added.
        /// </summary>
        private void PermissionChecklist_ValueChanged(string code, bool isChecked)
        {
            if (permissionValues == null)
            {
                return;
            }

            permissionValues[code] = isChecked;
            RefreshSelectedCount();
        }

        /// <summary>
        /// For each current entry, compares the value with the snapshot; a code missing from the
        /// snapshot counts as unchecked. Example: saved {A: true, B: false} and current {A: false,
        /// B: true} gives 2. Keys that are only in the snapshot are not visited.
        /// </summary>
        private int CountChanges()
        {
            if (permissionValues == null)
            {
                return 0;
            }

            int count = 0;
            foreach (KeyValuePair<string, bool> pair in permissionValues)
            {
                bool saved;
                bool wasChecked = savedPermissionValues != null && savedPermissionValues.TryGetValue(pair.Key, out saved) && saved;
                if (wasChecked != pair.Value)
                {
                    count++;
                }
            }

            return count;
        }

        private bool HasUnsavedChanges()
        {
            return CountChanges() > 0;
        }

        /// <summary>未保存改动确认（关闭窗口 / 切换角色共用）。</summary>
        private async Task<RoleDialogResult> ConfirmLeaveAsync(bool isClosing, string targetName)
        {
            // The change count and role name go into the message. The role-switch variant also
            // names the target role.
            int changes = CountChanges();
            // With no selected role, a fixed resource string stands in for the name.
            string roleName = selectedRole != null ? selectedRole.Name : ResourceStrings.fqv(-1226127062);
            string message = isClosing
                ? string.Concat(ResourceStrings.fqv(-1226118005), roleName, ResourceStrings.fqv(-1226127013), changes.ToString(), ResourceStrings.fqv(-1226126704))
                : string.Concat(ResourceStrings.fqv(-1226118005), roleName, ResourceStrings.fqv(-1226127013), changes.ToString(), ResourceStrings.fqv(-1226127026), targetName, ResourceStrings.fqv(-1226126999));
            object result = await DialogHost.Show(
                CreateConfirm(ResourceStrings.fqv(-1226126627), message, isClosing ? ResourceStrings.fqv(-1226126601) : ResourceStrings.fqv(-1226126648), ResourceStrings.fqv(-1226114150), ResourceStrings.fqv(-1226126618), ConfirmTone.Accent),
                ResourceStrings.fqv(-1226135241));
            // A reply other than the two known strings, including a null from dismissing the
            // dialog, becomes Cancel.
            string choice = result as string;
            if (choice == ResourceStrings.fqv(-1226114770))
            {
                return RoleDialogResult.Save;
            }

            if (choice == ResourceStrings.fqv(-1226126823))
            {
                return RoleDialogResult.Discard;
            }

            return RoleDialogResult.Cancel;
        }

        /// <summary>X 关闭：有未保存改动时拦截并确认。</summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Set by ConfirmCloseAsync just before it calls Close, so the window closes without a
            // second prompt.
            if (allowClose)
            {
                return;
            }

            if (!HasUnsavedChanges())
            {
                return;
            }

            // The synchronous Closing event cannot wait for an async prompt. So the close is
            // cancelled here, and ConfirmCloseAsync closes the window again if the user agrees.
            e.Cancel = true;
            // A repeated close while the prompt is open is cancelled without opening another
            // prompt.
            if (isConfirmingClose)
            {
                return;
            }

            // Started without awaiting, because the event handler has to return right away.
            _ = ConfirmCloseAsync();
        }

        private async Task ConfirmCloseAsync()
        {
            // On Cancel, or when the save fails, the method returns and the window stays open. The
            // flag is cleared in finally either way.
            isConfirmingClose = true;
            try
            {
                RoleDialogResult choice = await ConfirmLeaveAsync(true, null);
                if (choice == RoleDialogResult.Save)
                {
                    if (!await SavePermissionsAsync())
                    {
                        return;
                    }

                    // `allowClose` is set before Close so OnClosing returns early on this second
                    // attempt.
                    allowClose = true;
                    Close();
                }
                else if (choice == RoleDialogResult.Discard)
                {
                    allowClose = true;
                    Close();
                }
            }
            finally
            {
                isConfirmingClose = false;
            }
        }

        /// <summary>
        /// The `isBusy` guard stops a second save, or any other guarded action, from starting while
        /// this save runs.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (isBusy)
            {
                return;
            }

            isBusy = true;
            try
            {
                await SavePermissionsAsync();
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>保存权限：先预览受影响的工作人员并确认，再提交变更。</summary>
        private async Task<bool> SavePermissionsAsync()
        {
            // Returns true only when the update succeeded. It returns false when no role is
            // selected, the detail failed to load, the impact prompt was declined, or the update
            // failed. Callers rely on this result to decide whether to switch roles or close.
            if (selectedRole == null)
            {
                return false;
            }

            // After a failed detail load the map is empty, so a save would send an empty
            // permission list.
            if (detailLoadFailed)
            {
                await ShowMessageAsync(ResourceStrings.fqv(-1226127270), ResourceStrings.fqv(-1226127285));
                return false;
            }

            // The codes are captured once and used for the preview, the update and the local
            // bookkeeping afterwards.
            List<string> permissionCodes = GetSelectedPermissions();

            try
            {
                // The prompt appears only when the preview reports affected members. `lostCount`
                // counts the changes marked as removals and adds an extra sentence when it is
                // above zero.
                RoleImpactReport impact = await service.PreviewRoleImpactAsync(selectedRole.Code, permissionCodes);
                if (impact != null && impact.AffectedMemberCount > 0)
                {
                    int lostCount = impact.Changes == null ? 0 : impact.Changes.Count(change => change.IsRemoval);
                    string message = string.Concat(ResourceStrings.fqv(-1226126946), impact.AffectedMemberCount.ToString(), ResourceStrings.fqv(-1226126963));
                    if (lostCount > 0)
                    {
                        message = string.Concat(message, ResourceStrings.fqv(-1226126932), lostCount.ToString(), ResourceStrings.fqv(-1226126881));
                    }

                    object result = await DialogHost.Show(
                        CreateConfirm(ResourceStrings.fqv(-1226126912), message, ResourceStrings.fqv(-1226126863), ResourceStrings.fqv(-1226114150), null, ConfirmTone.Warning),
                        ResourceStrings.fqv(-1226135241));
                    // Any reply other than the confirm string aborts the save without contacting
                    // the service.
                    if (result as string != ResourceStrings.fqv(-1226114770))
                    {
                        return false;
                    }
                }
            }
            catch
            {
            }

            // Save is disabled during the update and re-enabled in finally, whether the update
            // succeeds or fails.
            saveButton.IsEnabled = false;
            try
            {
                bool saved = await RunWithProgressAsync(
                    string.Concat(ResourceStrings.fqv(-1226126878), selectedRole.Name, ResourceStrings.fqv(-1226127087)),
                    async () =>
                    {
                        // A null name is passed with the permissions for a permission-only update.
                        RoleSummary updated = await service.UpdateRoleAsync(selectedRole.Code, null, permissionCodes);
                        // A null reply is thrown so RunWithProgressAsync reports it and returns
                        // false.
                        if (updated == null)
                        {
                            throw new Exception(ResourceStrings.fqv(-1226115232));
                        }
                    },
                    ResourceStrings.fqv(-1226127098));
                if (!saved)
                {
                    return false;
                }

                // On success the snapshot becomes a copy of the current values, so the change
                // count drops to zero. The summary count and the cached detail are updated to
                // match without a reload.
                savedPermissionValues = new Dictionary<string, bool>(permissionValues);
                selectedRole.PermissionCount = permissionCodes.Count;
                if (selectedDetail != null)
                {
                    selectedDetail.Permissions = new List<string>(permissionCodes);
                }

                return true;
            }
            finally
            {
                saveButton.IsEnabled = true;
            }
        }

        private void PresetButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries the role code. A missing Tag becomes null, which
            // ApplyPresetDefaults ignores.
            string code = (sender as Button)?.Tag as string;
            ApplyPresetDefaults(code);
        }

        /// <summary>把权限勾选刷成指定预设职务的系统默认。</summary>
        private void ApplyPresetDefaults(string code)
        {
            // Overwrites every catalog tier with the preset's default permissions. The snapshot is
            // left alone, so the result counts as unsaved changes until it is saved.
            if (catalog?.Groups == null || string.IsNullOrEmpty(code))
            {
                return;
            }

            var defaults = new HashSet<string>(SelroNexPermission.ExpandTiers(StaffMember.GetRoleDefaultPermissions(code)));
            foreach (PermissionGroup group in catalog.Groups)
            {
                foreach (TierItem tier in group.Tiers)
                {
                    permissionValues[tier.Code] = defaults.Contains(tier.Code);
                }
            }

            // The checklist is handed the whole map after the bulk change.
            permissionChecklist.SetValues(permissionValues);
            RefreshSelectedCount();
        }

        private async void AddRoleButton_Click(object sender, RoutedEventArgs e)
        {
            // `isBusy` is held for the whole create flow, including any leave prompt that follows.
            if (isBusy)
            {
                return;
            }

            isBusy = true;
            try
            {
                RoleSummary createdRole = null;
                // Copy sources are the active roles, with presets first, then sorted by name.
                List<RoleSummary> copySources = roles
                    .Where(role => role.IsActive)
                    .OrderBy(role => role.IsPreset ? 0 : 1)
                    .ThenBy(role => role.Name)
                    .ToList();
                var dialog = new RoleEditorDialog2(DialogMode.Create, string.Empty, copySources);
                dialog.SetDialogIdentifier(ResourceStrings.fqv(-1226135241));
                // The handler returns null on success or a message string on failure. When
                // copying, it fetches the source's permissions first and returns a message without
                // creating anything if they are missing or the fetch throws.
                dialog.SubmitHandler = async request =>
                {
                    var permissions = new List<string>();
                    if (!string.IsNullOrEmpty(request.CopyFromCode))
                    {
                        try
                        {
                            RoleDetail source = await service.GetRoleDetailAsync(request.CopyFromCode);
                            if (source?.Permissions == null)
                            {
                                return ResourceStrings.fqv(-1226127223);
                            }

                            permissions = new List<string>(source.Permissions);
                        }
                        catch (Exception ex)
                        {
                            return ResourceStrings.fqv(-1226127200) + ex.Message;
                        }
                    }

                    try
                    {
                        // An empty copy code is sent as null.
                        createdRole = await service.CreateRoleAsync(request.Name, permissions, string.IsNullOrEmpty(request.CopyFromCode) ? null : request.CopyFromCode);
                        // `createdRole` is captured by this closure and read after the dialog
                        // returns.
                        return createdRole == null ? ResourceStrings.fqv(-1226118347) : null;
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                };

                object result = await DialogHost.Show(dialog, ResourceStrings.fqv(-1226135241));
                // The result must be a RoleRequest and the create call must have returned a role.
                // Otherwise nothing changes.
                if (!(result is RoleRequest) || createdRole == null)
                {
                    return;
                }

                // The new role is added and shown in the list while the old role stays selected,
                // because switching may still need a prompt.
                roles.Add(createdRole);
                RefreshRoleList(selectedRole);

                // If there are pending edits, cancelling or a failed save keeps the current role
                // selected; the new role remains in the list.
                if (HasUnsavedChanges())
                {
                    RoleDialogResult choice = await ConfirmLeaveAsync(false, createdRole.Name);
                    if (choice == RoleDialogResult.Cancel)
                    {
                        return;
                    }

                    if (choice == RoleDialogResult.Save && !await SavePermissionsAsync())
                    {
                        return;
                    }
                }

                // Only now does the selection move to the new role and its detail load.
                selectedRole = createdRole;
                RefreshRoleList(createdRole);
                await LoadRoleDetailAsync(createdRole);
            }
            finally
            {
                isBusy = false;
            }
        }

        private async void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selected role, or while another operation holds `isBusy`, the click is
            // ignored.
            if (selectedRole == null || isBusy)
            {
                return;
            }

            // Preset roles cannot be renamed. A message is shown and nothing is sent.
            if (selectedRole.IsPreset)
            {
                await ShowMessageAsync(ResourceStrings.fqv(-1226126401), ResourceStrings.fqv(-1226126418));
                return;
            }

            isBusy = true;
            try
            {
                RoleSummary role = selectedRole;
                var dialog = new RoleEditorDialog2(DialogMode.Rename, role.Name, null);
                dialog.SetDialogIdentifier(ResourceStrings.fqv(-1226135241));
                dialog.SubmitHandler = async request =>
                {
                    // The rename sends the cached detail's saved permissions when they exist, so
                    // unsaved checklist edits are not saved by a rename. Only without a detail are
                    // the current selections used.
                    List<string> permissions = selectedDetail?.Permissions != null
                        ? new List<string>(selectedDetail.Permissions)
                        : GetSelectedPermissions();
                    try
                    {
                        RoleSummary updated = await service.UpdateRoleAsync(role.Code, request.Name, permissions);
                        return updated == null ? ResourceStrings.fqv(-1226127161) : null;
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                };

                // Null when the dialog returns anything other than a RoleRequest, for example when
                // it is cancelled.
                var renamed = await DialogHost.Show(dialog, ResourceStrings.fqv(-1226135241)) as RoleRequest;
                if (renamed == null)
                {
                    return;
                }

                // The local summary and detail are updated in place instead of reloaded, and the
                // list is then rebound to show the new name.
                role.Name = renamed.Name;
                if (selectedDetail != null)
                {
                    selectedDetail.Name = renamed.Name;
                }

                RefreshRoleList(role);
                RefreshDetail();
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>职务启用/停用切换（确认后提交）。</summary>
        private async void ToggleActiveButton_Click(object sender, RoutedEventArgs e)
        {
            // Only preset roles can be activated or deactivated here. For custom roles a message
            // is shown instead.
            if (selectedRole == null || isBusy)
            {
                return;
            }

            if (!selectedRole.IsPreset)
            {
                await ShowMessageAsync(ResourceStrings.fqv(-1226126381), ResourceStrings.fqv(-1226126396));
                return;
            }

            // The requested state is the opposite of the current one. The role is captured so
            // later steps use it even if the selection changes.
            bool isActivating = !selectedRole.IsActive;
            RoleSummary role = selectedRole;

            object result = await DialogHost.Show(
                CreateConfirm(
                    isActivating ? ResourceStrings.fqv(-1226126568) : ResourceStrings.fqv(-1226126361),
                    isActivating
                        ? string.Concat(ResourceStrings.fqv(-1226126517), role.Name, ResourceStrings.fqv(-1226126468))
                        : string.Concat(ResourceStrings.fqv(-1226126583), role.Name, ResourceStrings.fqv(-1226126534)),
                    isActivating ? ResourceStrings.fqv(-1226126177) : ResourceStrings.fqv(-1226161692),
                    ResourceStrings.fqv(-1226114150),
                    null,
                    isActivating ? ConfirmTone.Accent : ConfirmTone.Warning),
                ResourceStrings.fqv(-1226135241));
            // Anything other than the confirm string leaves the role unchanged.
            if (result as string != ResourceStrings.fqv(-1226114770))
            {
                return;
            }

            // The local flag is flipped only after the service call succeeds. Then the list and
            // header are refreshed.
            bool done = await RunWithProgressAsync(
                string.Concat(isActivating ? ResourceStrings.fqv(-1226126205) : ResourceStrings.fqv(-1226126188), role.Name, ResourceStrings.fqv(-1226127087)),
                () => service.SetRoleActiveAsync(role.Code, isActivating),
                isActivating ? ResourceStrings.fqv(-1226126568) : ResourceStrings.fqv(-1226126361));
            if (!done)
            {
                return;
            }

            role.IsActive = isActivating;
            RefreshRoleList(role);
            RefreshDetail();
        }

        /// <summary>
        /// Builds the confirm content used by every prompt here, all on the same host identifier.
        /// </summary>
        private SelroNexConfirmContent CreateConfirm(string title, string message, string primaryText, string secondaryText, string tertiaryText, ConfirmTone tone)
        {
            return new SelroNexConfirmContent
            {
                Title = title,
                Message = message,
                PrimaryText = primaryText,
                SecondaryText = secondaryText,
                TertiaryText = tertiaryText,
                Tone = tone,
                DialogHostIdentifier = ResourceStrings.fqv(-1226135241)
            };
        }

        /// <summary>
        /// A one-button warning popup with the secondary button hidden. It returns once the popup
        /// is closed.
        /// </summary>
        private static async Task ShowMessageAsync(string title, string message)
        {
            await DialogHost.Show(new SelroNexConfirmContent
            {
                Title = title,
                Message = message,
                PrimaryText = ResourceStrings.fqv(-1226127049),
                ShowSecondary = false,
                Tone = ConfirmTone.Warning,
                DialogHostIdentifier = ResourceStrings.fqv(-1226135241)
            }, ResourceStrings.fqv(-1226135241));
        }

        /// <summary>执行操作；超过 300 毫秒仍未完成时显示进度弹窗，失败时显示错误。</summary>
        private static async Task<bool> RunWithProgressAsync(string progressMessage, Func<Task> operation, string errorTitle)
        {
            // Starts a 300 ms timer and opens the progress popup only if the operation has not
            // finished by then. Service errors close the popup and go to ErrorNotifier. Other
            // errors are shown inside the progress view, which is opened if needed and awaited
            // until the user closes it. Returns true only on success.
            var progressView = new LoadingDialogView(progressMessage);
            progressView.SetDialogIdentifier(ResourceStrings.fqv(-1226135241));
            bool isDialogShown = false;
            bool isOperationFinished = false;
            var autoShowTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300d) };
            autoShowTimer.Tick += (sender, e) =>
            {
                // Stopping the timer on its first tick means the popup is opened at most once.
                autoShowTimer.Stop();
                if (isOperationFinished)
                {
                    return;
                }

                isDialogShown = true;
                _ = DialogHost.Show(progressView, ResourceStrings.fqv(-1226135241));
            };
            autoShowTimer.Start();

            try
            {
                await operation();
                // The finished flag is set before the timer stops, and a tick that still runs
                // checks it and does nothing.
                isOperationFinished = true;
                autoShowTimer.Stop();
                if (isDialogShown)
                {
                    DialogHostSafe.Close(ResourceStrings.fqv(-1226135241), null);
                }

                return true;
            }
            catch (Exception ex)
            {
                isOperationFinished = true;
                autoShowTimer.Stop();
                if (ErrorNotifier.IsServiceError(ex))
                {
                    if (isDialogShown)
                    {
                        DialogHostSafe.Close(ResourceStrings.fqv(-1226135241), null);
                    }

                    ErrorNotifier.TryShowError(ex, errorTitle, ResourceStrings.fqv(-1226135241));
                    return false;
                }

                // If the popup is already open, the view just changes to show the error.
                progressView.ShowError(ex.Message);
                if (!isDialogShown)
                {
                    await DialogHost.Show(progressView, ResourceStrings.fqv(-1226135241));
                }

                return false;
            }
        }

        /// <summary>
        /// Loads the permission catalog and the roles, and shows the first role (or the one still
        /// selected); a failure shows the error panel with its retry button.
        /// </summary>
        private async Task LoadAsync()
        {
            // `isLoading` stays set until finally, which blocks retries and selection handling for
            // the whole load.
            isLoading = true;
            SetLoading(true);
            try
            {
                catalog = await service.GetPermissionCatalogAsync();
                permissionChecklist.Catalog = catalog;
                roles = await service.GetRolesAsync() ?? new List<RoleSummary>();
                // On a retry or reload, the role that was selected before is kept by Code.
                // Otherwise the first role is used, or null for an empty list, in which case
                // LoadRoleDetailAsync shows the empty detail.
                RoleSummary role = roles.FirstOrDefault(r => selectedRole != null && r.Code == selectedRole.Code) ?? roles.FirstOrDefault();
                selectedRole = role;
                RefreshRoleList(role);
                // The loading panel is hidden before the detail request. LoadRoleDetailAsync
                // handles its own errors, so a detail failure does not show the load error panel.
                SetLoading(false);
                await LoadRoleDetailAsync(role);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>Rebinds the role list and selects <paramref name="select"/> without treating it as a switch.</summary>
        private void RefreshRoleList(RoleSummary select)
        {
            // Setting ItemsSource to null and then back forces a rebind, so renamed or new entries
            // in the same list instance appear. The suppress flag keeps the selection from
            // counting as a switch.
            suppressSelectionChanged = true;
            try
            {
                roleList.ItemsSource = null;
                roleList.ItemsSource = roles;
                roleList.SelectedItem = select;
            }
            finally
            {
                suppressSelectionChanged = false;
            }
        }

        /// <summary>删除职务：确认后提交，成功后从列表移除并选中第一个职务。</summary>
        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selected role, or while `isBusy` is set, the click is ignored.
            if (selectedRole == null || isBusy)
            {
                return;
            }

            isBusy = true;
            try
            {
                RoleSummary role = selectedRole;
                object result = await DialogHost.Show(
                    CreateConfirm("删除职务", "确定删除职务「" + role.Name + "」？", "删除", ResourceStrings.fqv(-1226114150), null, ConfirmTone.Warning),
                    ResourceStrings.fqv(-1226135241));
                // Any reply other than the confirm string cancels the delete.
                if (result as string != ResourceStrings.fqv(-1226114770))
                {
                    return;
                }

                if (!await RunWithProgressAsync("正在删除职务「" + role.Name + "」", () => service.DeleteRoleAsync(role.Code), "删除职务失败"))
                {
                    return;
                }

                // After the delete the first remaining role is selected, or null when the list is
                // empty. Loading it replaces both maps, so edits to the deleted role are dropped
                // without a prompt.
                roles.Remove(role);
                selectedRole = roles.FirstOrDefault();
                RefreshRoleList(selectedRole);
                await LoadRoleDetailAsync(selectedRole);
            }
            finally
            {
                isBusy = false;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Goes through OnClosing, so pending edits still trigger the leave prompt.
            Close();
        }
    }
}

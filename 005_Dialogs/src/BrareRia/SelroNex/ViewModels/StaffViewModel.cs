/*
 * Backs a staff list screen: it loads members from the service, marks which one is the signed-in
 * user, and exposes a load state that drives empty and error views. The add, edit, role and
 * invitation commands each open a modal dialog owned by the window given to SetOwnerWindow, write
 * the dialog's result through the service, and then reload the list. Permission and feature flags
 * come from injected delegates that default to false, so with none supplied every gate is closed.
 * The first load starts from the constructor without being awaited.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Dialogs;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels;

internal sealed class StaffViewModel : BindableBase
{
    private readonly ISelroNexService _service;
    private readonly Func<string, bool> _hasPermission;
    private readonly int? _currentUserId;
    private readonly Func<bool> _roleManagementEnabled;
    private readonly Func<bool> _canInviteBySubscription;
    /// <summary>
    /// Set to true only when a load finds the current user flagged as owner. Nothing resets it to
    /// false, and it is passed to the role editor.
    /// </summary>
    private bool _isOwner;
    private ObservableCollection<StaffMember> _staff;
    private LoadState _state;
    private readonly DelegateCommand _addStaffCommand;
    private readonly DelegateCommand<StaffMember> _editStaffCommand;
    private readonly DelegateCommand _manageRolesCommand;
    private readonly DelegateCommand _invitationListCommand;
    private readonly DelegateCommand _reloadCommand;
    private Window _ownerWindow;

    public StaffViewModel(ISelroNexService service,
        Func<string, bool> hasPermission = null,
        int? currentUserId = null,
        Func<bool> roleManagementEnabled = null,
        Func<bool> canInviteBySubscription = null)
    {
        _service = service;
        // Missing delegates fall back to always-false, so a caller that omits them gets a view
        // model with permission, role-management and subscription checks turned off.
        _hasPermission = hasPermission ?? ((string _) => false);
        _currentUserId = currentUserId;
        _roleManagementEnabled = roleManagementEnabled ?? (() => false);
        _canInviteBySubscription = canInviteBySubscription ?? (() => false);
        _addStaffCommand = new DelegateCommand(AddStaff);
        _editStaffCommand = new DelegateCommand<StaffMember>(EditStaff);
        _manageRolesCommand = new DelegateCommand(OpenRoleEditor);
        _invitationListCommand = new DelegateCommand(OpenInvitationList);
        _reloadCommand = new DelegateCommand(Reload);
        // The constructor returns before the load finishes. ReloadStaffAsync catches its own
        // exceptions and turns them into State = Error, so the discarded task does not surface
        // them.
        _ = ReloadStaffAsync();
    }

    /// <summary>
    /// Invite, role and member-management gates all check the same permission key, while invitation
    /// viewing checks a different one.
    /// </summary>
    public bool CanInviteStaff => _hasPermission(ResourceStrings.fqv(-1226152624));

    public bool CanManageRole => _hasPermission(ResourceStrings.fqv(-1226152624));

    public bool RoleManagementEnabled => _roleManagementEnabled();

    public bool CanInviteBySubscription => _canInviteBySubscription();

    public bool CanManageStaffMember => _hasPermission(ResourceStrings.fqv(-1226152624));

    public bool CanViewInvitations => _hasPermission(ResourceStrings.fqv(-1226161713));

    public ObservableCollection<StaffMember> Staff
    {
        get => _staff;
        set => SetProperty(ref _staff, value);
    }

    public LoadState State
    {
        get => _state;
        set
        {
            // IsEmpty is derived from State, so its change is raised here by hand, since
            // SetProperty only notifies for State.
            SetProperty(ref _state, value);
            RaisePropertyChanged(nameof(IsEmpty));
        }
    }

    public bool IsEmpty => State == LoadState.Empty;

    public DelegateCommand AddStaffCommand => _addStaffCommand;
    public DelegateCommand<StaffMember> EditStaffCommand => _editStaffCommand;
    public DelegateCommand ManageRolesCommand => _manageRolesCommand;
    public DelegateCommand InvitationListCommand => _invitationListCommand;
    public DelegateCommand ReloadCommand => _reloadCommand;

    /// <summary>
    /// Dialogs opened before this is called get a null Owner.
    /// </summary>
    public void SetOwnerWindow(Window window)
    {
        _ownerWindow = window;
    }

    public async Task ReloadStaffAsync()
    {
        State = LoadState.Loading;
        try
        {
            var staff = await _service.GetStaffAsync();
            if (staff != null)
            {
                foreach (var member in staff)
                {
                    // A null _currentUserId matches no member, so no one is marked current and
                    // _isOwner keeps its previous value.
                    member.IsCurrentUser = member.MemberId == _currentUserId;
                    if (member.IsCurrentUser && member.IsOwner) _isOwner = true;
                }
                Staff = new ObservableCollection<StaffMember>(staff);
                // A non-null but empty list ends in Empty, the same as a null result.
                State = Staff.Count > 0 ? LoadState.Loaded : LoadState.Empty;
            }
            else
            {
                State = LoadState.Empty;
            }
        }
        catch
        {
            // Any failure, including one thrown by the service call, maps to Error and leaves the
            // previous Staff collection in place.
            State = LoadState.Error;
        }
    }

    private async void AddStaff()
    {
        // The subscription check runs before any dialog opens. When it fails, an error dialog is
        // shown and nothing is sent to the service.
        if (!CanInviteBySubscription)
        {
            ErrorNotifier.ShowErrorDialog(40233, ResourceStrings.fqv(-1226118235), ResourceStrings.fqv(-1226130319), null);
            return;
        }

        try
        {
            var dialog = new StaffPermissionDialog(_service, RoleManagementEnabled) { Owner = _ownerWindow };
            if (dialog.ShowDialog() == true)
            {
                await _service.AddStaffAsync(dialog.GetStaffMember());

                // Overrides are written only when the member object passed to AddStaffAsync has a
                // positive MemberId and at least one override exists.
                if (dialog.GetStaffMember()?.MemberId > 0 && dialog.GetOverrides()?.Count > 0)
                {
                    await _service.SetStaffPermissionOverridesAsync(dialog.GetStaffMember().MemberId, dialog.GetOverrides());
                }

                await ReloadStaffAsync();
            }
        }
        catch (Exception ex)
        {
            // TryShowError gets the first chance at the exception, and the generic warning box
            // appears only when it returns false.
            if (ErrorNotifier.TryShowError(ex, ResourceStrings.fqv(-1226118235), ResourceStrings.fqv(-1226130319))) return;
            ShowError(ResourceStrings.fqv(-1226118186), ex);
        }
    }

    private void OpenRoleEditor()
    {
        // The editor is modal and no reload follows, so role changes reach the list only on a
        // later reload.
        new RoleEditorDialog(_service, _isOwner) { Owner = _ownerWindow }.ShowDialog();
    }

    private async void OpenInvitationList()
    {
        try
        {
            var dialog = new InvitationListDialog(_service, _ownerWindow);
            dialog.ShowDialog();
            // The list is reloaded only when the dialog reports changes.
            if (dialog.HasChanges())
            {
                await ReloadStaffAsync();
            }
        }
        catch (Exception ex)
        {
            ShowError(ResourceStrings.fqv(-1226118175), ex);
        }
    }

    private async void EditStaff(StaffMember member)
    {
        if (member == null) return;

        try
        {
            var dialog = new StaffPermissionDialog(_service, RoleManagementEnabled) { Owner = _ownerWindow };
            // This is called without await, right before the dialog is shown.
            dialog.PopulateStaffAsync(member);

            if (dialog.ShowDialog() == true)
            {
                // Removal is a soft delete: the original list item is marked inactive and saved,
                // and the dialog's edited member and overrides are ignored.
                if (dialog.GetRemoveRequested())
                {
                    member.IsActive = false;
                    await _service.UpdateStaffAsync(member);
                }
                else
                {
                    await _service.UpdateStaffAsync(dialog.GetStaffMember());

                    if (dialog.GetStaffMember()?.MemberId > 0)
                    {
                        // When the member has an id, a null or empty override set resets its
                        // overrides instead of leaving the old ones in place.
                        if (dialog.GetOverrides()?.Count > 0)
                        {
                            await _service.SetStaffPermissionOverridesAsync(dialog.GetStaffMember().MemberId, dialog.GetOverrides());
                        }
                        else
                        {
                            await _service.ResetStaffPermissionOverridesAsync(dialog.GetStaffMember().MemberId);
                        }
                    }
                }

                await ReloadStaffAsync();
            }
        }
        catch (Exception ex)
        {
            if (ErrorNotifier.TryShowError(ex, ResourceStrings.fqv(-1226118205), ResourceStrings.fqv(-1226130319))) return;
            ShowError(ResourceStrings.fqv(-1226118156), ex);
        }
    }

    private static void ShowError(string message, Exception ex)
    {
        // The text is the caller's message, then a separator resource, then the exception message,
        // shown as a warning with a single OK button.
        MessageBox.Show(message + ResourceStrings.fqv(-1226118338) + ex.Message, ResourceStrings.fqv(-1226177924), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// This wrapper lets the parameterless command run the reload, and failures still end up in
    /// State because ReloadStaffAsync catches them.
    /// </summary>
    private async void Reload()
    {
        await ReloadStaffAsync();
    }
}

/*
 * Backs a two-tab list of staff invitations, sent and received, that are loaded from the service
 * into two observable collections. The constructor starts an unawaited refresh. RefreshAsync
 * replaces both collections, sets State to Success, Empty or Error, and then raises change
 * notifications for every property that depends on the active tab. Switching tabs through
 * IsSentTab raises the same derived properties, so a bound grid follows ActiveList. Accept and
 * Decline go through RespondAsync, which confirms declines and calls the service, and fires the
 * registered callbacks after an accept succeeds.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    internal sealed class InvitationListViewModel : BindableBase
    {
        private readonly ISelroNexService _selroNexService;
        private ObservableCollection<StaffInvitation> _sentInvitations;
        private ObservableCollection<StaffInvitation> _receivedInvitations;
        private LoadState _state;
        /// <summary>
        /// Starts true, so the sent tab is shown before any switch.
        /// </summary>
        private bool _isSentTab = true;
        private readonly DelegateCommand _showSentCommand;
        private readonly DelegateCommand _showReceivedCommand;
        private readonly DelegateCommand<StaffInvitation> _acceptCommand;
        private readonly DelegateCommand<StaffInvitation> _declineCommand;
        private readonly DelegateCommand _reloadCommand;
        /// <summary>
        /// A multicast delegate built up by AddRefreshCallback and RemoveRefreshCallback. It is
        /// invoked only after an accepted invitation returns a non-null member.
        /// </summary>
        private Action _loadCompleted;

        public InvitationListViewModel(ISelroNexService selroNexService)
        {
            _selroNexService = selroNexService;
            SentInvitations = new ObservableCollection<StaffInvitation>();
            ReceivedInvitations = new ObservableCollection<StaffInvitation>();
            _showSentCommand = new DelegateCommand(() => IsSentTab = true);
            _showReceivedCommand = new DelegateCommand(() => IsSentTab = false);
            // Accept and Decline share CanRespond, so both are enabled only for a non-null,
            // pending, non-expired invitation.
            _acceptCommand = new DelegateCommand<StaffInvitation>(
                async invitation => await RespondAsync(invitation, true),
                CanRespond);
            _declineCommand = new DelegateCommand<StaffInvitation>(
                async invitation => await RespondAsync(invitation, false),
                CanRespond);
            _reloadCommand = new DelegateCommand(async () => await RefreshAsync());

            // Not awaited, so the constructor returns at once. Load failures are caught inside
            // RefreshAsync and show up as State Error.
            _ = RefreshAsync();
        }

        /// <summary>true म्हणजे "पाठवलेले" tab; false म्हणजे "प्राप्त" tab.</summary>
        public bool IsSentTab
        {
            get => _isSentTab;
            set
            {
                // SetProperty returns false when the value is unchanged, so clicking the current
                // tab again raises nothing.
                if (SetProperty(ref _isSentTab, value))
                {
                    RaisePropertyChanged(nameof(IsReceivedTab));
                    RaisePropertyChanged(nameof(ActiveList));
                    RaisePropertyChanged(nameof(IsEmpty));
                    RaisePropertyChanged(nameof(IsCurrentTabEmpty));
                    RaisePropertyChanged(nameof(HasCurrentTabContent));
                    RaisePropertyChanged(nameof(TargetColumnHeader));
                    RaiseCommandStates();
                }
            }
        }

        public bool IsReceivedTab => !IsSentTab;

        /// <summary>DataGrid मधील target कॉलमचे header — tab वर अवलंबून.</summary>
        public string TargetColumnHeader => IsSentTab ? "पाठवले (Mobile)" : "अॅड शॉप";

        public ObservableCollection<StaffInvitation> SentInvitations
        {
            get => _sentInvitations;
            set => SetProperty(ref _sentInvitations, value);
        }

        public ObservableCollection<StaffInvitation> ReceivedInvitations
        {
            get => _receivedInvitations;
            set => SetProperty(ref _receivedInvitations, value);
        }

        /// <summary>
        /// A computed property, so views learn of changes only through the explicit notifications
        /// in IsSentTab and RefreshAsync.
        /// </summary>
        public ObservableCollection<StaffInvitation> ActiveList => IsSentTab ? SentInvitations : ReceivedInvitations;

        /// <summary>pending प्राप्त invitations चा count.</summary>
        public int PendingReceivedCount =>
            ReceivedInvitations?.Count(i => i != null && i.Status == InvitationStatuses.Pending) ?? 0;

        public bool HasPendingReceived => PendingReceivedCount > 0;

        /// <summary>current active tab row असल्यास — empty state / grid visibility.</summary>
        public bool HasCurrentTabContent => !IsCurrentTabEmpty;

        public LoadState State
        {
            get => _state;
            set
            {
                SetProperty(ref _state, value);
                // Raised even when State did not change.
                RaisePropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// Looks at both lists after a load, unlike IsCurrentTabEmpty. For example, with 2 sent and
        /// 0 received on the received tab, IsEmpty is false but IsCurrentTabEmpty is true.
        /// </summary>
        public bool IsEmpty => State == LoadState.Empty;

        public bool IsCurrentTabEmpty => ActiveList == null || ActiveList.Count == 0;

        public DelegateCommand ShowSentCommand => _showSentCommand;
        public DelegateCommand ShowReceivedCommand => _showReceivedCommand;
        public DelegateCommand<StaffInvitation> AcceptCommand => _acceptCommand;
        public DelegateCommand<StaffInvitation> DeclineCommand => _declineCommand;
        public DelegateCommand ReloadCommand => _reloadCommand;

        public void AddRefreshCallback(Action handler)
        {
            _loadCompleted += handler;
        }

        public void RemoveRefreshCallback(Action handler)
        {
            _loadCompleted -= handler;
        }

        private bool CanRespond(StaffInvitation invitation)
        {
            return invitation != null && invitation.Status == InvitationStatuses.Pending && !invitation.IsExpired;
        }

        private async Task RespondAsync(StaffInvitation invitation, bool accept)
        {
            if (invitation == null)
            {
                return;
            }

            // Only a decline asks for confirmation. Cancel leaves the invitation untouched and
            // skips the service call.
            if (!accept)
            {
                var confirm = MessageBox.Show(
                    $"{invitation.StoreName} च्या invitation ला नकार द्यायचा आहे का?",
                    "पुष्टी",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question);
                if (confirm != MessageBoxResult.OK)
                {
                    return;
                }
            }

            try
            {
                StaffMember member = await _selroNexService.RespondToInvitationAsync(invitation.InvitationId, accept);

                if (accept)
                {
                    // A null member ends an accept silently, with no message, no callbacks and no
                    // reload.
                    if (member == null)
                    {
                        return;
                    }

                    MessageBox.Show(
                        $"{invitation.StoreName} ची invitation स्वीकारली. आता तुम्ही {invitation.RoleName}",
                        "पुष्टी",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    // Callbacks run before the reload below, so subscribers see the lists as they
                    // were before the reload.
                    _loadCompleted?.Invoke();
                }

                // Declines reach this reload whatever member the service returned.
                await RefreshAsync();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    $"Invitation response अयशस्वी.\n{exception.Message}",
                    "पुष्टी",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        public async Task RefreshAsync()
        {
            State = LoadState.Loading;
            try
            {
                StaffInvitationPage page = await _selroNexService.GetStaffInvitationsAsync();
                // New instances replace the old collections, so SetProperty raises notifications
                // for them. A null page, or a null part of it, gives an empty list.
                SentInvitations = new ObservableCollection<StaffInvitation>(page?.Sent ?? Enumerable.Empty<StaffInvitation>());
                ReceivedInvitations = new ObservableCollection<StaffInvitation>(page?.Received ?? Enumerable.Empty<StaffInvitation>());
                bool hasData = (SentInvitations?.Count ?? 0) > 0 || (ReceivedInvitations?.Count ?? 0) > 0;
                // Success if either list has a row. For example, 0 sent and 3 received gives
                // Success.
                State = hasData ? LoadState.Success : LoadState.Empty;
            }
            catch
            {
                State = LoadState.Error;
            }
            finally
            {
                // Runs after both success and error, so the tab-derived properties and pending
                // counts are recomputed either way.
                RaisePropertyChanged(nameof(ActiveList));
                RaisePropertyChanged(nameof(IsCurrentTabEmpty));
                RaisePropertyChanged(nameof(HasCurrentTabContent));
                RaisePropertyChanged(nameof(PendingReceivedCount));
                RaisePropertyChanged(nameof(HasPendingReceived));
                RaiseCommandStates();
            }
        }

        private void RaiseCommandStates()
        {
            // With an application present, the re-query is queued at Loaded priority and runs
            // later on the dispatcher. Without one it runs inline.
            var app = Application.Current;
            if (app != null)
            {
                app.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(RaiseCommandStatesCore));
                return;
            }

            RaiseCommandStatesCore();
        }

        private void RaiseCommandStatesCore()
        {
            AcceptCommand.RaiseCanExecuteChanged();
            DeclineCommand.RaiseCanExecuteChanged();
        }
    }
}

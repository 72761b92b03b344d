/*
 * A MaterialDesign dialog asks for a profile name of 1 to 16 characters and, when creating, an
 * optional role to copy from. On submit it checks the trimmed name and builds a RoleRequest. It
 * then awaits SubmitHandler and closes the DialogHost named by _dialogIdentifier with that
 * request; Cancel closes it with null. A non-empty string or an exception from the handler is
 * shown as an error, and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Dialogs
{
    internal sealed partial class RoleEditorDialog2 : UserControl
    {
        /// <summary>
        /// Filled in the same order as RoleCombo's items, so the combo's SelectedIndex indexes this
        /// list.
        /// </summary>
        private readonly List<DrareriaShared.UI.Models.RoleSummary> _roles = new List<DrareriaShared.UI.Models.RoleSummary>();
        private readonly DialogMode _kind;
        /// <summary>
        /// Set while a submit is in flight; it stops a second submit and stops Cancel.
        /// </summary>
        private bool _submitting;
        /// <summary>
        /// Must match the DialogHost identifier, or Close reaches a different host.
        /// </summary>
        private string _dialogIdentifier = "profile-name-input";

        /// <summary>
        /// Returns null or empty on success; any other text is shown as the error.
        /// </summary>
        internal Func<RoleRequest, Task<string>> SubmitHandler;

        internal RoleEditorDialog2(DialogMode kind, string existingName, IList<DrareriaShared.UI.Models.RoleSummary> roles)
        {
            InitializeComponent();

            _kind = kind;
            TitleText.Text = kind == DialogMode.Create ? "👤 New Profile" : "✏️ Rename Profile";
            SubmitButton.Content = kind == DialogMode.Create ? "💾 Save" : "✓ Rename";

            NameBox.Text = existingName ?? string.Empty;

            // Roles are offered only when creating and at least one exists. Otherwise CopyFromCode
            // is always null.
            if (kind == DialogMode.Create && roles != null && roles.Count > 0)
            {
                RolePanel.Visibility = Visibility.Visible;
                foreach (var role in roles)
                {
                    _roles.Add(role);
                    RoleCombo.Items.Add(role.Name);
                }
                // Nothing is preselected, so the hint stays visible and an untouched combo gives a
                // null CopyFromCode.
                RoleCombo.SelectedIndex = -1;
                UpdateRoleHint();
            }

            UpdateCharCount();

            Loaded += OnLoaded;
        }

        internal string GetDialogIdentifier() => _dialogIdentifier;

        internal void SetDialogIdentifier(string identifier)
        {
            _dialogIdentifier = identifier;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing keeps the focus step to the first load only.
            Loaded -= OnLoaded;
            // Input priority defers the focus until the current load work has run.
            Dispatcher.BeginInvoke(new Action(FocusName), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void FocusName()
        {
            NameBox.Focus();
            NameBox.SelectAll();
        }

        private void RoleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateRoleHint();

        private void UpdateRoleHint()
        {
            // Returns if either control has not been set yet.
            if (RoleHint == null || RoleCombo == null) return;
            RoleHint.Visibility = RoleCombo.SelectedIndex < 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TxtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            UpdateCharCount();
        }

        private void UpdateCharCount()
        {
            // Counts the untrimmed text, e.g. "  Bob " shows 6/16 while "Bob" is what gets
            // submitted.
            CounterText.Text = (NameBox.Text ?? string.Empty).Length + "/16";
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message ?? string.Empty;
            ErrorText.Visibility = string.IsNullOrEmpty(message)
                ? Visibility.Collapsed
                : Visibility.Visible;
            NameBox.Focus();
            NameBox.SelectAll();
        }

        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            await SubmitAsync();
        }

        private async Task SubmitAsync()
        {
            if (_submitting) return;

            var name = (NameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                ShowError("Name can't be empty.");
                return;
            }
            // Checked after trimming, e.g. 17 characters are rejected.
            if (name.Length > 16)
            {
                ShowError("Name is too long. Max 16 characters.");
                return;
            }

            // An index of -1, or any index in Rename mode, gives a null CopyFromCode.
            int selectedRole = RoleCombo.SelectedIndex;
            var result = new RoleRequest
            {
                Name = name,
                CopyFromCode = _kind == DialogMode.Create && selectedRole >= 0 && selectedRole < _roles.Count
                    ? _roles[selectedRole].Code
                    : null
            };

            _submitting = true;
            SubmitButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            var originalLabel = SubmitButton.Content;
            SubmitButton.Content = "Saving...";

            try
            {
                if (SubmitHandler != null)
                {
                    // An error keeps the dialog open; the finally block restores the buttons.
                    var errorMessage = await SubmitHandler(result);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        ShowError(errorMessage);
                        return;
                    }
                }

                // Reached on success or when no handler is set; the RoleRequest becomes the
                // dialog's result.
                MaterialDesignThemes.Wpf.DialogHost.Close(GetDialogIdentifier(), result);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                // Also runs after Close and after the early return on an error.
                _submitting = false;
                SubmitButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                SubmitButton.Content = originalLabel;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing with null tells the caller that nothing was submitted.
            if (_submitting) return;
            MaterialDesignThemes.Wpf.DialogHost.Close(GetDialogIdentifier(), null);
        }
    }
}

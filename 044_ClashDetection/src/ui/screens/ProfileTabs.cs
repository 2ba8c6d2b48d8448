// Written from ProfileScreen, the caller of its three tabs: the profile tab edits the signed-in user's names and e-mail,
// the password tab changes the password (both through RevisionControl.UserEdit), the integrations tab orders the
// integrations' profile panels. The errors traced while the screen is shown reach the tabs through the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;
using vim;
using vim.AppOp;

namespace ui.screens
{
    /// <summary>
    /// The signed-in user's first and last name and e-mail: the edit button makes the fields editable, save sends the
    /// changed ones and takes them into the current user; the server's field error or a traced error is the message.
    /// </summary>
    [Serializable]
    public sealed class ProfileTabController
    {
        [SerializeField] private ProfileTextField firstNameField;
        [SerializeField] private ProfileTextField lastNameField;
        [SerializeField] private ProfileTextField emailField;
        [SerializeField] private Element editElement;
        [SerializeField] private Element saveElement;
        [SerializeField] private Element errorElement;

        private bool isEditing;

        public void Initialize(iGUIElement holder)
        {
            editElement.clickCallback += () => SetEditing(!isEditing);
            saveElement.clickCallback += () => SaveAsync().HandleExceptions();
            UserInfo.OnChange += () => { if (iGUIHelper.IsVisible(holder)) Refresh(); };
            SetEditing(false);
        }

        /// <summary>
        /// The fields show the current user unless they are being edited.
        /// </summary>
        public void Refresh()
        {
            var user = UserInfo.CurrentUser;
            if (!isEditing)
            {
                firstNameField.SetText(user?.FirstName ?? string.Empty);
                lastNameField.SetText(user?.LastName ?? string.Empty);
                emailField.SetText(user?.EMail ?? string.Empty);
            }
            saveElement.enabled = isEditing;
        }

        public void SetProfileError(string message) => errorElement.Title = message;

        public void ResetMessage() => errorElement.Title = string.Empty;

        private void SetEditing(bool value)
        {
            isEditing = value;
            foreach (var field in new[] { firstNameField, lastNameField, emailField })
                field.Toggle(value);
            Refresh();
        }

        private async Task SaveAsync()
        {
            var user = UserInfo.CurrentUser;
            // An unchanged field goes as null: UserEdit does not send it.
            string Changed(ProfileTextField field, string old) => field.Value == old ? null : field.Value;
            var first = Changed(firstNameField, user?.FirstName);
            var last = Changed(lastNameField, user?.LastName);
            var email = Changed(emailField, user?.EMail);
            ResetMessage();
            var (started, (info, errors)) = await Exec.AppForeground<(ResultInfo, Dictionary<string, string>)>("Edit user profile",
                ctx => amazon.lib.RevisionControl.UserEdit(ctx, email, null, null, first, last, null),
                ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), null));
            if (!started)
                return;
            if (!info.IsOk)
            {
                SetProfileError(errors?.Values.FirstOrDefault() ?? info.res.ToMessage());
                return;
            }
            user?.Change(first, last, email, null);
            SetEditing(false);
        }
    }

    /// <summary>
    /// The password change: the old password and the new one twice are checked as the user texts tell (given, at least
    /// 6 characters, the same both times), then sent; the server's field error or a traced error is the message. The
    /// account's e-mail from the user data the screen loads is shown above the fields.
    /// </summary>
    [Serializable]
    public sealed class PasswordTabController
    {
        [SerializeField] private Element emailElement;
        [SerializeField] private TextControl oldPasswordElement;
        [SerializeField] private TextControl newPasswordElement;
        [SerializeField] private TextControl confirmPasswordElement;
        [SerializeField] private Element saveElement;
        [SerializeField] private Element errorElement;

        public string ErrorMessage
        {
            get => errorElement.Title;
            set => errorElement.Title = value;
        }

        public amazon.lib.RevisionControl.UserDataInfo UserInfo { get; set; }

        public void Initialize()
        {
            saveElement.clickCallback += () => SaveAsync().HandleExceptions();
        }

        public void Repaint()
        {
            emailElement.Title = UserInfo?.email ?? string.Empty;
        }

        public void ResetMessage()
        {
            ErrorMessage = string.Empty;
        }

        private async Task SaveAsync()
        {
            string oldPassword = oldPasswordElement.Value, newPassword = newPasswordElement.Value;
            var error = string.IsNullOrEmpty(oldPassword) ? UserText.pleaseEnterYourOldPassword
                : string.IsNullOrEmpty(newPassword) ? UserText.pleaseEnterYourNewPassword
                : newPassword.Length < 6 ? UserText.thePasswordMustBeAtLeast6CharactersLong
                : newPassword != confirmPasswordElement.Value ? UserText.newPasswordAndPasswordConfirmationDontMatch
                : string.Empty;
            ErrorMessage = error;
            if (error.Length > 0)
                return;
            var (started, (info, errors)) = await Exec.AppForeground<(ResultInfo, Dictionary<string, string>)>("Change password",
                ctx => amazon.lib.RevisionControl.UserEdit(ctx, null, oldPassword, newPassword, null, null, null),
                ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), null));
            if (!started)
                return;
            if (!info.IsOk)
            {
                ErrorMessage = errors?.Values.FirstOrDefault() ?? info.res.ToMessage();
                return;
            }
            foreach (var field in new[] { oldPasswordElement, newPasswordElement, confirmPasswordElement })
                field.Value = string.Empty;
        }
    }

    /// <summary>
    /// The integrations' profile panels: the logged-in ones first, each group in the panels' own order, in the places the
    /// panels held; a panel whose login state changes repaints the tab while it is shown.
    /// </summary>
    [Serializable]
    public sealed class IntegrationsTabController
    {
        [SerializeField] private List<BaseIntegrationProfilePanelController> panels;

        public void Initialize(iGUIElement holder)
        {
            foreach (var panel in panels)
                panel.OnChanged += () => { if (iGUIHelper.IsVisible(holder)) Repaint(); };
        }

        public void Repaint()
        {
            var places = panels.Select(p => p.BaseOrder).OrderBy(o => o).ToList();
            var ordered = panels.OrderBy(p => p.IsLoggedInVisualState ? 0 : 1).ThenBy(p => p.BaseOrder).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].Order = places[i];
                ordered[i].Repaint();
            }
        }
    }
}

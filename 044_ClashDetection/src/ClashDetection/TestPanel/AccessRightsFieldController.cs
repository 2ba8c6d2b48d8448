/*
 * Builds the access-rights summary for one clash test's settings panel and opens the access-rights
 * popup when an edit is requested. GetViewData reads the test's editor list and keys it by email
 * using the account controller's comparer. It then resolves each email to a user name and sorts
 * the names into administrator or result-editor captions by permission. It also picks a public or
 * private caption. The popup visibility observer reaches the base class through
 * IsEditViewVisibleProp.
 */
using System.Collections.Generic;
using clashes;
using Evvirel.Clashes;
using ClashDetection.TestPanel.Info;

namespace ClashDetection.TestPanel
{
    public class AccessRightsFieldController : BaseSingleEditFieldController<AccessRightsEditableInfo.RefreshData,
            AccessRightsEditableInfo>
    {
        protected override bool HasLocalizableViewData => true;
        /// <summary>
        /// Follows whether the ClashAccessRightsPopup is showing and is exposed to the base class
        /// as IsEditViewVisibleProp.
        /// </summary>
        private PopupVisibilityObserver<ClashAccessRightsPopup> isEditViewVisibleProp =
            new PopupVisibilityObserver<ClashAccessRightsPopup>();

        public AccessRightsFieldController(ClashTestDataWrapper data, System.Func<bool> accessChecker)
            : base(data, accessChecker, false) { }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override AccessRightsEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.whoCanEditInfo;
        }

        protected override AccessRightsEditableInfo.RefreshData GetViewData()
        {
            // Each list stays null until an editor with that permission turns up, so the refresh
            // data carries null rather than an empty list.
            List<string> resultEditorsCaptions = null;
            List<string> administratorsCaptions = null;
            Dictionary<string, SClashesTestEditor> editors = null;
            var editorsList = clashTest.Data?.Editors;
            if (editorsList != null)
            {
                // Keying by email with the account controller's comparer collapses repeated
                // editors, and a later entry overwrites an earlier one. For example, two entries
                // whose emails the comparer treats as equal leave one dictionary entry holding the
                // second.
                editors = new Dictionary<string, SClashesTestEditor>(services.AccountController.EmailEqualityComparer);
                foreach (SClashesTestEditor editor in editorsList)
                {
                    editors[editor.Email] = editor;
                }
            }
            if (editors != null && editors.Count > 0)
            {
                foreach (var kvpEditor in editors)
                {
                    var userEmail = kvpEditor.Key;
                    string userName = null;
                    // The return value is not checked, so the caption is whatever value the call
                    // leaves in userName.
                    services.AccountController.Instance.TryResolveUserName(userEmail, out userName);
                    var editor = kvpEditor.Value;
                    // Permission values that cannot be mapped fall back to NoPermissions, which falls
                    // into neither list.
                    var permission = aux.EnumUtil.FromInt(editor.Permission, SClashesTestEditor.PermissionEnum.NoPermissions);
                    switch (permission)
                    {
                        case SClashesTestEditor.PermissionEnum.Admin:
                            administratorsCaptions ??= new List<string>();
                            administratorsCaptions.Add(userName);
                            break;
                        case SClashesTestEditor.PermissionEnum.EditResults:
                            resultEditorsCaptions ??= new List<string>();
                            resultEditorsCaptions.Add(userName);
                            break;
                    }
                }
            }

            // With no test data the caption is empty; otherwise IsPublic chooses between the
            // public and private texts.
            var privacyCaption = clashTest.Data == null
                ? string.Empty
                : clashTest.Data.IsPublic ? aux.UserText.Public : aux.UserText.Private;

            return new AccessRightsEditableInfo.RefreshData()
            {
                administratorsCaptions = administratorsCaptions,
                resultEditorsCaptions = resultEditorsCaptions,
                privacyCaption = privacyCaption,
                baseData = GetBaseData()
            };
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // The popup receives the negated access flag, so that argument is true exactly when
            // the access checker returned false.
            ClashAccessRightsPopup.Instance.Show(clashTest.Data, !hasAccess, null);
        }
    }
}

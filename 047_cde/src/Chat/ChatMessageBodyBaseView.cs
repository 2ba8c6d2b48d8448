/*
 * Fills in the header of one chat message: sender avatar, name, company/department/location
 * details, the message time, an optional date row, an offline line and a delivery status badge.
 * Callers build a UserRefreshData from an email and pass it with the creation time to
 * RefreshDateTimeAndUser. ShowDate and HideDate toggle the date row, and SetPosition places the
 * view inside its parent. The avatar sprite is set through TextureCache, and BeforeRecycle hands
 * it back through TextureCache before the view is reused.
 */
using System;
using amazon.lib;
using aux;
using services;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using Web = amazon.lib.Web;

namespace Chat
{
    public class ChatMessageBodyBaseView : MonoBehaviour
    {
        [SerializeField] protected RectTransform rectTransform;
        [SerializeField] GameObject dateObject;
        [SerializeField] Text dateCaption;
        [SerializeField] Image userAvatar;
        [SerializeField] Text userName;
        [SerializeField] UserDetailsView userDetails;
        [SerializeField] Text messageTimeCaption;
        [SerializeField] GameObject offlineLine;
        /// <summary>
        /// Hidden by default. RefreshStatusCaption shows it only for a message that has not been
        /// posted yet.
        /// </summary>
        [SerializeField] private Mobile.issueTracker.chat.ChatMessageStatus status;
        /// <summary>
        /// GetHeaderHeight returns these two heights. They are serialized, so the Unity inspector
        /// can override them per prefab.
        /// </summary>
        [SerializeField] private int oneLineHeaderHeight = 24;
        [SerializeField] private int twoLineHeaderHeight = 40;
        [SerializeField] protected Transform attachmentsParent;

        /// <summary>
        /// This is an empty virtual method, so subclasses can add per-frame work by overriding it.
        /// </summary>
        protected virtual void Update()
        {
        }

        /// <summary>
        /// The badge is hidden first, and it stays hidden for a loaded project that is not a cloud
        /// project. With no loaded project the cloud check is skipped. It is shown only when
        /// existsNotPosted is true: as offline when Web.LastConnected is false, otherwise as
        /// delivering. For example, a cloud project with an unsent message and a lost connection
        /// shows the offline badge.
        /// </summary>
        public void RefreshStatusCaption(bool existsNotPosted)
        {
            status.gameObject.SetActive(false);

            Project project = LoadedProject.Instance;
            if (project != null)
            {
                if (!project.GetProjectReference().IsCloudProject())
                {
                    return;
                }
            }
            
            if (existsNotPosted)
            {
                if (!Web.LastConnected)
                {
                    status.SetAsOffline();
                }
                else
                {
                    status.SetAsDelivering();
                }
                status.gameObject.SetActive(true);
            }
        }

        public void SetIsOffline(bool value)
        {
            offlineLine.SetActive(value);
        }

        public void RefreshDateTimeAndUser(DateTime createdAt, in UserRefreshData userData)
        {
            RefreshTimeCaption(MarkersHelperShared.GetTimeString(createdAt));
            RefreshUser(userData);
        }

        private void RefreshTimeCaption(string str)
        {
            messageTimeCaption.text = str;
        }

        private void RefreshUser(in UserRefreshData userData)
        {
            // The download is requested only when there is a URL. With a null URL the avatar image
            // is left untouched.
            if (userData.AvatarUrl != null)
                ProjectHelperShared.RequestToDownloadImage(userData.AvatarUrl, true, FilterMode.Point,
                    (texture) => { TextureCache.RefreshOverrideSprite(userAvatar, texture); });

            userName.text = userData.Name;
            // The details container is hidden when all three values are null or empty.
            userDetails.Refresh(userData.Company, userData.Department, userData.Location);
        }

        private DateTime dateTime;

        public void ShowDate(DateTime dt)
        {
            // The date must be stored and the row activated before RefreshDateTimeCaption runs,
            // because that method writes the caption only while the row is active.
            dateTime = dt;
            dateObject.SetActive(true);
            RefreshDateTimeCaption();
        }

        public void HideDate()
        {
            // Only the row is hidden. The caption text stays until the next ShowDate rewrites it.
            dateObject.SetActive(false);
        }

        private void RefreshDateTimeCaption()
        {
            if (dateObject.activeSelf)
            {
                dateCaption.text = MarkersHelperShared.GetDateString_ToLocal(dateTime, false, true);
            }
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Subclasses that override this need to call base, or the avatar texture is not released.
        /// </summary>
        public virtual void BeforeRecycle()
        {
            TextureCache.UnuseOverrideSpriteTexture(userAvatar);
        }

        [Serializable]
        private struct UserDetailsView
        {
            [SerializeField] private GameObject container;
            [SerializeField] private ui6.common.userInfo.CompanyDepartmentLocationView view;

            public void Refresh(
                string company
                , string department
                , string location
            )
            {
                // This check uses IsNullOrEmpty, while UserRefreshData.HasDetails uses
                // IsNullOrWhiteSpace. So a whitespace-only company shows the container even though
                // HasDetails is false.
                if (AllStringsEmpty(company, department, location))
                {
                    container.SetActive(false);
                    return;
                }

                container.SetActive(true);
                view.Refresh(company, department, location);
            }

            /// <summary>
            /// Returns true for an empty argument list as well as when every string is null or
            /// empty.
            /// </summary>
            private bool AllStringsEmpty(params string[] strings)
            {
                foreach (string _ in strings)
                    if (!string.IsNullOrEmpty(_))
                        return false;

                return true;
            }
        }

        public struct UserRefreshData
        {
            public string Name;
            public string Company;
            public string Department;
            public string Location;
            public string AvatarUrl;
            public bool HasDetails;

            /// <summary>
            /// Looks the user up by email. If the user is unknown, the name comes from GetUserName,
            /// every detail and the avatar URL are null, and HasDetails is false.
            /// </summary>
            public UserRefreshData(string userEmail)
            {
                Project.TeamUser user = AccountController.Instance.FindUser(userEmail);
                if (user == null)
                {
                    Name = AccountController.Instance.GetUserName(userEmail);
                    Company = null;
                    Department = null;
                    Location = null;
                    AvatarUrl = null;
                    HasDetails = false;
                    return;
                }

                Name = user.FullName;
                Company = user.Company;
                Department = user.Department;
                Location = user.Location;
                AvatarUrl = user.AvatarUrl;
                // HasDetails is true when at least one of the three fields holds non-whitespace
                // text. For example, Company "  " with Location "Lab" gives true.
                HasDetails = !string.IsNullOrWhiteSpace(user.Company)
                             || !string.IsNullOrWhiteSpace(user.Department)
                             || !string.IsNullOrWhiteSpace(user.Location);
            }
        }

        public int GetHeaderHeight(bool oneLine)
        {
            if (oneLine)
            {
                return oneLineHeaderHeight;
            }
            return twoLineHeaderHeight;
        }
    }
}

/*
 * Drives a toggle button that opens a dropdown of QR code generation actions for rooms. The option
 * list is rebuilt whenever the room model or the loaded project changes, and it is pushed into the
 * dropdown only when the toggle opens it. Each option collects room entity IDs (the selected room,
 * the rooms of the selected level, or all rooms) and hands them to the link popup. The toggle and
 * the dropdown keep each other in sync: toggling flips the expanded state, and the dropdown
 * collapsing on its own untoggles the button.
 */
using System.Collections.Generic;
using System.Linq;
using ui7;
using QR;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using vim;


namespace ViewerData.Rooms
{
    public class RoomsContextMenuViewer : MonoBehaviour
    {
        /// <summary>
        /// Built by RefreshDropdownOptions and handed to the dropdown by OpenDropDown; the list is
        /// reused, so it is cleared before each rebuild.
        /// </summary>
        private readonly List<ContextMenuDropdownListElement7Options> options = new List<ContextMenuDropdownListElement7Options>();

        [SerializeField] private RoomsController roomsController;
        [SerializeField] private GameObject      toggleContainer;
        [SerializeField] private ToggleButton7   toggleButton7;
        [SerializeField] private RectTransform   toggleRT;
        [SerializeField] private ContextMenuDropdownList7 dropdown;

        private RoomsModel roomModel;
        private bool isExpanded;


        static string CaptionForSingleRoom => $"{StringExtensions.LocalizeString("Window.Rooms.ContextMenuOptions.QrForRoom")}";
        static string CaptionForAllRoomInLevel => StringExtensions.LocalizeString("Window.Rooms.ContextMenuOptions.QrForAllRoomOnLevel");
        static string CaptionForAllRoom => StringExtensions.LocalizeString("Window.Rooms.ContextMenuOptions.QrForAllRooms");


        /// <summary>
        /// The setter ignores unchanged values, so SetExpanded is only called on a real transition.
        /// </summary>
        private bool IsExpanded
        {
            get => this.isExpanded;
            set
            {
                if (this.isExpanded == value) return;

                this.isExpanded = value;
                this.dropdown.SetExpanded(value);
            }
        }


        private void Awake()
        {
            this.roomModel = this.roomsController.Model;

            this.toggleButton7.OnIsToggledChanged += this.SwitchActive;
            this.dropdown.ExpandedChanged += this.DropdownOnExpandedChanged;
            this.dropdown.AddClickArea(this.toggleButton7.transform as RectTransform);

            this.roomModel.OnChanged += this.RefreshDropdownOptions;

            LoadedProject.OnProjectWasChanged += (_, _) => this.RefreshDropdownOptions();

            this.RefreshDropdownOptions();
        }


        /// <summary>
        /// Reacts only to the dropdown closing, switching the toggle button off to match.
        /// </summary>
        private void DropdownOnExpandedChanged(bool isActive)
        {
            if (isActive == false)
            {
                this.IsExpanded = false;
                this.toggleButton7.SetIsToggled(false, true);
            }
        }

        /// <summary>
        /// Ignores the toggle's new value and flips the stored expanded state instead; options are
        /// laid out and positioned before the dropdown is expanded.
        /// </summary>
        private void SwitchActive(bool value)
        {
            bool isExpanded = !this.IsExpanded;
            if (isExpanded)
                OpenDropDown();

            this.IsExpanded = isExpanded;
        }


        private void RefreshDropdownOptions()
        {
            // When QR codes are not available, the container is hidden and the option list is left
            // untouched.
            this.toggleContainer.SetActive(QrCodesHelper.IsQrCodesAvailable);

            if (!QrCodesHelper.IsQrCodesAvailable)
                return;

            this.options.Clear();

            // -1 means no room is selected; a selected ID that GetRoom cannot resolve adds no
            // single-room option.
            if (this.roomModel.SelectedRoomId != -1)
            {
                var room = this.roomModel.GetRoom(this.roomModel.SelectedRoomId);
                if (room != null)
                {
                    // The localized caption is used as a format string with the room name as its
                    // first argument.
                    string singleRoomName = string.Format(CaptionForSingleRoom, room.Name);

                    this.options.Add(
                        new ContextMenuDropdownListElement7Options
                        {
                            Caption = singleRoomName, Action = () => ShowQrCodeGeneratePopup(aux.ListUtil.ToSingleItemList(room.EntityId)),
                            IsInteractible = true
                        });
                }
            }

            if (this.roomModel.SelectedLevel != null)
                this.options.Add(
                    new ContextMenuDropdownListElement7Options
                    {
                        Caption = string.Format(CaptionForAllRoomInLevel, ((LevelDef)this.roomModel.SelectedLevel).name),
                        Action = GenerateQrCodeForAllRoomsInLevel, IsInteractible = true
                    });

            // The all-rooms entry is always added, so the list is never empty here and the
            // container ends up visible.
            this.options.Add(
                new ContextMenuDropdownListElement7Options
                {
                    Caption = CaptionForAllRoom, Action = GenerateQrCodeForAllRooms,
                    IsInteractible = true
                });

            this.toggleContainer.SetActive(this.options.Count > 0);
        }


        private void OpenDropDown()
        {
            this.dropdown.SetOptions(this.options);

            // Height allows one UI element height per option, while the width is kept from the
            // current view area.
            this.RefreshDropdownListSize(this.options.Count);

            // The layout is rebuilt immediately so the positioning step below reads up-to-date
            // rect sizes.
            LayoutRebuilder.ForceRebuildLayoutImmediate(this.dropdown.ViewAreaRectTransform);

            DropdownOpener.UpdatePositionBySquareButton(this.dropdown.ViewAreaRectTransform, this.toggleRT, null);
        }


        private static void ShowQrCodeGeneratePopup(List<Project.Props5.EntityID> selected) => LinkToObjectPopup.Instance.Open(selected);


        private void RefreshDropdownListSize(int count)
        {
            int height = this.dropdown.CalculateListHeight(HelperV5.UIElementHeight * count);
            float width = this.dropdown.ViewAreaRectTransform.rect.width;

            this.dropdown.SetSize(width, height);
        }


        private void GenerateQrCodeForAllRoomsInLevel()
        {
            var selectedIds = this.roomModel.SelectedLevelRooms.Select(room => room.EntityId).ToList();
            ShowQrCodeGeneratePopup(selectedIds);
        }


        private void GenerateQrCodeForAllRooms()
        {
            var selectedIds = this.roomModel.ReadOnlyOrderedRooms.Select(r => r.EntityId).ToList();
            ShowQrCodeGeneratePopup(selectedIds);
        }
    }
}

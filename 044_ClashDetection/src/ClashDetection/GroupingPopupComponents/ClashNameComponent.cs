/*
 * Drives the clash-name part of the popup. Awake registers four bricks, Geometry and Element for A
 * and B, with the bricks controller, and a brick the user picks is inserted at the name field's
 * cursor. SetTypeCategory hides the two B bricks for the OldType category. Name-format items
 * become captions in which each brick key shows as its brick name in braces, and
 * GetBricksNameFormat returns the matching key and text list. Edit mode and active state switch
 * the name field and the bricks area on and off.
 */
using System.Collections.Generic;
using Evvirel.Clashes;
using UnityEngine;

namespace ClashDetection.GroupingPopupComponents
{
    public class ClashNameComponent : MonoBehaviour
    {
        public const string GeometryABrickName = "Geometry A";
        public const string ElementABrickName = "Element A";
        public const string GeometryBBrickName = "Geometry B";
        public const string ElementBBrickName = "Element B";

        [SerializeField]
        private ClashNameComponentView view;

        /// <summary>
        /// Built on the first GetBricksNameFormat call and reused after that, so every caller gets
        /// the same list instance and any change to it persists.
        /// </summary>
        private List<SClashesNameFormatItem> bricksNameFormat;
        /// <summary>
        /// The B bricks are kept in fields so SetTypeCategory can exclude these exact instances by
        /// reference.
        /// </summary>
        private Brick geometryBBrick;
        private Brick elementBBrick;

        private void Awake()
        {
            geometryBBrick = new Brick(GeometryBBrickName);
            elementBBrick = new Brick(ElementBBrickName);

            // The A bricks are new instances that are not stored, so no filter here can single
            // them out by reference.
            view.BricksController.OnGroupAddedHandler(new Brick(GeometryABrickName));
            view.BricksController.OnGroupAddedHandler(new Brick(ElementABrickName));
            view.BricksController.OnGroupAddedHandler(geometryBBrick);
            view.BricksController.OnGroupAddedHandler(elementBBrick);

            // The controller passes a string, and InsertBrick puts it at the name field's cursor.
            view.BricksController.OnAddBrickByUserRequested += InsertBrick;
        }

        public void SetTypeCategory(ClashesAPI.TestTypeCategoryEnum category)
        {
            // Keeps every brick. It is used for any category other than OldType.
            bool defaultFilter(GroupNameBricks.IBrick b) => true;

            // The filter compares by reference with the stored B instances, so of the four bricks
            // registered in Awake only the two A bricks remain.
            if (category == ClashesAPI.TestTypeCategoryEnum.OldType)
                view.BricksController.FilterBricks(b => b != geometryBBrick && b != elementBBrick);
            else
                view.BricksController.FilterBricks(defaultFilter);
        }

        /// <summary>
        /// Example: a GeometryA item gives "{Geometry A}", and a Text item returns its Text
        /// unchanged. The triple braces in each interpolated string emit one literal brace on each
        /// side.
        /// </summary>
        public string ConvertNameFormatItemToCaption(SClashesNameFormatItem item)
        {
            SClashesTestClashNaming.NameFormatKeys key = (SClashesTestClashNaming.NameFormatKeys) item.Key;

            switch (key)
            {
                case SClashesTestClashNaming.NameFormatKeys.Text:           return item.Text;
                case SClashesTestClashNaming.NameFormatKeys.ElementA:   return $"{{{ElementABrickName}}}";
                case SClashesTestClashNaming.NameFormatKeys.ElementB:   return $"{{{ElementBBrickName}}}";
                case SClashesTestClashNaming.NameFormatKeys.GeometryA:  return $"{{{GeometryABrickName}}}";
                case SClashesTestClashNaming.NameFormatKeys.GeometryB:  return $"{{{GeometryBBrickName}}}";
            }

            // Any key that the switch does not handle logs an error and falls back to the item's
            // Text.
            Debug.LogError($"Unhandled key {key.ToString()}");
            return item.Text;
        }

        public void Refresh(string value)
        {
            view.ClashNameField.SetValue(value);
        }

        /// <summary>
        /// Edit mode makes the field interactable, shows the bricks area and raises the spacer's
        /// minimum height from 2 to 4.
        /// </summary>
        public void SetIsEditMode(bool value)
        {
            view.ClashNameField.Interactable = value;

            if (!value)
            {
                view.BricksContent.SetActive(false);
                view.FlexBeforeBricks.minHeight = 2;
            }
            else
            {
                view.BricksContent.SetActive(true);
                view.FlexBeforeBricks.minHeight = 4;
            }
        }

        /// <summary>
        /// Deactivating also clears the field's text.
        /// </summary>
        public void SetIsActive(bool value)
        {
            view.ClashNameField.SetIsActive(value);

            if (!value)
                view.ClashNameField.Clear();
        }

        public string GetCaption()
        {
            return view.ClashNameField.Value;
        }

        /// <summary>
        /// The keys match those in ConvertNameFormatItemToCaption, and each Text equals its brick
        /// name, so every item here turns into "{Text}".
        /// </summary>
        public List<SClashesNameFormatItem> GetBricksNameFormat()
        {
            if (bricksNameFormat == null)
            {
                bricksNameFormat = new List<SClashesNameFormatItem>
                {
                    new SClashesNameFormatItem{Key = (int)SClashesTestClashNaming.NameFormatKeys.GeometryA, Text = GeometryABrickName},
                    new SClashesNameFormatItem{Key = (int)SClashesTestClashNaming.NameFormatKeys.ElementA, Text = ElementABrickName},
                    new SClashesNameFormatItem{Key = (int)SClashesTestClashNaming.NameFormatKeys.GeometryB, Text = GeometryBBrickName},
                    new SClashesNameFormatItem{Key = (int)SClashesTestClashNaming.NameFormatKeys.ElementB, Text = ElementBBrickName},
                };
            }

            return bricksNameFormat;
        }

        private void InsertBrick(string brick)
        {
            view.ClashNameField.InsertTextInCursorPos(brick);
        }

        /// <summary>
        /// A minimal IBrick that holds only a name. SetTypeCategory tells instances apart by
        /// reference, not by name.
        /// </summary>
        private class Brick : GroupNameBricks.IBrick
        {
            private string name;

            public Brick(string name)
            {
                this.name = name;
            }

            public string GetBrickName()
            {
                return name;
            }
        }
    }
}

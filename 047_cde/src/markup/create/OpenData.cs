/*
 * Carries the request for opening the drawing editor. It holds the mode, finish and cancel
 * callbacks, an optional sheet part, an optional texture part and a set of flags. Markup packs are
 * unpacked when the parts are set: sheet packs against the sheet extents, texture packs against
 * the texture's pixel width and height. The stored lists keep the difference between null (no
 * pack) and empty (no markups). IssueObject pairs a marker component with its marker data.
 */
using System;
using System.Collections.Generic;
using issue;
using markup;
using UnityEngine;

namespace markup.create
{
    public class OpenData
    {
        public IssueObject issueWrapper = null;
        public IStampDataForList StampData = null;

        /// <summary>
        /// Holds a marker component and its data, taking the data from the component when none is
        /// passed.
        /// </summary>
        public class IssueObject
        {
            public MarkerComponent issue { get; private set; }
            private vim.Marker data { get; set; }

            public IssueObject(MarkerComponent issue, vim.Marker data)
            {
                this.issue = issue;
                if (data != null)
                {
                    this.data = data;
                }
                else
                {
                    this.data = issue.data;
                }
            }

            /// <summary>
            /// Compares with the == operator against the stored component.
            /// </summary>
            public bool IsSame(MarkerComponent issue)
            {
                return this.issue == issue;
            }

            public vim.Marker GetData()
            {
                return data;
            }
        }

        /// <summary>
        /// Explicit values start at 1, so a default-initialised Mode (0) matches neither member.
        /// </summary>
        public enum Mode
        {
            eCREATION = 1,
            eEDIT = 2
        }

        //Data to edit within drawing editor
        public Mode editMode;

        //the other editor types
        public ISheetView sheetView { get; private set; }

        public ralveto.Project.Sheet sheetDocument { get; private set; }

        public IGestureHandler2 sheetGestureHandler { get; private set; }

        public IZoomButtonsHandler sheetZoomHandler { get; private set; }

        //NOTE: null means no markup pack, empty no markups.
        public List<IRawData> sheetMarkups { get; private set; }

        public TextureInfo? texture { get; private set; }

        //NOTE: null means no markup pack, empty no markups.
        public List<IRawData> textureMarkups { get; private set; }

        public ImgProps textureViewPos { get; private set; }

        public bool cropMode { get; private set; }

        /// <summary>
        /// The constructor logs an error if either callback is null but still stores them.
        /// </summary>
        public Action<ReturnData> finishHandler;  //Calls when the user ends editing
        public Action cancelHandler;    //Calls when the user cancels editing

        /// <summary>
        /// if true -> sets postion state right after initialization of view
        /// </summary>
        public bool enterSetPositionMode;

        /// <summary>
        /// MovingAndRotating shares Mode2D's value, so the two compare equal and format the same.
        /// </summary>
        public enum PositionMode
        {
            Mode2D = 0,
            Mode3D = 1,
            MovingAndRotating = Mode2D, // the sheet modes' name: the issue's pin moved and turned on the sheet
        }

        /// <summary>
        /// Null means positioning was not set; the statistics extension reports this as
        /// "Undefined".
        /// </summary>
        public PositionMode? enabledPositioning = null;
        /// <summary>
        /// if true can take sheet screenshot when user clicks taking sheet screenshot between creation of screenshots
        /// </summary>
        public bool allowTakeSceneScreenshot;
        /// <summary>
        /// shows on ui top line
        /// </summary>
        public string title;
        /// <summary>
        /// Rect in sheet
        /// </summary>
        public Rect? CustomVectorDocumentViewportUIRect;
        public Vector2? MousePosition;
        public Vector3? IssuePinPosition = null;
        public bool DeleteAttachOnCancel;
        /// <summary>
        /// Unpacks the pack against sheetView.SheetExtents before storing, so sheetView must be
        /// non-null when a pack is given. Without a pack the markup list stays null.
        /// </summary>
        public void SetSheetPart(ISheetView sheetView, ralveto.Project.Sheet sheetDocument, IGestureHandler2 sheetGestureHandler, IZoomButtonsHandler sheetZoomHandler, IMarkupsPack markupsPack = null)
        {
            List<IRawData> markups = null;
            if (markupsPack != null)
            {
                markups = markupsPack.Unpack(sheetView.SheetExtents);
            }

            SetSheetPart(
                sheetView,
                sheetDocument,
                sheetGestureHandler,
                sheetZoomHandler,
                markups);
        }

        /// <summary>
        /// Overwrites all four sheet references and the markup list in one call.
        /// </summary>
        public void SetSheetPart(ISheetView sheetView, ralveto.Project.Sheet sheetDocument, IGestureHandler2 sheetGestureHandler, IZoomButtonsHandler sheetZoomHandler, List<IRawData> markups = null)
        {
            this.sheetView = sheetView;
            this.sheetDocument = sheetDocument;
            this.sheetGestureHandler = sheetGestureHandler;
            this.sheetZoomHandler = sheetZoomHandler;
            this.sheetMarkups = markups;
        }


        /// <summary>
        /// Without a pack, textureMarkups is reset to null even if an earlier call set it. With a
        /// pack, the markups are unpacked against the texture's pixel size, e.g. a 1024x768 texture
        /// gives (1024,768).
        /// </summary>
        public void SetTexturePart(TextureInfo textureInfo, IMarkupsPack markupsPack = null, ImgProps textureViewPos = null, bool cropMode = false)
        {
            this.texture = textureInfo;
            this.textureViewPos = textureViewPos;
            this.cropMode = cropMode;

            if (markupsPack != null)
            {
                this.textureMarkups = markupsPack.Unpack(
                    new Vector2(
                        textureInfo.texture.width,
                        textureInfo.texture.height));
            }
            else
            {
                this.textureMarkups = null;
            }
        }

        public OpenData(Mode editMode, Action<ReturnData> finishHandler, Action cancelHandler)
        {
            this.editMode = editMode;

            this.finishHandler = finishHandler;
            this.cancelHandler = cancelHandler;

            if (finishHandler == null || cancelHandler == null)
            {
                Debug.LogError("handler can not be null, at least they should close the view");
            }
        }
        public bool setIssueViewOnOpenScene;

        public bool ApplyIsotateState { get; set; }

    }
}

/*
 * Draws a sheet-link bubble: an orange outlined circle split by a horizontal line, with a detail
 * number above and a sheet number below. An optional callout line runs from the circle's edge to a
 * target point. AddMarkup is the entry point. It removes the previous markups from the owner,
 * rebuilds fresh objects, fills the texts, lays them out by the owner's bubble size and adds them
 * back. Intersects reads the circle built there, so AddMarkup must have run first.
 */
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace link
{
    public class LinkBubble
    {
        private markup.RectMarkupData circle;
        private markup.RectMarkupData textDetail;
        private markup.RectMarkupData textSheet;
        private markup.ArrowMarkupData line;
        private markup.ArrowMarkupData callout;

        private float lineThickness;

        public LinkBubble(float widthPoints)
        {
            // Thickness shrinks as widthPoints grows; for example, 700 gives 0.001.
            this.lineThickness = (0.7f / widthPoints);
        }

        private void SetPosition(Vector2 position, float size, Vector2? calloutPoint)
        {
            circle.SetPosition(position, new Vector2(size, size));
            // The divider spans the full diameter through the centre.
            line.SetPosition(position - new Vector2(size * 0.5f, 0), position + new Vector2(size * 0.5f, 0));

            // Text height is a quarter of the bubble. For size 2 that gives 0.5, with the detail
            // centred 0.4 above the centre and the sheet 0.4 below it.
            textDetail.textSize = size * 0.25f;
            textSheet.textSize = size * 0.25f;
            textDetail.SetPosition(new Vector2(position.x, position.y + size * 0.2f), new Vector2(size * 1f, size * 0.4f));
            // The sheet box is twice as wide as the detail box.
            textSheet.SetPosition(new Vector2(position.x, position.y - size * 0.2f), new Vector2(size * 2f, size * 0.4f));

            if (calloutPoint.HasValue)
            {
                var calloutDir = (calloutPoint.Value - position);
                calloutDir.Normalize();
                // The callout starts on the circle rim, size/2 from the centre towards the target,
                // so it does not cross the bubble.
                callout.SetPosition(position + calloutDir * (size * 0.5f), calloutPoint.Value);
            }
        }

        private void Rebuild()
        {
            // Every call makes new objects, so references removed earlier from the owner are never
            // reused.
            callout = markup.ArrowMarkupData.CreateDummy();
            callout.eArrowStart = markup.ArrowheadTypeEnum.None;
            callout.eArrowEnd = markup.ArrowheadTypeEnum.None;
            callout.eStrokeColor = ColorTypeEnum.Orange;
            callout.eStrokeType = markup.LineTypeEnum.Type1;
            callout.strokeThickness = lineThickness;

            circle = markup.RectMarkupData.CreateDummy(markup.eRectType.ELLIPSE);
            circle.eFillColor = ColorTypeEnum.CT_NONE;
            circle.eStrokeColor = ColorTypeEnum.Orange;
            circle.eStrokeType = markup.LineTypeEnum.Type1;
            circle.eOpacity = markup.OpacityTypeEnum.Opacity100;
            circle.strokeThickness = lineThickness;

            line = markup.ArrowMarkupData.CreateDummy();
            line.eArrowStart = markup.ArrowheadTypeEnum.None;
            line.eArrowEnd = markup.ArrowheadTypeEnum.None;
            line.eStrokeColor = ColorTypeEnum.Orange;
            line.eStrokeType = markup.LineTypeEnum.Type1;
            line.strokeThickness = lineThickness;

            // Both texts start empty and zero-sized; SetPosition gives them their size and place
            // later.
            textDetail = new TextBoxZeroMarginsData(Vector2.zero, Vector2.zero, 0);
            textDetail.eOpacity = markup.OpacityTypeEnum.None;
            textDetail.eFillColor = ColorTypeEnum.LightBlue;
            textDetail.eTextColor = ColorTypeEnum.Orange;
            textDetail.eStrokeType = markup.LineTypeEnum.None;
            textDetail.textAlignment = markup.TextAlignmentEnum.Center;

            textSheet = new TextBoxZeroMarginsData(Vector2.zero, Vector2.zero, 0);
            textSheet.eOpacity = markup.OpacityTypeEnum.None;
            textSheet.eFillColor = ColorTypeEnum.LightBlue;
            textSheet.eTextColor = ColorTypeEnum.Orange;
            textSheet.eStrokeType = markup.LineTypeEnum.None;
            textSheet.textAlignment = markup.TextAlignmentEnum.Center;
        }

        public void AddMarkup(Sheet2SheetLinks owner, Vector2 position, Vector2? calloutPoint, string detailNumber, string sheetNumber)
        {
            // Removal must come before Rebuild, because it uses the old references that Rebuild
            // overwrites.
            RemoveMarkup(owner);

            Rebuild();
            textDetail.text = detailNumber;
            textSheet.text = sheetNumber;
            SetPosition(position, owner.SelectedBubbleSize, calloutPoint);

            // The callout is added first, ahead of the circle, divider and texts.
            if (calloutPoint.HasValue)
                owner.AddMarkup(callout, -1);
            else
                owner.RemoveMarkup(callout);

            owner.AddMarkup(circle, -1);
            owner.AddMarkup(line, -1);
            owner.AddMarkup(textDetail, -1);
            owner.AddMarkup(textSheet, -1);
        }

        public void RemoveMarkup(Sheet2SheetLinks owner)
        {
            owner.RemoveMarkup(callout);
            owner.RemoveMarkup(circle);
            owner.RemoveMarkup(line);
            owner.RemoveMarkup(textDetail);
            owner.RemoveMarkup(textSheet);
        }

        public bool Intersects(Vector2 pos)
        {
            // Tests whether the point is inside the circle: the squared distance must be below
            // (size.x/2)². For example, size 2 accepts points closer than 1.
            return (circle.position - pos).sqrMagnitude < circle.size.x * circle.size.x * 0.25f;
        }
    }
}

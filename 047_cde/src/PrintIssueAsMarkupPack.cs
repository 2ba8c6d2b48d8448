/*
 * Turns an issue marker into vector markups for a sheet. The marker's own markups are unpacked at
 * the sheet size, and then an ID caption linking to the issue is appended. The caption sits above
 * the pin when the pin is shown, and otherwise near the largest markup. Positions and sizes are in
 * fractions of the sheet width.
 */
using markup;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class PrintIssueAsMarkupPack : markup.IVectorPack 
{
  const int TextSize = 20;
  private readonly IssueSheetCache.MarkerCreateData data;

  bool pinVisible;
  IMarkupsPack markupsPack;

  /// <summary>
  /// Reports whether the constructor found the markups pack that UnpackVector dereferences.
  /// </summary>
  public bool HasData => markupsPack != null;
  Marker marker => data.marker.data;

  public PrintIssueAsMarkupPack(IssueSheetCache.MarkerCreateData marker) {
    data = marker;
    pinVisible = MarkersHelperShared.GetSheetPinVisibility(data.marker.data);
    markupsPack = MarkersHelperShared.GetMarkupsPack(data.marker.data).markupsOverSheet;
  }

  public List<VectorDocumentProcessor.MarkupData> UnpackVector(Vector2 sheetSize) {
    var result = markupsPack.UnpackVector(sheetSize);
    DrawIDCaption(result, sheetSize);
    return result;
  }

  void DrawIDCaption(System.Collections.Generic.List<VectorDocumentProcessor.MarkupData> markups, Vector2 sheetSize) {
    if (pinVisible) {
      DrawIDCaptionAbovePin(markups, sheetSize);
      return;
    }
    DrawIDCaptionUsingMarkups(markups, sheetSize);
  }

  void DrawIDCaptionUsingMarkups(System.Collections.Generic.List<VectorDocumentProcessor.MarkupData> markups, Vector2 sheetSize) {
    var (markup, textRect) = GetLargestMarkupData();
    if (markup == null) {
      return;
    }
    var textpos = textRect.center;

    // For rectangles the caption moves from the bounds center to the markup rect's center, shifted
    // along y by half the rect height, plus the stroke thickness when the stroke type is above
    // zero.
    if (markup.type == Marker.MarkupType.RoundRect || markup.type == Marker.MarkupType.Rectangle)
    {
        textpos = aux.TypeHelperShared.ToV2(markup.rect.center);
        textpos.y += markup.rect.size.y/2;
        if (markup.stroke.type > 0) {
          textpos.y += markup.stroke.thickness;
        }
    }
    
    var linkToIssue = DeepLinksManager.IssueTracker.BuildLinkToIssue(marker, DeepLinksManager.LinkType.Url);

      markups.AddRange(StampsHelperShared.CreateTextWithHyperlink(MarkersHelperShared.GetIdString(marker), linkToIssue, textpos,
          GetTextSize(sheetSize), sheetSize));
  }

  (Marker.Markup, UnityEngine.Rect)  GetLargestMarkupData() {
    // Picks the markup whose bounds have the largest squared diagonal, so a 3×4 box (25) loses to
    // a 6×1 box (37). Markups with no drawable form are skipped and ties keep the earlier markup.
    // If no markup qualifies, the result is a null markup and no caption is drawn.
    var largestRect = new UnityEngine.Rect();
    var maxLargestRectMagnitude = 0f;
    Marker.Markup largestMarkup = null;

    foreach (var issueMarkup in marker.Markups) {
      var au = aux.MarkupHelper.CreateRaw(issueMarkup)?.GetDrawbleMarkup();
      if (au == null) {
        continue;
      }
      var rect = au.GetBounds();
      var magnitude = rect.size.sqrMagnitude;
      if (largestMarkup == null || magnitude > maxLargestRectMagnitude) {
        largestMarkup = issueMarkup;
        maxLargestRectMagnitude = magnitude;
        largestRect = rect;
      }
    }
    return (largestMarkup, largestRect);
  }

  void DrawIDCaptionAbovePin(System.Collections.Generic.List<VectorDocumentProcessor.MarkupData> markups, Vector2 sheetSize) {
    // Scaling y by height/width puts it in width units like x: on a 1000×500 sheet, pos (0.2, 0.6)
    // becomes (0.2, 0.3).
    var textpos = new Vector2(data.pos.x, data.pos.y * (sheetSize.y/sheetSize.x));

    var offsetFromCenter = 0f;
    var textSize = GetTextSize(sheetSize);
    var saved = MarkersHelperShared.GetSheetPinScale(marker);
    
    // Stamps are offset by 1.2 stamp heights. Clashes are offset by half the scaled background
    // height plus 2 points, and pins by the full scaled height plus 2 points, each divided by the
    // sheet width.
    if (StampsHelperShared.IsStamp(marker)) {
      offsetFromCenter = GetStampHeight(sheetSize, saved, TextSize) * 1.2f;    
    } else if (MarkersHelperShared.IsClash(marker)) {
      offsetFromCenter = (VectorDocumentProcessor.Instance.ClashBackgroundShape.Desc.height * saved / 2 +2) /sheetSize.x; //2 point offset from image
    } else {
      offsetFromCenter = (VectorDocumentProcessor.Instance.PinBackgroundShape.Desc.height * saved + 2) /sheetSize.x; //2 point offset from image
    }

    textpos += new Vector2(0, offsetFromCenter);

    var linkToIssue = DeepLinksManager.IssueTracker.BuildLinkToIssue(marker, DeepLinksManager.LinkType.Url);

    markups.AddRange(StampsHelperShared.CreateTextWithHyperlink(MarkersHelperShared.GetIdString(marker), linkToIssue, textpos, textSize, sheetSize));
  }


  float GetStampHeight(Vector2 sheetSize, float stampScale, int pinSize) {
      return  0.3939394f * stampScale / sheetSize.x * pinSize * 1.5f;
  }

  /// <summary>
  /// A fixed 9.4-point size divided by the sheet width, for example 0.0094 on a sheet 1000 wide.
  /// </summary>
  float GetTextSize(Vector2 sheetSize) {
      return 9.4f / sheetSize.x;
  }
}

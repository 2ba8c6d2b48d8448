/*
 * Raw data for a stamp pin, kept as MarkupData in markup coordinates and converted from and back
 * to issue pin data through MarkupHelper position conversions. It builds a StampShapeData for
 * drawing, or wraps one in StampEditableShape for editing. The static Constructor is passed along
 * so a shape can build new raw data from its own MarkupData. It contributes no vim markups when an
 * issue is saved.
 */
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
    public class StampMarkupRaw : IRawData
    {
      /// <summary>
      /// sheetSize and abr have private setters and are set only by the constructor; pos, scale,
      /// color and visible stay freely writable.
      /// </summary>
      public struct MarkupData
      {
        public bool visible;

        public Vector2 pos;
        public Vector2 sheetSize { readonly get; private set; }
        public float scale;

        public ColorTypeEnum color;

        public string abr { readonly get; private set; }
        
        public MarkupData(Vector2 pos, float scale, ColorTypeEnum color, string abr, Vector2 sheetSize, bool visible)
        {
          this.pos = pos;
          this.scale = scale;
          this.color = color;
          this.abr = abr;
          this.sheetSize = sheetSize;
          this.visible = visible;
        }
      }

      private MarkupData data;

      public StampMarkupRaw(MarkupHelper.StampPinData pinData, Vector2 sheetSize)
      {
          data = Convert(pinData, sheetSize);
      }

      public StampMarkupRaw(MarkupData data)
      {
          this.data = data;
      }

      /// <summary>
      /// Passed as a method group to StampShapeData, giving the shape a way to make a new
      /// StampMarkupRaw from its data.
      /// </summary>
      static StampMarkupRaw Constructor(MarkupData data)
      {
          return new StampMarkupRaw(data);
      }

      public IDrawbleMarkup GetDrawbleMarkup()
      {
        return CreateShape();
      }

      public IEditableMarkup GetEditableMarkup(IUIData viewData)
      {
        return new markup.create.StampEditableShape(CreateShape(), viewData);
      }

      StampShapeData CreateShape()
      {
        return new StampShapeData(data, Constructor);
      }

      /// <summary>
      /// An empty sequence: stamp pins add no vim markups to an issue save.
      /// </summary>
      public IEnumerable<vim.Marker.Markup> GetVimMarkupDataForIssueSave()
      {
        yield break;
      }

        /// <summary>
        /// Converts back to issue pin data using the sheet size stored at construction.
        /// </summary>
        public MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin()
        {
          return Convert(data);
        }

        private static MarkupData Convert(MarkupHelper.StampPinData pinData, Vector2 sheetSize)
        {
          var issuePos = pinData.pos;
          Vector2 pos = MarkupHelper.ConvertIssue2MarkupPos(issuePos, sheetSize);
          MarkupData data = new MarkupData(pos, pinData.scale, pinData.color, pinData.abr, sheetSize, pinData.visible);
          return data;
        }

        private static MarkupHelper.StampPinData Convert(MarkupData data)
        {
          Vector2 issuePos = MarkupHelper.ConvertMarkup2IssuePos(data.pos, data.sheetSize);
          MarkupHelper.StampPinData pinData = new MarkupHelper.StampPinData(issuePos, data.scale, data.color, data.abr, data.visible);
          return pinData;
        }
    }
}

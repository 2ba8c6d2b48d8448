/*
 * A 2D markup pack tied to one stamp pin. It keeps the pin data and index given at construction,
 * and each CreatePinMarkup call builds a new StampMarkupRaw for the requested sheet size while
 * reporting the stored index through the out parameter.
 */
using System.Collections.Generic;
using aux;
using markup.create;
using UnityEngine;

namespace markup
{
    public class Stamp2DMarkupsPack : MarkupsPack2D
    {
        MarkupHelper.StampPinData pinData;
        int pinIndex;
        public Stamp2DMarkupsPack(MarkupHelper.StampPinData pinData, int pinIndex, List<IRawData> rawMarkups)
            : base(rawMarkups)
        {
            this.pinData = pinData;
            this.pinIndex = pinIndex;
        }

        public override IRawData CreatePinMarkup(Vector2 sheetSize, out int pinIndex)
        {
            pinIndex = this.pinIndex;
            return new StampMarkupRaw(pinData, sheetSize);
        }
    }
}

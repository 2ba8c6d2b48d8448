using System.Collections.Generic;
using UnityEngine;
using aux;

namespace markup {
/// <summary>
/// If something should be added to save please add new key as new instance
/// "key" instance field should contain part of key associated with some markup-field.
/// So, when adding new Key, using previous version as "key", please look at inheritors to make sure
/// that keys couldn't be collide with any markup.
///
/// There is no collisions because inheritors are using constant string parts
/// (like "byte", "int", "float" ... etc)
///
/// "key"s with different inheritance levels couldn't collide
/// because restrcited to use "." dotted key parts
/// </summary>
public static class Save {
    #region type for History

    public enum LineThicknessBucket {
        Private,
        PenAndArrow,
        RectEllipsePolygonPolyline
    }

    public enum TextAndBackgroundBucket {
        Private,
        CalloutAndText
    }
    /// <summary>
    /// Private has no entry in either map; it is handled by using the shape's own key, and looking
    /// it up here would throw.
    /// </summary>
    public static readonly Dictionary<LineThicknessBucket, string> lineThiknessBucket2key = new Dictionary<LineThicknessBucket, string> {
        {LineThicknessBucket.PenAndArrow, "pen2"},
        {LineThicknessBucket.RectEllipsePolygonPolyline, "rect"}
    };

    public static readonly Dictionary<TextAndBackgroundBucket, string> textBucket2key = new Dictionary<TextAndBackgroundBucket, string> {
        {TextAndBackgroundBucket.CalloutAndText, "text"},
    };

    #endregion
    /// <summary>
    /// Every key contains this value, so changing it starts all remembered styling fresh.
    /// </summary>
    private const string version = "31";

    #region default values

    /// <summary>
    /// Text size and thickness are remembered separately for images by the "Img" suffix, so they
    /// keep separate defaults.
    /// </summary>
    public const float DefaultTextSize_On2D = 12;      // Int values to prevent user errors in settings files
    public const float DefaultThickness_On2D = 10;

    public const float DefaultTextSize_OnImage = 24;
    public const float DefaultThickness_OnImage = 20;
    #endregion default values

    public static string GetKey_TextColor(string shapeSaveKey,TextAndBackgroundBucket bucket) {
        return GetKey_TextBucket(shapeSaveKey, bucket, "eTextColor");
    }

    public static string GetKey_TextAligment(string shapeSaveKey,TextAndBackgroundBucket bucket) {
        return GetKey_TextBucket(shapeSaveKey, bucket, "textAlignment");
    }


    public static string GetKey_FillColor(string shapeSaveKey, TextAndBackgroundBucket bucket) {
        return GetKey_TextBucket(shapeSaveKey, bucket, "eFillColor");
    }

    public static string GetKey_Opacity(string shapeSaveKey, TextAndBackgroundBucket bucket) {
        return GetKey_TextBucket(shapeSaveKey, bucket, "eOpacity");

    }

    private static string GetKey_TextBucket(string shapeSaveKey, TextAndBackgroundBucket bucket, string property) {
        string key;
        if (bucket == TextAndBackgroundBucket.Private) {
            key = shapeSaveKey;
        } else {
            key = textBucket2key[bucket];
        }

        return GetKey(key, property);
    }


    public static string GetKey_TextSize(string shapeSaveKey, MarkupLayerType layerType,TextAndBackgroundBucket bucket) {
        string key;
        if (bucket == TextAndBackgroundBucket.Private) {
            key = shapeSaveKey;
        } else {
            key = textBucket2key[bucket];
        }
        return GetKey(key, "textSize", layerType);
    }

    /// <summary>
    /// Not to save thickness on history bucket saver option (pen2) with other type of shapes (rect)
    /// we should use a new key for each history bucket saver option
    /// By default use the shapeType (one-Key-per-shape-type)
    /// But if you want to use "linked" options between certain types of shapes then use LineThicknessBucket
    /// Eg. One key for "Pen and Arrow" and a different key for "Rect/Ellipse/Polygon/Polyline"
    /// </summary>
    public static string GetKey_LineThickness(string shapeSaveKey, MarkupLayerType layerType, LineThicknessBucket bucket) {
        string key;
        if (bucket == LineThicknessBucket.Private) {
            key = shapeSaveKey;
        }
        else {
            key = lineThiknessBucket2key[bucket];
        }
        return GetKey(key, "strokeThickness", layerType);
    }

    public static string GetKey(string shape, string property, MarkupLayerType layerType) {
        // Only image layers add a suffix; all other layer types share the plain key.
        string layerTypeParam = layerType == MarkupLayerType.IMAGE?"Img":string.Empty;
        // Parts are joined with no separator, for example "rect" + "31" + "strokeThickness" +
        // "Img" gives "rect31strokeThicknessImg".
        return $"{shape}{version}{property}{layerTypeParam}";
    }
    public static string GetKey(string shape, string property) {
        return $"{shape}{version}{property}";
    }
}
}

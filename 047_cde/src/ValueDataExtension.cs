/*
 * Builds display text for condition values: a multi-line list with an item limit, and single
 * captions for display or input.
 */
using aux;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;

public static class ValueDataExtension
{
    public static string FormString(this List<ValueData> list, int maxVisibleItemCount = 9)
    {
        if (list is null || list.Count == 0)
            return null;

        // Sorts the caller's list in place, so its order changes after the call.
        list.Sort(ValueData.Compare);

        var sep = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        sep += '\n';

        var sb = new StringBuilder("");
        // The first caption is written before the loop, so separators go only between items.
        sb.Append(list[0].GetCaption());

        // For example, 12 values with the default limit show 9 captions, then a line saying 3 more
        // followed by "...".
        var itemsCount = list.Count > maxVisibleItemCount ? maxVisibleItemCount : list.Count;
        for (int i = 1; i < itemsCount; ++i)
        {
            sb.Append(sep);
            sb.Append(list[i].GetCaption());
        }

        if (itemsCount < list.Count)
        {
            var restCount = list.Count - itemsCount;
            sb.Append(sep);
            sb.AppendFormat(UserText.AndXMoreFormat, restCount);
            sb.Append("...");
        }

        return sb.ToString();
    }

    public static string GetCaption(this ValueData data)
    {
        return data != null ? UnitsConverter.FormatValueToString(data.Value) : string.Empty;
    }

    public static string GetInputCaption(this ValueData data)
    {
        return data != null ? UnitsConverter.FormatValueToInputString(data.Value) : string.Empty;
    }
}

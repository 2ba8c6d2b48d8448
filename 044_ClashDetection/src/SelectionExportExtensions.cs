using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Provides extension methods for exporting entities to a CSV file.
/// </summary>
public static class SelectionExportExtensions
{
    /// <summary>
    /// Asynchronously exports entities with specified attributes to a CSV file.
    /// </summary>
    /// <param name="treeModel">The tree model containing the entities.</param>
    /// <param name="entityIds">List of entity IDs to export.</param>
    /// <param name="attributes">List of attributes to include in the export.</param>
    /// <returns>A Task representing the asynchronous operation.</returns>
    public static async Task ExportEntitiesToCsv(this ITreeModel treeModel, List<ralveto.Project.Props5.EntityID> entityIds, List<ralveto.db.AttribBase> attributes)
    {
        // Errors are logged instead of thrown, so awaiting callers never see a fault.
        try
        {
            var helper = new SelectionExportHelper(treeModel);
            await helper.ExportToCsv(entityIds, attributes, "ExportToCsv");
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Asynchronously exports selected entities with specified attributes to a CSV file.
    /// </summary>
    /// <param name="treeModel">The tree model containing the entities.</param>
    /// <param name="attributes">List of attributes to include in the export.</param>
    /// <returns>A Task representing the asynchronous operation.</returns>
    public static async Task ExportSelectedEntitiesToCsv(this ITreeModel treeModel, List<ralveto.db.AttribBase> attributes)
    {
        try
        {
            var listId = new List<ralveto.Project.Props5.EntityID>();
            treeModel.GetAllSelected(listId);
            var helper = new SelectionExportHelper(treeModel);
            await helper.ExportToCsv(listId, attributes, "ExportSelectedToCsv");
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
    
    /// <summary>
    /// Asynchronously exports post-selected entities with specified attributes to a CSV file.
    /// </summary>
    /// <param name="treeModel">The tree model containing the entities.</param>
    /// <param name="attributes">List of attributes to include in the export.</param>
    /// <returns>A Task representing the asynchronous operation.</returns>
    public static async Task ExportPostSelectedToCsv(this ITreeModel treeModel, List<ralveto.db.AttribBase> attributes)
    {
        try
        {
            var listId = new List<ralveto.Project.Props5.EntityID>();
            treeModel.GetAllPostSelected(listId);
            var helper = new SelectionExportHelper(treeModel);
            await helper.ExportToCsv(listId, attributes, nameof(ExportPostSelectedToCsv));
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
    /// <summary>
    /// Helper class for exporting selections to CSV.
    /// </summary>
    private class SelectionExportHelper
    {
        private ITreeModel treeModel;

        /// <summary>
        /// Initializes a new instance of the SelectionExportHelper class.
        /// </summary>
        /// <param name="treeModel">The tree model to be used for exporting.</param>
        public SelectionExportHelper(ITreeModel treeModel)
        {
            this.treeModel = treeModel;
        }

        /// <summary>
        /// Exports the given entities to a CSV file.
        /// </summary>
        /// <param name="entityIds">List of entity IDs to export.</param>
        /// <param name="attributes">List of attributes to include in the export.</param>
        /// <param name="methodName">Name of the method calling this function.</param>
        /// <returns></returns>
        public async Task ExportToCsv(List<ralveto.Project.Props5.EntityID> entityIds,
            List<ralveto.db.AttribBase> attributes, string methodName)
        {
            // The save dialog runs as a callback, so Finish can be logged before the user has
            // picked a file.
            Debug.Log($"Begin {methodName} at {DateTime.Now}");

            var values = await treeModel.GetQuickAttribValuesAsync(entityIds, attributes);

            // Column order follows the attributes list, and each row holds one returned item.
            var table = new SelectionTable(attributes, values.Items);

            var extFilter = new NativeDialogs.ExtensionFilter("csv", "csv");
            var filter = NativeDialogs.MakeExtensionFilterString(extFilter);

            // The default file name carries a timestamp so repeated exports get different names.
            var filename = "exported_" + aux.TypeHelperShared.ConvertNowToFolderName();
            NativeDialogs.ShowSaveFileDialog(
                (success, filepath) =>
                {
                    // A cancelled dialog writes no file.
                    if (!success)
                    {
                        Debug.Log("Export was canceled");
                        return;
                    }

                    // Write errors are caught inside the callback, since the outer try may have
                    // finished by then.
                    try
                    {
                        table.ToCsv(filepath);
                        aux.TypeHelperShared.TryShowPathInExplorer(filepath);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }, filename, filter, extFilter.extNoDot);

            Debug.Log($"Finish {methodName} at {DateTime.Now}");
        }
    }
}
/// <summary>
/// SelectionTable class is responsible for handling the export of data to a CSV file.
/// </summary>
public class SelectionTable
{
    private const string Quotes = "\"";
    private const string DoubleQuotes = "\"\"";
    private const string ArrowIconCode = "→";
    public List<ralveto.db.AttribBase> Headers { get; }
    public List<SceneBuilder.TreeModelResultQuickAttribValues.Item> Data { get; }

    /// <summary>
    /// Gets or sets the separator character/string used in the exported file.
    /// </summary>
    /// <remarks>
    /// The default value is the CSV (comma-separated) value separator based on the current culture.
    /// </remarks>
    public string Separator { get; private set; } = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;

    /// <summary>
    /// Gets or sets the line break character/string used in the exported file.
    /// </summary>
    /// <remarks>
    /// The default value is the environment's default line break character/string.
    /// </remarks>
    public string LineBreak { get; private set; } = System.Environment.NewLine;

    public readonly static Func<ralveto.db.AttribBase.ValueType, ralveto.db.DoubleLongUnion, string> Format = UnitsConverter.FormatDoubleLongToString;

    public SelectionTable(List<ralveto.db.AttribBase> headers, List<TreeModelResultQuickAttribValues.Item> data)
    {
        Headers = headers;
        Data = data;
    }

    /// <summary>
    /// Sets the separator character/string used in the exported file.
    /// </summary>
    /// <param name="separator">The separator character/string to be used.</param>
    public SelectionTable WithCsvSeparator(string separator)
    {
        Separator = separator;
        return this;
    }

    /// <summary>
    /// Sets the line break character/string used in the exported file.
    /// </summary>
    /// <param name="lineBreak">The line break character/string to be used.</param>
    public SelectionTable WithLineBreak(string lineBreak)
    {
        LineBreak = lineBreak;
        return this;
    }

    /// <summary>
    /// Exports the modeling data to a CSV file.
    /// </summary>
    /// <param name="filepath">The file path where the CSV file will be saved.</param>
    public void ToCsv(string filepath)
    {
        var preparedCells = PrepareCells(Data);

        // FileMode.Create overwrites any existing file. UTF8 keeps the arrow character in headers.
        using (var fileStream = new System.IO.FileStream(filepath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
        using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(fileStream, System.Text.Encoding.UTF8))
        {
            streamWriter.WriteLine(string.Join(Separator, PrepareHeaders(Headers)));

            foreach (var preparedCell in preparedCells)
            {
                // CSV file format does not support any LineFeed character inside a value.
                // In case probable LineFeed characters it will be replaced by space.
                var escapeCell = preparedCell.Select(v => v.Replace("\n", " "));

                streamWriter.WriteLine(string.Join(Separator, escapeCell));
            }
        }
    }

    /// <summary>
    /// Reads the Headers property, not its argument.
    /// </summary>
    private IEnumerable<string> PrepareHeaders(IEnumerable<ralveto.db.AttribBase> attribs)
        => Headers.Select(PrepareHeader).Select(PrepareValue);

    /// <summary>
    /// A header with a missing category or display name becomes an empty column title.
    /// </summary>
    private string PrepareHeader(ralveto.db.AttribBase x)
    {
            if (x?.category_display_name != null && x?.display_name != null)
            {
                if (TryGetUnitsSuffix(out var suffix))
                    return x.category_display_name + ArrowIconCode + x.display_name + " " + suffix;
                return x.category_display_name + ArrowIconCode + x.display_name;
            }

        return string.Empty;

        bool TryGetUnitsSuffix(out string suffix)
        {
            suffix = UnitsConverter.GetCurrentUnitsSuffix((ralveto.db.AttribBase.ValueType)x.value_type);
            return !String.IsNullOrEmpty(suffix);
        }
    }

    /// <summary>
    /// A missing item, prop list or attribute gives an empty cell, so every row has as many cells
    /// as there are headers.
    /// </summary>
    private IEnumerable<IEnumerable<string>> PrepareCells(IEnumerable<TreeModelResultQuickAttribValues.Item> data)
    {
        foreach (TreeModelResultQuickAttribValues.Item item in data)
            yield return Headers
                .Select(attrib => item?.Props?.FirstOrDefault(attribute => attribute.Attrib.equals(attrib)))
                .Select(attribValue => attribValue?.Value?.FormatValueToInputString() ?? string.Empty)
                .Select(PrepareValue)
                .ToList();
    }

    /// <summary>
    /// Escape the raw csv content
    /// </summary>
    /// <param name="rawCsvValue"></param>
    /// <returns></returns>
    private string PrepareValue(string rawCsvValue)
    {
        // Follows RFC 4180 quoting. Inner quotes are doubled, so a"b becomes "a""b", and a value
        // with the separator or a line break is wrapped in quotes.
        if (rawCsvValue is null)
            return string.Empty;

        var escapeQuotes = rawCsvValue.Contains(Quotes);
        if (escapeQuotes)
            rawCsvValue = rawCsvValue.Replace(Quotes, DoubleQuotes);

        if (!escapeQuotes && !rawCsvValue.Contains(Separator) && !rawCsvValue.Contains(LineBreak))
            return rawCsvValue;

        // value must be enclosed in double-quote marks
        // if it contains at least one character that needs to be escaped
        return Quotes + rawCsvValue + Quotes;
    }
}

/*
 * Turns publish settings into JSON bytes. The import-type overload finds the plain option list for
 * that import type and the advanced list for its host app. The list overload then reads each
 * option's property from an ExportParams instance into a name-to-value map and writes that map as
 * one JSON object. A failure while reading values gives an empty array instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace vimexp.Model;

public static class PublishOptionsSerializer
{
    public static byte[] Serialize(ImportTypes importType, vim.ExportParams optionsInstance)
    {
        PublishOptions.PublishOptionsByImportType.TryGetValue(importType, out var publishOptions);
        var hostAppId = ImportTypesConverter.GetHostAppIdByImportType(importType);
        AdvancedPublishOptions.AdvancedImportOptionsByHostAppId.TryGetValue(hostAppId, out var advancedOptions);

        // A missing key in either lookup leaves that list null; only when both miss is the result
        // empty, and otherwise the list overload skips whichever one is null.
        if (publishOptions == null && advancedOptions == null)
            return Array.Empty<byte>();

        return Serialize(publishOptions, advancedOptions, optionsInstance);
    }

    public static byte[] Serialize(IReadOnlyList<PublishOption> publishOptions, IReadOnlyList<AdvancedPublishOption> advancedOptions, vim.ExportParams optionsInstance)
    {
        using var ms = new MemoryStream();
        var options = new Dictionary<string, object>();
        try
        {
            if (publishOptions != null)
                foreach (var option in publishOptions)
                {
                    var value = option.GetPropertyValue(optionsInstance);
                    options.Add(option.PropertyName, value);
                }

            if (advancedOptions != null)
                foreach (var advancedOption in advancedOptions.Except(AdvancedPublishOptions.SkipImportAdvancedOptions))
                {
                    var value = advancedOption.GetPropertyValue(optionsInstance);
                    options.Add(advancedOption.PropertyName, value);
                }
        }
        catch (Exception ex)
        {
            amazon.lib.Log.Write(ex.ToString());
            return Array.Empty<byte>();
        }

        // This call is outside the try, so its errors reach the caller; ToArray copies the bytes
        // out before the using block disposes the stream.
        JsonSerializer.Serialize(ms, options);

        return ms.ToArray();
    }

}

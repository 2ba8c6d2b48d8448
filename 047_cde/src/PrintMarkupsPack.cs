/*
 * Builds the print markups for one issue marker pin at a given position on a sheet. UnpackVector
 * gathers the position, sheet size, pin size, status color, id text and a link URL into print
 * parameters, then asks StampsHelperShared for either stamp markups or regular pin markups.
 */
using System.Collections.Generic;
using aux;
using markup;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

// prepares issue pin markups for printing over a sheet
public class PrintMarkupsPack : IVectorPack
{
    public PrintMarkupsPack(Marker data, Vector2 pos, int pinSizeInPts)
    {
        this.data = data;
        this.pos = pos;
        this.pinSizeInPts = pinSizeInPts;
    }

    List<VectorDocumentProcessor.MarkupData> IVectorPack.UnpackVector(Vector2 sheetSize)
    {
        // The list is built on the first call only; later calls return the same list, even when
        // sheetSize differs.
        if (validatedMarkups == null)
        {
            StampsHelperShared.PrintIssueToPdfParams printParams;
            printParams.inputPos = pos;
            printParams.sheetSize = sheetSize;
            printParams.pinSize = pinSizeInPts;
            TypeHelperShared.LogTask("REV-21195");
            var customStatus = CustomStatusHelper.GetCustomStatus(data);
            // A custom status color, when present, takes priority over the default color for the
            // marker's Status.
            printParams.statusColor = customStatus.HasValue
                ? Extension.ToColor(customStatus.Value.BackgroundColor)
                : ColorsDef.GetStatusColor(data.Status);
            printParams.idText = MarkersHelperShared.GetIdString(data);
            printParams.urlString = DeepLinksManager.IssueTracker.BuildLinkToIssue(data, DeepLinksManager.LinkType.Url);
            bool isClash = MarkersHelperShared.IsClash(data);
            // Stamps pass their own color and abbreviation; all other markers pass the
            // created-on-3D flag instead.
            if (StampsHelperShared.IsStamp(data))
            {
                validatedMarkups = StampsHelperShared.CreateStampPrintMarkups(printParams,
                    StampsHelperShared.GetStampEnumColor(data), StampsHelperShared.GetABR(data), isClash);
            }
            else
            {
                bool createdOn3d = MarkersHelperShared.IsMarkerCreatedOn3d(data);
                validatedMarkups = StampsHelperShared.CreateRegularPrintMarkups(printParams, isClash, createdOn3d);
            }
        }
        return validatedMarkups;
    }

    private readonly Marker data;
    private readonly Vector2 pos;
    private readonly int pinSizeInPts;
    private List<VectorDocumentProcessor.MarkupData> validatedMarkups;
}

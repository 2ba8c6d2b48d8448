/*
 * Maps a positioning type, given either as a nullable enum wrapper or by its enum name, to
 * user-facing localized text. The string overload parses the name and defers to the enum overload.
 * Unknown input falls back to the raw name.
 */
using System;
using aux;
using vim;

public static class PositioningLocalization
{
    public static string GetPositioningLocalizedString(RefNullable<PositioningType> type)
    {
        // A null wrapper yields an empty string rather than a label.
        if (type == null)
            return string.Empty;

        switch (type.Value)
        {
            case PositioningType.InternalOrigin: return UserText.Transform_CoordinateSystem_ProjectOrigin;
            case PositioningType.ProjectBasePoint: return UserText.Transform_CoordinateSystem_ProjectBasePoint;
            case PositioningType.SharedCoordinates: return UserText.Transform_CoordinateSystem_BySharedCoordinates;
            case PositioningType.BasePoint: return UserText.Transform_CoordinateSystem_BasePoint;
            case PositioningType.Origin: return UserText.Transform_CoordinateSystem_UserOrigin;
            case PositioningType.SurveyPoint: return UserText.Transform_CoordinateSystem_SurveyPoint;
            case PositioningType.TrueNorth: return UserText.Transform_CoordinateSystem_SiteLocation;
            case PositioningType.CadGis: return UserText.Transform_CoordinateSystem_GeoLocation;
            // Unmapped enum values show their enum name.
            default: return type.Value.ToString();
        }
    }

    public static string GetLocalizedString(string positioningName)
    {
        // A string that does not parse is returned unchanged. Enum.TryParse also accepts numeric
        // text, so "99" parses, reaches the default branch, and comes back as "99".
        if (!Enum.TryParse(positioningName, out PositioningType type))
        {
            return positioningName;
        }

        return GetPositioningLocalizedString(type);
    }
}

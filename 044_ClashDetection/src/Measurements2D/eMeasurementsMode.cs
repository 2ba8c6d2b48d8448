// Written from its callers: the eMeasurementsMode values they name.
public enum eMeasurementsMode
{
    ANGLE,
    AREA,
    CALIBRATION,
    Calibration,
    CreatingAngle,
    CreatingArea,
    CreatingPolylineRuler,
    CreatingRuler,
    DEFAULT,
    POLYLINE,
    RULER,
}

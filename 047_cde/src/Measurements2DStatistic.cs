/*
 * Records one statistics action per 2D measurement tool click: ruler, polyline ruler, area and
 * angle.
 */
using vim;

public static class Measurements2DStatistic
{
    public static void Event_Ruler()
    {
        Statistics.AddStat(StatActionType.ClickRuler2DMeasurement);
    }

    public static void Event_PolylineRuler()
    {
        Statistics.AddStat(StatActionType.ClickPolylineRuler2DMeasurement);
    }

    public static void Event_Area()
    {
        Statistics.AddStat(StatActionType.ClickArea2DMeasurement);
    }

    public static void Event_Angle()
    {
        Statistics.AddStat(StatActionType.ClickAngle2DMeasurement);
    }
}

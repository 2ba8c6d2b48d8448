/*
 * Internal project versions; values jump from 9 to 91, and eVersionCurrent equals eVersion11 at
 * 92, so comparisons treat them alike.
 */
namespace Autodesk.ProcessPower.ProjectManager.Migration
{
    internal enum ProjectVersion
    {
        eVersion0 = 0,
        eVersion1 = 1,
        eVersion2 = 2,
        eVersion3 = 3,
        eVersion4 = 4,
        eVersion5 = 5,
        eVersion6 = 6,
        eVersion7 = 7,
        eVersion8 = 8,
        eVersion9 = 9,
        eVersion10 = 91,
        eVersion11 = 92,
        eVersionCurrent = 92,
    }
}

/*
 * Declares a public class with no members or behaviour of its own.
 */
namespace Autodesk.ProcessPower.AcPp3dObjectsUtils;

public class CenterOfGravityUtils
{
}

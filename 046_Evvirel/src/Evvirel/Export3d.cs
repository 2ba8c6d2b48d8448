/*
 * Empty internal class: a parameterless constructor and no fields or other members.
 */
namespace Evvirel
{
    internal class Export3d
    {
        public Export3d()
        {
        }
    }
}

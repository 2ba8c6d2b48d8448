/*
 * Declares a class whose only member is an empty parameterless constructor.
 */
using TypeHelperShared = aux.TypeHelperShared;
using UnityHelpersShared = aux.UnityHelpersShared;

namespace markup.create
{
    public class Position3DIssueModeRegular
    {
        public Position3DIssueModeRegular()
        {
        }
    }
}

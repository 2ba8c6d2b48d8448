/*
 * Holds a project's right levels, by int id and as an assignable list, and its users, as a list
 * and by string key, and returns async processes that fetch, create and remove a right level.
 */
using System.Collections.Generic;
using static ralveto.Project;

namespace project.settings
{
    public interface ILicenseManager : IChangeable
    {
        IDictionary<int, IRightLevelDescriptor> RightDescriptorsMap { get; }
        List<IRightLevelDescriptor>             AssignableRights    { get; }
        
        List<TeamUser>                 Users    { get; }
        Dictionary<string, TeamUser>  UsersMap  { get; }

        @async.IAsyncProcess           GetRightLevel(IRightLevelDescriptor header);
        @async.IAsyncProcess           CreateRightLevel(IRightLevel level);
        /// <summary>
        /// Removal takes a second descriptor, replacementLevel, besides the level being removed.
        /// </summary>
        @async.IAsyncProcess           RemoveRightLevel(IRightLevelDescriptor header, IRightLevelDescriptor replacementLevel);
    }
}

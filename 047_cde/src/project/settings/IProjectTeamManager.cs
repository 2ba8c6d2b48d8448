/*
 * Manages a project team: the owner, the members as a list and a string-keyed map, the license
 * manager, and async processes to invite, remove, change a member's level and change the owner.
 * Two events report a change to one user or to the team. It is IDisposable, so whoever holds it
 * disposes of it when done.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project;

namespace project.settings
{
    public interface IProjectTeamManager : IChangeable, IDisposable
    {
        ILicenseManager               LicenseManager  { get; }
        
        TeamUser                      Owner                { get; }
        List<TeamUser>                Team              { get; }
        Dictionary<string, TeamUser>  TeamMap  { get; }
        event Action<TeamUser>        OnTeamUserChanged;
        event Action                  OnTeamChanged;
        
        /// <summary>
        /// Invite takes several invitees at once and gives all of them one right level.
        /// </summary>
        @async.IAsyncProcess          Invite(IList<string> invitees, IRightLevelDescriptor level);
        @async.IAsyncProcess          RemoveInvitee(TeamUser invitee);
        @async.IAsyncProcess          Change(TeamUser        user, IRightLevelDescriptor level);
        @async.IAsyncProcess          ChangeOwner(TeamUser   user, IRightLevelDescriptor level);
    }
}

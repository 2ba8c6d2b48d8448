/*
 * Keeps a local cache of one license's role descriptors and users, and wraps role get, create and
 * delete requests in async processes. Each request callback first checks that the owning
 * ProjectTeamManager is still the current instance; if not, it drops the reply and leaves the
 * process without a result. Role descriptors are merged by id into RightDescriptorsMap, and
 * AssignableRights holds the assignable subset sorted by name. Users are merged by email into
 * Users and UsersMap. A successful create or delete triggers requestUpdateRights to reload the
 * whole role list, and the user and role-list merges raise OnWasChanged once they finish.
 */
using System.Collections.Generic;
using vim;
using async;
using static amazon.lib.RevisionControl;
using static ralveto.Project;
using amazon.lib;
using System;
using services;

namespace project.settings
{
  public class LicenseManager : ILicenseManager, IChangeable
  {
    public ProjectTeamManager projectRights { get; private set; }

    public List<IRightLevelDescriptor> AssignableRights {get; private set;}
    public IDictionary<int, IRightLevelDescriptor> RightDescriptorsMap {get; private set;}

    public List<TeamUser> Users { get; private set; }
    public Dictionary<string, TeamUser> UsersMap { get; private set; }
    
    /// <summary>
    /// Nothing is staged locally: IsChanged is constantly false, ApplyChanges resolves at once with
    /// NOT_AVAILABLE, and Revert does nothing.
    /// </summary>
    public bool IsChanged => false;
    
    public event Action OnWasChanged;
    private void onWasChanged() => OnWasChanged?.Invoke();

    public IAsyncProcess ApplyChanges() => new AsyncProcessRight().setResult( new ResultInfo( Result.NOT_AVAILABLE));
    public void Revert() {}

    /// <summary>
    /// While a role-list request is outstanding, further requestUpdateRights calls return at once
    /// and are not queued.
    /// </summary>
    private bool updatingRights = false;
    /// <summary>
    /// Reuses the descriptor with the same id and updates it in place, so anyone holding it sees
    /// the new header. A new descriptor is added to the map, and also to AssignableRights when it
    /// is assignable. It needs RightDescriptorsMap to exist, and only a successful
    /// requestUpdateRights creates it.
    /// </summary>
    private RightLevel createLevel(EdAccessRole _role)
    {
      int id = _role.header.Id;
      RightLevelDescriptor descr;
      if (RightDescriptorsMap.ContainsKey( id))
      {
        descr = RightDescriptorsMap[id] as RightLevelDescriptor;
        descr.set( _role.header);
      }
      else
      {
        descr = new RightLevelDescriptor( _role.header);
        RightDescriptorsMap.Add( descr.Id, descr);
        if (descr.IsAssignable)
        {
          AssignableRights.Add( descr);
        }
      }

      return new RightLevel( descr, _role);
    }

    public IAsyncProcess GetRightLevel(IRightLevelDescriptor header)
    {
      // A License_id of 0 means there is no license, so the returned process is already resolved
      // with NOT_AVAILABLE.
      if (!projectRights.IsCurrentInstance || projectRights.License_id == 0)
      {
        return new AsyncProcessRight().setResult( new ResultInfo( Result.NOT_AVAILABLE));
      }

      // The header must be the concrete RightLevelDescriptor, because its ed value is sent with
      // the request.
      RightLevelDescriptor descr = header as RightLevelDescriptor;
      AsyncProcessRight process = new AsyncProcessRight();
      Request_LicenseRole( projectRights.License_id, descr.ed, (ResultInfo res, EdAccessRole _role) =>
      {
        if (!projectRights.IsCurrentInstance)
        {
          return;
        }

        RightLevel rLevelRes = null;
        if (res.IsOk)
        {
          rLevelRes = createLevel( _role);
        }
        // On failure the process still gets the result info, paired with a null level.
        process.setResult( res, rLevelRes);
      });

      return process;
    }

    public IAsyncProcess CreateRightLevel(IRightLevel level)
    {
      if (!projectRights.IsCurrentInstance || projectRights.License_id == 0)
      {
        return new AsyncProcessRight().setResult( new ResultInfo( Result.NOT_AVAILABLE));
      }

      EdAccessRole role = (level as RightLevel).get();
      AsyncProcessRight process = new AsyncProcessRight();
      Request_LicenseRoleCreate( projectRights.License_id, role, (ResultInfo res, EdAccessRole _role) =>
      {
        if (!projectRights.IsCurrentInstance)
        {
          return;
        }

        RightLevel rLevelRes = null;
        if (res.IsOk)
        {
          rLevelRes = createLevel( _role);
          // After a create, the full list is reloaded so the map and AssignableRights match the
          // server.
          requestUpdateRights();
        }
        process.setResult( res, rLevelRes);
      });

      return process;
    }

    public IAsyncProcess RemoveRightLevel(IRightLevelDescriptor header, IRightLevelDescriptor replacementLevel)
    {
      if (!projectRights.IsCurrentInstance || projectRights.License_id == 0)
      {
        return new AsyncProcessRight().setResult( new ResultInfo( Result.NOT_AVAILABLE));
      }

      int removeId = header.Id;
      // With no replacement level, 0 is sent as the replacement id.
      int replaceId = 0;
      if (replacementLevel != null)
      {
        replaceId = replacementLevel.Id;
      }

      AsyncProcessRight process = new AsyncProcessRight();
      Request_LicenseRoleDelete( projectRights.License_id, removeId, replaceId, (ResultInfo res) =>
      {
        if (!projectRights.IsCurrentInstance)
        {
          return;
        }

        // The caller's process is resolved before the refresh requests below are issued.
        process.setResult( res);
        if (res.IsOk)
        {
          requestUpdateRights();
          // The license user list is re-requested only when a replacement level was given.
          if (replacementLevel != null)
          {
            projectRights.requestUpdateLicenseUsers();
          }

          vim.Marker.api.PermissionUpdate();
        }
      });

      return process;
    }

    /// <summary>
    /// Treats lst as the full license user list. Matching emails (compared with the account email
    /// comparer) update the cached object in place, new emails insert lst's own object, and cached
    /// users missing from lst are dropped. Example: cached {a, b} and lst {b, c} give b updated, c
    /// added and a removed.
    /// </summary>
    public void updateLicenseUsers(List<TeamUser> lst)
    {
      if (UsersMap == null)
      {
        UsersMap = new Dictionary<string, TeamUser>( AccountController.EmailEqualityComparer);
      }

      if (Users == null)
      {
        Users = new List<TeamUser>();
      }

      List<TeamUser> removedUsers = new List<TeamUser>( Users);
      foreach(var m in lst)
      {
        if (UsersMap.ContainsKey( m.EMail))
        {
          TeamUser u = UsersMap[m.EMail];
          u.set( m);
          removedUsers.Remove( u);
        }
        else
        {
          UsersMap.Add( m.EMail, m);
          Users.Add( m);
        }
      }

      foreach(var u in removedUsers)
      {
        UsersMap.Remove( u.EMail);
        Users.Remove( u);
      }

      onWasChanged();
    }

    /// <summary>
    /// Does nothing until updateLicenseUsers has created the collections. Only users flagged
    /// InProjectTeam can be removed here. Example: cached {a (team), b (not team)} and lst {c} give
    /// c added, a removed and b kept.
    /// </summary>
    public void updateProjectUsers(List<TeamUser> lst)
    {
      if (UsersMap == null || Users == null)
      {
        return;
      }

      Dictionary<string, TeamUser> savedByEmail = new Dictionary<string, TeamUser>( AccountController.EmailEqualityComparer);
      foreach(var k in Users)
      {
        if (k.InProjectTeam)
        {
          savedByEmail.Add( k.EMail, k);
        }
      }

      foreach(var m in lst)
      {
        if (UsersMap.ContainsKey( m.EMail))
        {
          UsersMap[m.EMail].set( m);
          savedByEmail.Remove( m.EMail);
        }
        else
        {
          UsersMap.Add( m.EMail, m);
          Users.Add( m);
        }
      }

      foreach(var kv in savedByEmail)
      {
        UsersMap.Remove( kv.Key);
        Users.Remove( kv.Value);
      }

      onWasChanged();
    }

    /// <summary>
    /// An email that is not cached is ignored and raises no change event.
    /// </summary>
    public void updateUser(UserDataInfo userDataInfo)
    {
      if (UsersMap == null)
      {
        return;
      }

      TeamUser user;
      if (!UsersMap.TryGetValue( userDataInfo.email, out user))
      {
        return;
      }

      userDataInfo.Update( user);
      onWasChanged();
    }

    public void requestUpdateRights()
    {
      if (updatingRights || projectRights.License_id == 0)
      {
        return;
      }
      updatingRights = true;
      Request_LicenseRoleList( projectRights.License_id, (ResultInfo resInfo, int licenseId, List<EdAccessRoleHeader> list) =>
      {
        // The flag is cleared before the checks, so a failed or stale reply still allows a new
        // request.
        updatingRights = false;
        if (projectRights.IsCurrentInstance && resInfo.IsOk)
        {
          if (RightDescriptorsMap == null)
          {
            RightDescriptorsMap = new Dictionary<int, IRightLevelDescriptor>();
          }

          if (AssignableRights == null)
          {
            AssignableRights = new List<IRightLevelDescriptor>();
          }

          // Starts with every known id and strikes each one seen in the reply; the ids left over
          // no longer exist and are deleted.
          List<int> removedKeys = new List<int>( RightDescriptorsMap.Keys);
          foreach(EdAccessRoleHeader eah in list)
          {
            if (RightDescriptorsMap.ContainsKey(eah.Id))
            {
              RightLevelDescriptor rld = RightDescriptorsMap[eah.Id] as RightLevelDescriptor;
              rld.set( eah);
              removedKeys.Remove( rld.Id);
              // set may change the header's assignability, so membership in AssignableRights is
              // checked again in both directions.
              bool wasAssignable = AssignableRights.Contains( rld);
              if (!wasAssignable && rld.IsAssignable)
              {
                AssignableRights.Add( rld);
              }
              if (wasAssignable && !rld.IsAssignable)
              {
                AssignableRights.Remove( rld);
              }
            }
            else
            {
              RightLevelDescriptor rld = new RightLevelDescriptor( eah);
              RightDescriptorsMap.Add( rld.Id, rld);
              if (rld.IsAssignable)
              {
                AssignableRights.Add( rld);
              }
            }
          }

          foreach(var removedId in removedKeys)
          {
            IRightLevelDescriptor rld = RightDescriptorsMap[removedId];
            RightDescriptorsMap.Remove( removedId);
            AssignableRights.Remove(rld);
          }

          // The sort runs on every refresh; descriptors added by createLevel are appended unsorted
          // until the next refresh.
          AssignableRights.Sort( (IRightLevelDescriptor x, IRightLevelDescriptor y) =>
          {
            return string.Compare( x.Name, y.Name);
          });

          onWasChanged();
        }
      });
    }

    /// <summary>
    /// The role collections stay null until the first successful requestUpdateRights. The user
    /// collections stay null until updateLicenseUsers runs.
    /// </summary>
    public LicenseManager( ProjectTeamManager projectRights)
    {
      this.projectRights = projectRights;
    }
  }
}

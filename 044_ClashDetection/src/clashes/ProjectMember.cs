/*
 * Works out a team member's clash-test role from their project access rights and their permissions
 * on individual tests. The effective role is a caller-set override when present, otherwise the
 * computed role, and Reset drops the override. The computed role checks owner and rights flags
 * first. It then falls back to the single permission value shared by all of the member's tests.
 */
using System.Collections.Generic;
using static amazon.lib.RevisionControl;
using aux;
using project.settings;
using Evvirel.Clashes;
using static ralveto.Project;

namespace clashes
{
	public sealed class ProjectMember
	{
		public enum ClashTestRoleEnum
		{
			ProjectAdministrator,
			AllTestsAdministrator,
			CurrentTestAdministrator,
			TestResultEditor,
			NoRights
		}

		// CONTENT

		private readonly TeamUser teamMember;
		private readonly int totalNumberOfClashTests;
		public readonly IReadOnlyList<SClashesTestEditor> takingPartInClashTests;

		public ProjectMember(
			TeamUser teamMember,
			IReadOnlyList<SClashesTestEditor> takingPartInClashTests,
			int totalNumberOfClashTests)
		{
			this.teamMember = teamMember;
			this.takingPartInClashTests = takingPartInClashTests;
			this.totalNumberOfClashTests = totalNumberOfClashTests;
		}

		public string Name => teamMember?.FullNameOrEmail();
		public string Email => teamMember?.EMail;

		public ClashTestRoleEnum? ClashTestRole => requestedRole ?? RawClashTestRole;
		/// <summary>
		/// Null when the team rights map is missing or has no entry for the member's access role
		/// id.
		/// </summary>
		public EdAccessRole.Permissions Permissions => ProjectTeamManager.Instance.TeamRightsMap is {} map && map.TryGetValue(teamMember.AccessRoleId, out var role) ? role.permissions : null;

		private ClashTestRoleEnum? RawClashTestRole => FindOutClashTestRole(teamMember, Permissions, FindOutAggregatedPermissions(takingPartInClashTests, totalNumberOfClashTests));
		public ClashTestRoleEnum? requestedRole;

		public void Reset()
		{
			requestedRole = default;
		}

		public static int? FindOutAggregatedPermissions(IReadOnlyList<SClashesTestEditor> takingPartInClashTests, int totalNumberOfClashTests)
		{
			if (takingPartInClashTests == null || takingPartInClashTests.Count == 0)
			{
				// No tests at all yields 2, which FindOutClashTestRole maps to NoRights unless an
				// earlier check matches.
				return 2;
			}
			// A member in only some tests, for example 2 of 3, gets null, and FindOutClashTestRole
			// passes that on as a null role.
			if (totalNumberOfClashTests != takingPartInClashTests.Count)
			{
				return null;
			}
			// All tests must agree: permissions 1,1,1 over 3 tests return 1, giving
			// TestResultEditor, while 0,1 over 2 tests returns null.
			var accPermission = takingPartInClashTests[0].Permission;
			for (int i = 1; i < takingPartInClashTests.Count; i++)
			{
				if (takingPartInClashTests[i].Permission != accPermission)
				{
					return null;
				}
			}
			return accPermission;
		}

		public static ClashTestRoleEnum? FindOutClashTestRole(TeamUser member, EdAccessRole.Permissions licensePermissions, int? aggregatedClashTestPermissions)
		{
			// The cast to object forces a reference comparison with the owner. The owner and
			// project-rights managers outrank every later check.
			if ((object)member == ProjectTeamManager.Instance.Owner || licensePermissions is {manage_project_rights: true})
			{
				return ClashTestRoleEnum.ProjectAdministrator;
			}
			if (licensePermissions is {clash_test_admin: true})
			{
				return ClashTestRoleEnum.AllTestsAdministrator;
			}
			switch (aggregatedClashTestPermissions)
			{
				case 0:
					return ClashTestRoleEnum.CurrentTestAdministrator;
				case 1:
					return ClashTestRoleEnum.TestResultEditor;
				case null:
					return null;
				default:
					return ClashTestRoleEnum.NoRights;
			}
		}
	}
}

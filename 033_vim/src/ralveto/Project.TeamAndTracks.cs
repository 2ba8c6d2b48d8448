/*
 * Holds the in-memory and database-backed pieces a project uses for attribute values, team
 * members, thumbnails and video tracks. Value is a tagged union over long, double, string and byte
 * payloads, selected by its ValueType, with matching comparison, equality, hashing and display
 * rules. TeamUser is filled from a JSON payload or a vim.SProjectTeamUser and copied back out
 * field by field. Trumb, TrackContent and UserPropsContent keep a deserialized location list;
 * their responce getters serialize it, so a slot must be updated before responce is read to
 * persist it. Track restores an older revision by copying that revision's path and body contents
 * into the current revision.
 */
using System;
using System.IO;
using System.Text.Json;

using System.Collections.Generic;
using System.Linq;

using System.Runtime.CompilerServices;

using SQLite;
using amazon.lib;
using vim;

namespace ralveto
{
	public partial class Project : IDisposable
	{
		#region Properties5

		public partial class Props5
		{
			/// <summary>
			/// Only the payload field that matches Type carries meaning; the constructors set Type
			/// plus exactly one payload, so the other fields stay at their defaults.
			/// </summary>
			public class Value : IComparable
			{
				public db.AttribBase.ValueType Type { get; internal set; }

				public long Long { get; internal set; }

				public double Double { get; internal set; }

				public string String { get; internal set; }

				public byte[] Blob { get; internal set; }

				public object AsObject
				{
					get
					{
						switch (Type)
						{
							case db.AttribBase.ValueType.Int64:
							case db.AttribBase.ValueType.Bool:
							case db.AttribBase.ValueType.DateTime:
								return Long;

							case db.AttribBase.ValueType.Double:
							case db.AttribBase.ValueType.DoubleLength:
							case db.AttribBase.ValueType.DoubleAngle:
							case db.AttribBase.ValueType.DoubleArea:
							case db.AttribBase.ValueType.DoubleVolume:
								return Double;

							case db.AttribBase.ValueType.IdentifierString:
							case db.AttribBase.ValueType.DisplayString:
								return String;

							case db.AttribBase.ValueType.SceneNode:
							case db.AttribBase.ValueType.Binary:
								return Blob;
						}

						// A Type outside every listed case yields a boxed int 0, not a long, so
						// callers that cast the result to long would fail for such a type.
						return 0;
					}
				}

				/// <summary>
				/// Ordering follows this instance's Type only, so the other value's payload of the
				/// same kind is read even if its Type differs. A non-Value argument and both blob
				/// types compare as equal (0).
				/// </summary>
				public int CompareTo(object _other)
				{
					var other = _other as Value;
					if (other == null) return 0;

					switch (Type)
					{
						case db.AttribBase.ValueType.Int64:
						case db.AttribBase.ValueType.Bool:
						case db.AttribBase.ValueType.DateTime:
							return Long.CompareTo(other.Long);

						case db.AttribBase.ValueType.Double:
						case db.AttribBase.ValueType.DoubleLength:
						case db.AttribBase.ValueType.DoubleAngle:
						case db.AttribBase.ValueType.DoubleArea:
						case db.AttribBase.ValueType.DoubleVolume:
							return Double.CompareTo(other.Double);

						case db.AttribBase.ValueType.IdentifierString:
						case db.AttribBase.ValueType.DisplayString:
							return string.Compare(String, other.String);

						case db.AttribBase.ValueType.SceneNode:
						case db.AttribBase.ValueType.Binary:
							return 0;
					}

					return 0;
				}

				/// <summary>
				/// Two nulls are equal and one null is not; values of different Type are never
				/// equal even when their payloads match.
				/// </summary>
				public static bool IsEquals(Value o0, Value o1)
				{
					if (o0 == null) { return o1 == null;   }
					if (o1 == null) { return o0 == null; }

					if (o0.Type != o1.Type) return false;

					switch (o0.Type)
					{
						case db.AttribBase.ValueType.Int64:
						case db.AttribBase.ValueType.Bool:
						case db.AttribBase.ValueType.DateTime:
							return o0.Long == o1.Long;

						case db.AttribBase.ValueType.Double:
						case db.AttribBase.ValueType.DoubleLength:
						case db.AttribBase.ValueType.DoubleAngle:
						case db.AttribBase.ValueType.DoubleArea:
						case db.AttribBase.ValueType.DoubleVolume:
							// The tolerance is the double machine epsilon applied as an absolute
							// band, so 1.0 and 1.0 + 1e-17 match, while values near 1000 that
							// differ by only a few ulps do not.
							return (o0.Double >= o1.Double - 2.22044604925032e-16 && o0.Double <= o1.Double + 2.22044604925032e-16);

						case db.AttribBase.ValueType.IdentifierString:
						case db.AttribBase.ValueType.DisplayString:
							return string.Equals(o0.String, o1.String);

						case db.AttribBase.ValueType.SceneNode:
						case db.AttribBase.ValueType.Binary:
							{
								// Two null blobs are equal; otherwise lengths must match and then
								// every byte is compared in order, stopping at the first
								// difference.
								if (o0.Blob == null) { return o1.Blob == null; }
								if (o1.Blob == null) { return o0.Blob == null; }

								int count = o0.Blob.Length;
								if(count != o1.Blob.Length) return false;

								for (int i = 0; i < count; i++) { if (o0.Blob[i] != o1.Blob[i]) return false; }
								return true;
							}
					}

					return false;
				}

				public override string ToString()
				{
					switch (Type)
					{
						case db.AttribBase.ValueType.Int64:
							return Long.ToString();

						case db.AttribBase.ValueType.Bool:
							return (Long != 0).ToString();

						case db.AttribBase.ValueType.Double:
						case db.AttribBase.ValueType.DoubleLength:
						case db.AttribBase.ValueType.DoubleAngle:
						case db.AttribBase.ValueType.DoubleArea:
						case db.AttribBase.ValueType.DoubleVolume:
							return Double.ToString();

						case db.AttribBase.ValueType.IdentifierString:
						case db.AttribBase.ValueType.DisplayString:
							return String ?? "Null";

						case db.AttribBase.ValueType.DateTime:
							// The long is read as DateTime ticks in UTC, so it must lie within
							// DateTime's tick range or the constructor throws.
							return new DateTime(Long, DateTimeKind.Utc).ToString();

						case db.AttribBase.ValueType.SceneNode:
							return "SceneNodeBlob";

						case db.AttribBase.ValueType.Binary:
							return "Binary";
					}

					// Unlisted types print the enum name instead of a payload.
					return Type.ToString();
				}

				/// <summary>
				/// Integer-like types use the raw long as the hash; other payloads go through
				/// vim.Hash.Long, and a null string hashes the same as the text "Null", matching
				/// ToString.
				/// </summary>
				public long Hash
				{
					get
					{
						switch (Type)
						{
							case db.AttribBase.ValueType.Int64:
							case db.AttribBase.ValueType.Bool:
							case db.AttribBase.ValueType.DateTime:
								return Long;

							case db.AttribBase.ValueType.Double:
							case db.AttribBase.ValueType.DoubleLength:
							case db.AttribBase.ValueType.DoubleAngle:
							case db.AttribBase.ValueType.DoubleArea:
							case db.AttribBase.ValueType.DoubleVolume:
								return (long)vim.Hash.Long(Double);

							case db.AttribBase.ValueType.IdentifierString:
							case db.AttribBase.ValueType.DisplayString:
								return (long)vim.Hash.Long(String ?? "Null");

							case db.AttribBase.ValueType.SceneNode:
							case db.AttribBase.ValueType.Binary:
								return (long)vim.Hash.Long(Blob);
						}

						return 0;
					}
				}

				public Value(db.AttribBase.ValueType valueType, long value)
				{
					Type = valueType;
					Long = value;
				}

				public Value(db.AttribBase.ValueType valueType, double value)
				{
					Type = valueType;
					Double = value;
				}

				public Value(db.AttribBase.ValueType valueType, string value)
				{
					Type = valueType;
					String = value;
				}

				public Value(db.AttribBase.ValueType valueType, byte[] value)
				{
					Type = valueType;
					Blob = value;
				}
			}

			/// <summary>
			/// Pairs an attribute definition with one of its values; both are set only here or from
			/// inside the assembly.
			/// </summary>
			public class AttribValue
			{
				public db.AttribBase Attrib { get; internal set; }
				public Value Value { get; internal set; }

				public AttribValue(db.AttribBase Attrib, Value Value)
				{
					this.Attrib = Attrib;
					this.Value = Value;
				}
			}

			/// <summary>
			/// Declares hierarchy navigation, naming and the selected, hidden and required flags of
			/// entities; the NonAlloc and buffer-taking members fill a list the caller supplies
			/// instead of returning a new one.
			/// </summary>
			public interface IEntitiesFactory
			{
				int EntitiesFactoryId { get; }

				// Name
				string EntityEvvirelName(EntityID entity);
				long GetEvvirelIdByEntityId(EntityID entity);
				int GetEntityIDsByEvvirelId(long evvirelId, List<EntityID> buffer);

				// The id for users searching
				string EntityATID(EntityID entity);

				bool EntityChildrenEvvirelNameTheSame(EntityID entity, out string name);

				ralveto.db.HierarchyNodeType EntityNodeType(EntityID entity);
				bool EntityChildrenNodeTypeTheSame(EntityID entity, out ralveto.db.HierarchyNodeType nodeType);

				// Children
				IEnumerable<EntityID> EntityChildren(EntityID entity);
				bool EntityHasChildren(EntityID entity);
				bool EntityIsParent(EntityID entityParent, EntityID entityChild);
				int EntityCountChildren(EntityID entity);

				// Path
				EntityID EntityParent(EntityID entity);
				List<EntityID> EntityPath(EntityID entity);
				void EntityPathNonAlloc(EntityID entity, List<EntityID> list);

				// Select
				void EntitySetIsSelected(EntityID entity, bool value);
				bool EntityGetIsSelected(EntityID entity);
				bool EntityGetIsSelectedInHierarchy(EntityID entity);
				void EntitySetIsPostSelected(EntityID entity, bool value);
				bool EntityGetIsPostSelected(EntityID entity);
				bool EntityIsAnyChildsSelected(EntityID entity);
				int EntityGetAllSelectedChildrenCount(EntityID entity);
				IEnumerable<EntityID> EntityChildrenIsSelectedOrIsAnyChildsSelected(EntityID entity);

				// Hide
				void EntitiesSelectedHide(bool isParentHidden);
				void EntitiesSelectedUnhide(bool isParentHidden);
				void EntitiesSelectedIsolate(bool isParentHidden);
				void EntitiesUnhideAll();

				void EntitySetIsHidden(EntityID entity, bool value);
				bool EntityGetIsHidden(EntityID entity);
				bool EntityGetIsHiddenInHierarchy(EntityID entity);

				// Require
				void EntitiesSelectedRequire(bool isParentRequire);
				void EntitiesSelectedUnrequire(bool isParentRequire);
				void EntitiesUnrequireAll();
				bool EntityGetIsRequired(EntityID entity);
				bool EntityGetIsRequiredInHierarchy(EntityID entity);
			}
		}

		#endregion

		#region RevisionsMemCache

		/// <summary>
		/// Loads every ProjectRev row into the project's revisionsMap, keyed by id, for the
		/// lifetime of this object; wrap it in using so Dispose clears the map again.
		/// </summary>
		public class RevisionsMemCache : IDisposable
		{
			Project prj;
			/// <summary>
			/// Clearing prj after the first call makes further Dispose calls do nothing.
			/// </summary>
			public void Dispose()
			{
				if (prj != null)
				{
					prj.revisionsMap = null;
					prj = null;
				}
			}

			/// <summary>
			/// The map is assigned before the query runs, so it exists (possibly empty) even when
			/// the read fails.
			/// </summary>
			public RevisionsMemCache(Project prj)
			{
				this.prj = prj;

				prj.revisionsMap = new Dictionary<int, ralveto.db.ProjectRev>();

				// A later row with the same id overwrites an earlier one in the map.
				prj.try_transaction_rollback(
				dbc =>
				{
					foreach (var pr in dbc.Table<ralveto.db.ProjectRev>())
					{
						prj.revisionsMap[pr.id] = pr;
					}

					return ResultInfo.Ok;
				});
			}
		}
		#endregion

		#region TeamUser

		/// <summary>
		/// Setters are private, so a TeamUser changes only through its constructors, set and Set.
		/// </summary>
		public class TeamUser
		{
			public string AvatarUrl { get; private set; }

			public string FirstName { get; private set; }

			public string LastName { get; private set; }

			public int UserId { get; private set; }

			public int MemberId { get; private set; }

			public string EMail { get; private set; }

			/// <summary>
			/// Empty or null parts are dropped along with the space: only a last name gives "B",
			/// both give "A B", and neither gives an empty string.
			/// </summary>
			public string FullName
			{
				get
				{
					if (string.IsNullOrEmpty(FirstName) && string.IsNullOrEmpty(LastName))
						return string.Empty;

					if (string.IsNullOrEmpty(FirstName))
						return LastName;

					if (string.IsNullOrEmpty(LastName))
						return FirstName;

					return FirstName + " " + LastName;
				}
			}

			public int AccessLevel { get; private set; }

			public bool Invited { get; private set; }

			public bool Pending =>
				Invited;

			public vim.UserInfo.UserRole Role { get; private set; }

			public int AccessRoleId { get; private set; }

			/// <summary>
			/// Ownership is decided solely by AccessLevel equal to 4 and InProjectTeam solely by a
			/// non-zero AccessRoleId.
			/// </summary>
			public bool IsOwner =>
				AccessLevel == 4;

			public bool InProjectTeam =>
				AccessRoleId != 0;

			/// <summary>
			/// The JSON constructor starts UserId at -1, so a payload without a user id, or an
			/// invited user who has not activated, is not valid.
			/// </summary>
			public bool IsValid()
			{
				return UserId != -1
					&& !Invited;
			}

			public string Company { get; private set; }
			public string Department { get; private set; }
			public string Location { get; private set; }

			public int Status { get; private set; }

			public enum StatusEnum
			{
				ACTIVE = 1,
				OUTER = 2,
				INACTIVE = 3,
				FROZEN = 4,
				DEACTIVATED = 5,
				PENDING = 6,
				PENDING_APPROVAL = 8,
			};

			public int SuspendedReason { get; private set; }

			public enum SuspendedReasonEnum
			{
				NOT_SUSPENDED = 0,
				LICENSE_EXPIRED = 1,
				LICENSE_OVERFLOW = 2,
				GUEST = 3,
				DOMAIN_NAME = 4,
				AUTH_METHOD = 5,
			}

			/// <summary>
			/// Copies every field into the given object and returns that same object, so callers
			/// can chain it; Role is stored as its int value.
			/// </summary>
			public vim.SProjectTeamUser to(vim.SProjectTeamUser u)
			{
				u.avatar = AvatarUrl;
				u.firstname = FirstName;
				u.lastname = LastName;
				u.id = UserId;
				u.email = EMail;
				u.accesslevel = AccessLevel;
				u.invited = Invited;
				u.member_id = MemberId;
				u.role = (int)Role;
				u.accessRoleId = AccessRoleId;
				u.company = Company;
				u.department = Department;
				u.location = Location;
				u.status = Status;
				u.suspendedReason = SuspendedReason;
				return u;
			}

			/// <summary>
			/// Overwrites all fields from another instance; used by the copy constructor.
			/// </summary>
			public void set(TeamUser u)
			{
				AvatarUrl = u.AvatarUrl;
				FirstName = u.FirstName;
				LastName = u.LastName;
				UserId = u.UserId;
				EMail = u.EMail;
				AccessLevel = u.AccessLevel;
				Invited = u.Invited;
				MemberId = u.MemberId;
				Role = u.Role;
				AccessRoleId = u.AccessRoleId;
				Company = u.Company;
				Department = u.Department;
				Location = u.Location;
				Status = u.Status;
				SuspendedReason = u.SuspendedReason;
			}

			/// <summary>
			/// Changes only the display fields (names and avatar) and leaves ids and access data
			/// untouched.
			/// </summary>
			public void Set(string firstName, string lastName, string avatar)
			{
				FirstName = firstName;
				LastName = lastName;
				AvatarUrl = avatar;
			}

			// for invitation
			public TeamUser(string EMail)
			{
				this.EMail = EMail;
			}

			public TeamUser(TeamUser u)
			{
				set(u);
			}

			public TeamUser(vim.SProjectTeamUser u)
			{
				AvatarUrl = u.avatar;
				FirstName = u.firstname;
				LastName = u.lastname;
				UserId = u.id;
				EMail = u.email;
				AccessLevel = u.accesslevel;
				Invited = u.invited;
				MemberId = u.member_id;
				Role = (vim.UserInfo.UserRole)u.role;
				AccessRoleId = u.accessRoleId;
				Company = u.company;
				Department = u.department;
				Location = u.location;
				Status = u.status;
				SuspendedReason = u.suspendedReason;
			}

			/// <summary>
			/// Both ids start at -1 so a missing key is distinguishable from id 0; a non-object
			/// element leaves every other field at its default.
			/// </summary>
			public TeamUser(JsonElement data)
			{
				UserId = -1;
				MemberId = -1;

				if (data.ValueKind == JsonValueKind.Object)
				{
					{
						// Two payload shapes are accepted: with a nested "user" object, identity
						// fields come from that object and membership fields (access, id, role,
						// accessRole, company and so on) from the outer object; without it,
						// everything is read from one flat object.
						if (data.TryGetValue("user", out JsonElement data3))
						{
							if (data3.TryGetValue("id", out int user_id))
								UserId = user_id;

							// E-mail is lowercased in both shapes so equality and lookups do not
							// depend on case.
							if (data3.TryGetValue("email", out string email))
								EMail = email.ToLowerInvariant();

							if (data3.TryGetValue("firstname", out string first_name))
								FirstName = first_name;

							if (data3.TryGetValue("lastname", out string last_name))
								LastName = last_name;

							if (data3.TryGetValue("avatar", out string img))
								AvatarUrl = img;

							// The nested shape reports activation, so Invited is its negation; the
							// flat shape carries "invited" directly.
							if (data3.TryGetValue("activated", out bool activated))
								Invited = !activated;

							if (data.TryGetValue("access", out int access))
								AccessLevel = access;

							if (data.TryGetValue("id", out int member_id))
								MemberId = member_id;

							if (data.TryGetValue("role", out int role))
							{
								// Roles above 5 collapse to 0 before the cast, so for example 7
								// becomes role 0; negative values are not clamped.
								if (role > 5)
									role = 0;

								Role = (vim.UserInfo.UserRole)role;
							}

							if (data.TryGetValue("accessRole", out JsonElement accessRole))
							{
								if (accessRole.TryGetValue("id", out int accessRoleId))
									AccessRoleId = accessRoleId;
							}

							if (data.TryGetValue("company", out string company))
								Company = company;

							if (data.TryGetValue("department", out string department))
								Department = department;

							if (data.TryGetValue("location", out string locat))
								Location = locat;

							if (data.TryGetValue("status", out int status))
								Status = status;

							if (data.TryGetValue("suspendReason", out int suspendedReason))
								SuspendedReason = suspendedReason;
						}
						else
						{
							// In the flat shape "id" is the user id and the member id comes from
							// "member_id", whereas the nested shape uses the outer "id" as the
							// member id.
							if (data.TryGetValue("id", out int user_id))
								UserId = user_id;

							if (data.TryGetValue("email", out string email))
								EMail = email.ToLowerInvariant();

							if (data.TryGetValue("firstname", out string first_name))
								FirstName = first_name;

							if (data.TryGetValue("lastname", out string last_name))
								LastName = last_name;

							if (data.TryGetValue("avatar", out string img))
								AvatarUrl = img;

							if (data.TryGetValue("invited", out bool invited))
								Invited = invited;

							if (data.TryGetValue("accesslevel", out int access))
								AccessLevel = access;

							if (data.TryGetValue("member_id", out int member_id))
								MemberId = member_id;

							// The flat shape nests role inside a "member" object, unlike the
							// nested shape where role is top-level.
							if (data.TryGetValue("member", out JsonElement member))
							{
								if (member.TryGetValue("role", out int role))
								{
									if (role > 5)
										role = 0;

									Role = (vim.UserInfo.UserRole)role;
								}
							}

							if (data.TryGetValue("accessRole", out JsonElement accessRole))
							{
								if (accessRole.TryGetValue("id", out int accessRoleId))
									AccessRoleId = accessRoleId;
							}

							if (data.TryGetValue("company", out string company))
								Company = company;

							if (data.TryGetValue("department", out string department))
								Department = department;

							if (data.TryGetValue("location", out string locat))
								Location = locat;

							if (data.TryGetValue("status", out int status))
								Status = status;

							if (data.TryGetValue("suspendReason", out int suspendedReason))
								SuspendedReason = suspendedReason;
						}
					}
				}
			}

			/// <summary>
			/// Two users are equal only when every field matches, including avatar, names and the
			/// organisation fields, not just the ids.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (ReferenceEquals(this, obj))
					return true;

				if (!(obj is TeamUser))
					return false;

				var other = (TeamUser)obj;
				if (!string.Equals(AvatarUrl, other.AvatarUrl))
					return false;
				if (!string.Equals(FirstName, other.FirstName))
					return false;
				if (!string.Equals(LastName, other.LastName))
					return false;
				if (!string.Equals(EMail, other.EMail))
					return false;
				if (UserId != other.UserId)
					return false;
				if (AccessLevel != other.AccessLevel)
					return false;
				if (Invited != other.Invited)
					return false;
				if (MemberId != other.MemberId)
					return false;
				if (Role != other.Role)
					return false;
				if (AccessRoleId != other.AccessRoleId)
					return false;
				if (!string.Equals(Company, other.Company))
					return false;
				if (!string.Equals(Department, other.Department))
					return false;
				if (!string.Equals(Location, other.Location))
					return false;
				if (Status != other.Status)
					return false;
				if (SuspendedReason != other.SuspendedReason)
					return false;

				return true;
			}

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}
		}

		#endregion

		#region Trumb

		/// <summary>
		/// Thumbnail content with exactly one slot, index 0, which maps to the Preview subtype
		/// under the ".thumb" folder.
		/// </summary>
		public class Trumb : Content
		{
			ItemsLocation location;

			protected override string commonPath(ContentSubtype subtype)
			{
				switch (subtype)
				{
					case ContentSubtype.Preview:
						{
							// A missing location, missing item or empty file name gives no path
							// rather than an exception, so there is nothing local to look for.
							var file_name = location?.items[0]?.file_name;
							if (string.IsNullOrEmpty(file_name))
							{
								return null;
							}
							return Utils.PathNormalise(".thumb/" + file_name);
						}
				}
				return null;
			}

			protected override ContentSubtype contentSubtypeByIndx(int indx)
			{
				switch (indx)
				{
					case 0: return ContentSubtype.Preview;
				}
				return ContentSubtype.NumElems;
			}

			public override int Pathes() { return 1; }
			// The thumbnail's one slot is the Preview subtype (RevisionControl.LoginOpenProjectsList calls these without one).
			public bool IsLocalExist() => IsLocalExist(ContentSubtype.Preview);
			public string FullLocalPath() => FullLocalPath(ContentSubtype.Preview);

			public override ItemLocation GetLocation(int indx)
			{
				// Only index 0 exists; any other index returns null, and a null location also
				// returns null.
				if (indx < 0 || indx > 0) return null;
				return location?.items[indx];
			}

			/// <summary>
			/// Stores the new slot first, then writes the re-serialized responce back to the
			/// Content row; returns false for any index other than 0 or when the database write
			/// throws.
			/// </summary>
			public override bool UpdateLocation(int indx, ItemLocation location)
			{
				if (indx < 0 || indx > 0) return false;

				// A thumbnail with no location yet gets a one-element list so index 0 can be
				// assigned.
				if (this.location == null)
				{
					this.location = new ItemsLocation { items = new List<ItemLocation> { null } };
				}
				this.location.items[indx] = location;

				var conn = project.sqliteConnection;
				lock (conn)
				{
					// The update joins a transaction already open on this connection and only
					// begins, commits or rolls back one it opened itself, so an outer transaction
					// keeps control of its own outcome.
					var alreadyInTransaction = conn.IsInTransaction;
					try
					{
						if (!alreadyInTransaction)
							conn.BeginTransaction();

						// Reading responce here serializes the location that was just changed,
						// which is what reaches the database.
						var res = responce;
						ralveto.db.Content db_content = conn.Find<ralveto.db.Content>(content_id);
						Project.Update(conn, db_content, res.location);

						if (!alreadyInTransaction)
							conn.Commit();
						return true;
					}
					catch (Exception e)
					{
						// Rollback errors are swallowed so the original exception is the one that
						// gets logged; the method then falls through to return false.
						if (!alreadyInTransaction)
						{
							try { conn.Rollback(); } catch { /* Nothing we can do here */ }
						}
						amazon.lib.Log.Write(e.ToString());
					}
				}

				return false;
			}

			/// <summary>
			/// A null serialized location is compared as null; bytes that fail to deserialize count
			/// as not equal after logging.
			/// </summary>
			public override bool IsLocalEquals(byte[] otherLocation)
			{
				ItemsLocation otherItemsLocation = null;
				if (otherLocation != null)
				{
					try
					{
						otherItemsLocation = ItemsLocation.Deserialize(otherLocation);
					}
					catch (Exception e)
					{
						amazon.lib.Log.Write(e.ToString());
						return false;
					}
				}

				return ItemsLocation.IsLocalEquals(location, otherItemsLocation);
			}

			public override long FilesSize
			{
				get
				{
					return (location?.FilesSize) ?? 0;
				}
			}

			/// <summary>
			/// The getter attaches the serialized location to the base response, and the setter
			/// rebuilds the location only when the incoming response has one, otherwise keeping the
			/// previous location.
			/// </summary>
			public override db.Responce responce
			{
				get
				{
					var res = base.responce;
					if (location != null)
						res.location = ItemsLocation.SerializeToBytes(location);
					return res;
				}
				set
				{
					base.responce = value;
					if (value.location != null)
						location = ItemsLocation.Deserialize(value.location);
				}
			}

			public Trumb(Project project, db.Responce responce) : this(project)
			{
				this.responce = responce;
			}

			public Trumb(Project project) : base(project) { }
		}

		#endregion

		#region TrackContent

		/// <summary>
		/// Track content with up to three slots: 0 is the preview image, 1 the track file, 2 the
		/// sound; duration and first frame travel inside the serialized location.
		/// </summary>
		public class TrackContent : Content
		{
			TrackLocation location;

			public int DurationMS { get; set; }
			public string FirstFrame { get; set; }

			/// <summary>
			/// All three subtypes share the location's single file_name and differ only by folder;
			/// a null location throws here rather than returning null.
			/// </summary>
			protected override string commonPath(ContentSubtype subtype)
			{
				string path;
				switch (subtype)
				{
					case ContentSubtype.Preview: path = Path.Combine(".tracks/.thumbnails", location.file_name); break;
					case ContentSubtype.Track: path = Path.Combine(".tracks", location.file_name); break;
					case ContentSubtype.Sound:
						{
							// A two-slot location has no sound file, so the Sound path is null;
							// for example, items of preview and track only give
							// ".tracks/.thumbnails/<name>" and ".tracks/<name>".
							if (location.items.Count == 2) return null;
							path = Path.Combine(".sounds", location.file_name); break;
						}
					default: return null;
				}
				return Utils.PathNormalise(path);
			}

			/// <summary>
			/// The slot count comes straight from the location list, so a track must have a
			/// location before this is called.
			/// </summary>
			public override int Pathes()
			{
				return location.items.Count;
			}

			protected override ContentSubtype contentSubtypeByIndx(int indx)
			{
				switch (indx)
				{
					case 0: return ContentSubtype.Preview;
					case 1: return ContentSubtype.Track;
					case 2: return ContentSubtype.Sound;
				}
				return ContentSubtype.NumElems;
			}

			public override ItemLocation GetLocation(int indx)
			{
				if (indx < 0 || !(indx < location.items.Count)) return null;
				return location.items[indx];
			}

			/// <summary>
			/// Indices 0 to 2 pass the bound check, but the write goes into the existing list, so
			/// the index must already exist there; the change is saved through the project's commit
			/// wrapper and the result reports its success.
			/// </summary>
			public override bool UpdateLocation(int indx, ItemLocation location)
			{
				if (indx < 0 || indx > 2) return false;
				this.location.items[indx] = location;
				var res = project.try_transaction_commit(
				dbc =>
				{
					var resp = responce;
					ralveto.db.DocumentContent doc_content = dbc.Find<ralveto.db.DocumentContent>(content_id);
					Project.Update(dbc, doc_content, resp.location);
					return ResultInfo.Ok;
				});

				return res.IsOk;
			}

			public override bool IsLocalEquals(byte[] otherLocation)
			{
				TrackLocation otherTrackLocation = null;
				if (otherLocation != null)
				{
					try
					{
						otherTrackLocation = TrackLocation.Deserialize(otherLocation);
					}
					catch (Exception e)
					{
						amazon.lib.Log.Write(e.ToString());
						return false;
					}
				}

				return TrackLocation.IsLocalEquals(location, otherTrackLocation);
			}

			public override bool IsEmpty(int indx)
			{
				var part = GetLocation(indx);
				if (part == null)
					return true;
				return false;
			}

			public override long FilesSize
			{
				get
				{
					return (location?.FilesSize) ?? 0;
				}
			}



			public override db.Responce responce
			{
				get
				{
					var res = base.responce;
					if(location != null)
					{
						// DurationMS and FirstFrame are copied into the location just before
						// serializing, so edits to the properties are persisted on the next
						// responce read.
						location.durationMS = DurationMS;
						location.firstFrame = FirstFrame;
						res.location = TrackLocation.SerializeToBytes(location);
					}
					return res;
				}
				// The properties are reloaded from the deserialized location so they stay in step
				// with what was stored.
				set
				{
					base.responce = value;
					if (value.location != null)
					{
						location = TrackLocation.Deserialize(value.location);
						DurationMS = location.durationMS;
						FirstFrame = location.firstFrame;
					}
				}
			}

			public TrackContent(Project project, db.Responce responce) : this(project)
			{
				this.responce = responce;
			}

			public TrackContent(Project project) : base(project) { }
		}

		#endregion

		#region Track

		/// <summary>
		/// A document whose body is TrackContent; the new body property hides the base one and Body
		/// exposes it through IContent.
		/// </summary>
		public class Track : Document
		{
			public new TrackContent body { get; private set; }

			public override IContent Body => body;

			protected override List<int> getContentRevisionIds()
			{
				var res = base.getContentRevisionIds();
				// The body's revision id is appended to the base list so revision handling also
				// covers the track content.
				if (Body != null) res.Add(Body.revision_id);
				return res;
			}

			/// <summary>
			/// Loads the track as it was at the given revision through the project; the current
			/// instance is not changed.
			/// </summary>
			public override IDocument SelectRevision(db.ProjectRev revision)
			{
				return project.Prj4_GetTrack(external_uuid, revision);
			}

			/// <summary>
			/// Restoring copies the old revision's path and body into new content rows on the
			/// current revision, only where they differ, so the history is kept rather than
			/// rewritten.
			/// </summary>
			public override bool RestoreRevision(db.ProjectRev revision)
			{
				if (!base.RestoreRevision(revision))
					return false;

				bool res = true;
				var ri = project.try_transaction_commit(
				dbc =>
				{
					// The revision slice is created before the queries so they can read state at
					// the given revision, and it is dropped on every exit path in this lambda.
					project.revisionSliceCreate(dbc, revision);

					var responcePath = project.queryDocumentExistPath(id, revision);
					// A document missing at that revision is not restorable: res becomes false
					// while the transaction still returns Ok, so the caller sees failure without a
					// rollback being triggered.
					if (responcePath == null)
					{
						res = false;
						project.revisionSliceDrop(dbc, revision);
						return ResultInfo.Ok;
					}

					var responceBody = project.queryDocumentExistLocation(id, ralveto.db.DocumentContentType.body, revision);
					if (responceBody == null)
					{
						res = false;
						project.revisionSliceDrop(dbc, revision);
						return ResultInfo.Ok;
					}

					var responceCurrPath = project.queryDocumentExistPath(id, null);

					// A new path row is inserted only when the revision's path content differs
					// from the current one; the new row gets a fresh GUID in 32-digit hex form and
					// reuses the old location bytes.
					if (responcePath.content_id != responceCurrPath.content_id)
					{
						Project.Insert(dbc,
							new ralveto.db.DocumentContent
							{
								document_id = id,
								project_revision_id = project.currentProjectRev.id,
								type = ralveto.db.DocumentContentType.path,
							},
							Guid.NewGuid().ToString("N"), responcePath.location);
					}

					var responceCurrBody = project.queryDocumentExistLocation(id, ralveto.db.DocumentContentType.body);

					// The body is handled the same way as the path: no row is added when the
					// current body already is the one from that revision.
					if (responceBody.content_id != responceCurrBody.content_id)
					{
						Project.Insert(dbc,
							new ralveto.db.DocumentContent
							{
								document_id = id,
								project_revision_id = project.currentProjectRev.id,
								type = ralveto.db.DocumentContentType.body,
							},
							Guid.NewGuid().ToString("N"), responceBody.location);
					}

					project.revisionSliceDrop(dbc, revision);

					return ResultInfo.Ok;
				});

				// Success needs both the content checks and the transaction to succeed; only then
				// is the revision reloaded.
				res = res && ri.IsOk;
				if (res)
					SelectRevision(revision);

				return res;
			}

			/// <summary>
			/// After synchronization, a track whose path no longer exists on the current revision
			/// is dropped from the project's documents cache.
			/// </summary>
			public override void UpdateAfterSynk()
			{
				project.try_transaction_rollback(
				dbc =>
				{
					// Check if document is still exists on current revision
					var r = project.queryDocumentExistPath(id);
					if (r == null)
					{
						// Document is removed. Should also remove from documents cache
						project.documentsCacheRemove(external_uuid, this, true);
					}

					return ResultInfo.Ok;
				});
			}

			/// <summary>
			/// Only the body's files count toward the size; a missing body counts as 0.
			/// </summary>
			public override long FilesSize
			{
				get
				{
					var res = 0L;
					res += (body?.FilesSize) ?? 0;
					return res;
				}
			}

			/// <summary>
			/// Forwards to the body's responce, so reading it serializes the track location and
			/// writing it replaces the body's location, duration and first frame.
			/// </summary>
			public db.Responce body_responce
			{
				get
				{
					return body.responce;
				}
				set
				{
					body.responce = value;
				}
			}

			/// <summary>
			/// Chaining to the single-argument constructor creates the body before the responce
			/// assignment runs.
			/// </summary>
			public Track(Project project, db.Responce responce) : this(project)
			{
				this.responce = responce;
			}

			public Track(Project project) : base(project)
			{
				body = new TrackContent(project);
			}
		}

		#endregion

		#region UserProps

		public partial class UserPropsContent : Content
		{
 /// <summary>
 /// Every local path for these contents is placed under this folder.
 /// </summary>
 public const string sub_folder = ".user";

			ItemsLocation location;

			/// <summary>
			/// Out-of-range indices are logged and give null instead of throwing; with no location
			/// the count is 0, so every index is out of range.
			/// </summary>
			ItemLocation getPart(int indx)
			{
				int count = Pathes();
				if (indx < 0 || !(indx < count))
				{
					Log.Write("UserPropsContent.getPart : indx {0} not in range [0,{1}]", indx, count);
					return null;
				}

				return location.items[indx];
			}

			public override int Pathes()
			{
				return location != null ? location.items.Count : 0;
			}

			protected override string localPath(string path, string branchFolder = null)
			{
				if (path == null)
					return null;

				// A null path stays null instead of being combined with the folder, so a missing
				// part never turns into a bare folder path.
				return base.localPath(Path.Combine(sub_folder, path), branchFolder);
			}

			public override string LocalPathByIndex(int indx, string branchFolder = null)
			{
				var part = getPart(indx);
				if (part == null)
					return null;

				return localPath(part.file_name, branchFolder);
			}

			public override string FullLocalPathByIndex(int indx = 0, string branchFolder = null)
			{
				return fullLocalPath(LocalPathByIndex(indx, branchFolder));
			}

			public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
			{
				return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
			}

			public override Stream GetStreamByIndex(int indx, string branchFolder = null)
			{
				return getStream(FullLocalPathByIndex(indx, branchFolder));
			}

			public override string CloudPathByIndex(int indx)
			{
				// The cloud path is built with an empty branch folder instead of the default null.
				return LocalPathByIndex(indx, string.Empty);
			}

			public override ItemLocation GetLocation(int indx)
			{
				return getPart(indx);
			}

			/// <summary>
			/// A slot counts as empty when it is missing or when its file name is null or empty.
			/// </summary>
			public override bool IsEmpty(int indx)
			{
				var part = GetLocation(indx);
				if (part == null)
					return true;

				return string.IsNullOrEmpty(part.file_name);
			}

			/// <summary>
			/// Only existing slots can be replaced, so the list never grows here; the change is
			/// written to the Content row through the commit wrapper and the result reports its
			/// success.
			/// </summary>
			public override bool UpdateLocation(int indx, ItemLocation location)
			{
				int count = Pathes();
				if (indx < 0 || !(indx < count))
					return false;

				this.location.items[indx] = location;
				var res = project.try_transaction_commit(
				dbc =>
				{
					var resp = responce;
					ralveto.db.Content db_content = dbc.Find<ralveto.db.Content>(content_id);
					Project.Update(dbc, db_content, resp.location);

					return ResultInfo.Ok;
				});
				return res.IsOk;
			}
		}

		#endregion
	}
}
